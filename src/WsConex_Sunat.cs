/*
 * Sends documents and status queries to a SOAP billing service and turns its replies into response
 * objects, files and state codes. The send and query methods fill a fixed SOAP envelope template
 * through an XmlDocument, post it with SendEnvelope.Send, and pick fault, ticket,
 * applicationResponse, content or statusCode elements out of the reply. The ResponseBillService
 * methods take a Response from a send, write its zipped applicationResponse to a folder, extract
 * it, and read the code and description from the XML inside. The ObtenerCDR methods do the same
 * for the content of a ResponseStatus, load the XML into a DataSet, and map the response code onto
 * state fields of a FAC_CABECERA. EntradaEnCarpeta is the shared check that keeps zip entries from
 * being extracted outside the target folder. Output file paths are joined by plain string
 * concatenation, so folder arguments are expected to end with a separator.
 */
using Ionic.Zip;
using log4net;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Security;
using GARTALIO_APIs;
using GARTALIO_BE;
using GARTALIO_BE_Apis;
using GARTALIO_DA;
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
namespace ZENDAREL
{
    /// <summary>
    /// Static helpers only; apart from the constants, the logger is the only static member. Each
    /// ResponseBillService or ObtenerCDR call expects a Response or ResponseStatus produced by the
    /// matching send or query method.
    /// </summary>
    public class WsConex_Sunat
    {
        /// <summary>
        /// Line-break constants for callers; the envelope templates below embed \r\n literally
        /// instead of using them.
        /// </summary>
        public const string vbCrLf = "\r\n";
        public const string vbLf = "\n";
        public const string vbCr = "\r";
        /// <summary>
        /// log4net logger used in catch blocks for full exceptions; progress messages go to
        /// ClsLog.Debug instead.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(WsConex_Sunat));
        /// <summary>
        /// Tells whether a zip entry name, resolved against carpeta, stays inside that folder. Both
        /// paths are made absolute with GetFullPath, which collapses '..' segments, and the base
        /// gets a trailing separator so that a sibling such as C:\tmp2 does not pass as inside
        /// C:\tmp. Example: carpeta C:\tmp with entry ..\x.xml resolves to C:\tmp\ and C:\x.xml, so
        /// the result is false; entry sub\x.xml gives C:\tmp\sub\x.xml and true. A null or empty
        /// carpeta means the current directory, and the prefix test ignores case.
        /// </summary>
        private static bool EntradaEnCarpeta(string carpeta, string nombreEntrada)
        {
            string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(carpeta) ? "." : carpeta);
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseCompleta += Path.DirectorySeparatorChar;
            }
            string destino = Path.GetFullPath(Path.Combine(baseCompleta, nombreEntrada));
            return destino.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Uploads one file to the operation named by method and returns what the reply held: a
        /// fault code and text, or the decoded applicationResponse bytes and/or a ticket.
        /// descriptionResult ends as either the exception text or the formatted reply. isPrico
        /// selects how a fault is recognised and where its text is read. Errors while reading the
        /// reply are logged and swallowed, so an unreadable reply yields a Response with its fields
        /// left unset.
        /// </summary>
        public static Response SendBillSUNAT(string url, string username, string password, string filename, byte[] fileContent, string method, ref string descriptionResult, bool isPrico)
        {
            SoapEnvelope soapEnvelope = null;
            SendEnvelope sendEnvelope = new SendEnvelope();
            Response response = new Response();
            bool respuestaOk = false;
            // Template with empty Username, Password, fileName and contentFile elements; method
            // becomes the body element name in the ns2 namespace. The values are filled in through
            // the DOM below, so InnerText escapes characters such as < and & in them.
            string textoSobre = "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>\r\n            <SOAP-ENV:Header xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'>\r\n                <wsse:Security soap:mustUnderstand='1' \r\n                    xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' \r\n                    xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'>\r\n                    <wsse:UsernameToken>\r\n                        <wsse:Username></wsse:Username>\r\n                        <wsse:Password Type='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText'></wsse:Password>\r\n                    </wsse:UsernameToken>\r\n                </wsse:Security>\r\n            </SOAP-ENV:Header>\r\n            <soap:Body>\r\n                    <ns2:" + method + " xmlns:ns2='http://service.sunat.gob.pe'><fileName></fileName><contentFile></contentFile></ns2:" + method + "></soap:Body></soap:Envelope>";
            // The file bytes travel as base64 text inside contentFile.
            string innerText = Convert.ToBase64String(fileContent, 0, fileContent.Length);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(textoSobre);
            // Lookup is by qualified name, so the 'wsse:' prefix must stay as written in the
            // template; index 0 throws if the element is missing.
            xmlDocument.GetElementsByTagName("wsse:Username")[0].InnerText = username;
            xmlDocument.GetElementsByTagName("wsse:Password")[0].InnerText = password;
            xmlDocument.GetElementsByTagName("fileName")[0].InnerText = filename;
            xmlDocument.GetElementsByTagName("contentFile")[0].InnerText = innerText;
            // The filled document is serialised back to the string that Send posts.
            textoSobre = xmlDocument.InnerXml;
            try
            {
                // Send may write descriptionResult as well; the catch or the finally below then
                // overwrites it.
                soapEnvelope = sendEnvelope.Send(url, method, textoSobre, ref respuestaOk, ref descriptionResult);
            }
            catch (Exception ex)
            {
                // After an exception soapEnvelope stays null, so the finally leaves this message
                // in place.
                descriptionResult = "Excepción: " + ex.ToString() + "---\r\n---" + ex.StackTrace;
            }
            finally
            {
                if (soapEnvelope != null)
                {
                    // A received reply replaces any earlier text in descriptionResult with its
                    // formatted XML, prefixed by 'Resultado:'.
                    descriptionResult = "Resultado:\r" + SendEnvelope.FormatXml(soapEnvelope);
                }
            }
            // If Send threw, soapEnvelope is null here and the first lookup throws; the catch
            // below logs it and the Response is returned empty.
            try
            {
                // isPrico: a faultstring element marks the fault, its text gives the code and a
                // 'message' element gives the description. Otherwise a faultcode element marks the
                // fault and faultstring holds the text.
                if (isPrico)
                {
                    XmlNodeList nodosFault = soapEnvelope.GetElementsByTagName("faultstring");
                    if (nodosFault.Count != 0)
                    {
                        // Strips the 'soap-env-Server.' prefix so only the code remains, e.g.
                        // 'soap-env-Server.123' becomes '123'.
                        response.faultcode = nodosFault[0].InnerText.Replace("soap-env-Server.", "");
                        response.faultstring = soapEnvelope.GetElementsByTagName("message")[0].InnerText;
                    }
                    else
                    {
                        // Without a fault, applicationResponse and ticket are each read when
                        // present; they are checked independently, so either, both or neither may
                        // end up set.
                        XmlNodeList nodosApplicationResponse = soapEnvelope.GetElementsByTagName("applicationResponse");
                        if (nodosApplicationResponse.Count != 0)
                        {
                            // applicationResponse is base64 in the reply; the decoded bytes are
                            // the zip that ResponseBillServiceSUNAT writes and extracts.
                            response.applicationResponse = Convert.FromBase64String(nodosApplicationResponse[0].InnerText);
                        }
                        XmlNodeList nodosTicket = soapEnvelope.GetElementsByTagName("ticket");
                        if (nodosTicket.Count != 0)
                        {
                            response.ticket = nodosTicket[0].InnerText;
                        }
                    }
                }
                else
                {
                    XmlNodeList nodosFault = soapEnvelope.GetElementsByTagName("faultcode");
                    if (nodosFault.Count != 0)
                    {
                        response.faultcode = nodosFault[0].InnerText.Replace("soap-env-Server.", "");
                        XmlNodeList nodosFaultstring = soapEnvelope.GetElementsByTagName("faultstring");
                        response.faultstring = nodosFaultstring[0].InnerText;
                    }
                    else
                    {
                        XmlNodeList nodosApplicationResponse = soapEnvelope.GetElementsByTagName("applicationResponse");
                        if (nodosApplicationResponse.Count != 0)
                        {
                            response.applicationResponse = Convert.FromBase64String(nodosApplicationResponse[0].InnerText);
                        }
                        XmlNodeList nodosTicket = soapEnvelope.GetElementsByTagName("ticket");
                        if (nodosTicket.Count != 0)
                        {
                            response.ticket = nodosTicket[0].InnerText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception is logged; descriptionResult is not changed here.
                _log.Error(ex);
            }
            return response;
        }
        /// <summary>
        /// Same upload as SendBillSUNAT, using a soapenv/ser envelope without the mustUnderstand
        /// flag or the password Type attribute, and with one fault rule: a faultcode element marks
        /// the fault and faultstring gives its text. It also records the document
        /// oCabeceraRET.NUM_CPE through Cls_Servicio_Envio_DA once Send returns.
        /// </summary>
        public static Response SendBill_RET_SUNAT(string url, string username, string password, string filename, byte[] fileContent, string method, ref string descriptionResult, FAC_CABECERA_RET_BE oCabeceraRET)
        {
            SoapEnvelope soapEnvelope = null;
            SendEnvelope sendEnvelope = new SendEnvelope();
            Response response = new Response();
            bool respuestaOk = false;
            // method becomes the operation element name in the ser namespace; the credentials and
            // file are filled in through the DOM below.
            string textoSobre = "\r\n            <soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"\r\n            xmlns:ser=\"http://service.sunat.gob.pe\"\r\n            xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">\r\n            <soapenv:Header>\r\n                <wsse:Security>\r\n                    <wsse:UsernameToken>\r\n                        <wsse:Username></wsse:Username>\r\n                        <wsse:Password></wsse:Password>\r\n                    </wsse:UsernameToken>\r\n                </wsse:Security>\r\n            </soapenv:Header>\r\n            <soapenv:Body>  \r\n                <ser:" + method + "><fileName></fileName><contentFile></contentFile></ser:" + method + "></soapenv:Body></soapenv:Envelope>";
            string innerText = Convert.ToBase64String(fileContent, 0, fileContent.Length);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(textoSobre);
            xmlDocument.GetElementsByTagName("wsse:Username")[0].InnerText = username;
            xmlDocument.GetElementsByTagName("wsse:Password")[0].InnerText = password;
            xmlDocument.GetElementsByTagName("fileName")[0].InnerText = filename;
            xmlDocument.GetElementsByTagName("contentFile")[0].InnerText = innerText;
            textoSobre = xmlDocument.InnerXml;
            try
            {
                soapEnvelope = sendEnvelope.Send(url, method, textoSobre, ref respuestaOk, ref descriptionResult);
                // Runs whenever Send returns without throwing and before the reply is inspected,
                // so it also runs when the reply is a fault. If it throws, the catch writes the
                // exception text, then the finally replaces it with the reply, which is still
                // parsed below.
                new Cls_Servicio_Envio_DA().ActualizarEstadoDocumentoRETDA(oCabeceraRET.NUM_CPE);
            }
            catch (Exception ex)
            {
                descriptionResult = "Excepción: " + ex.ToString() + "---\r\n---" + ex.StackTrace;
            }
            finally
            {
                if (soapEnvelope != null)
                {
                    descriptionResult = "Resultado:\r" + SendEnvelope.FormatXml(soapEnvelope);
                }
            }
            // The reply is parsed outside any try block here. A parse exception propagates to the
            // caller instead of being logged. When no reply came back, the Response stays unset
            // and descriptionResult holds the error.
            if (soapEnvelope != null)
            {
                XmlNodeList nodosFaultcode = soapEnvelope.GetElementsByTagName("faultcode");
                if (nodosFaultcode.Count != 0)
                {
                    // Prefix stripping as in SendBillSUNAT.
                    response.faultcode = nodosFaultcode[0].InnerText.Replace("soap-env-Server.", "");
                    XmlNodeList nodosFaultstring = soapEnvelope.GetElementsByTagName("faultstring");
                    response.faultstring = nodosFaultstring[0].InnerText;
                }
                else
                {
                    XmlNodeList nodosApplicationResponse = soapEnvelope.GetElementsByTagName("applicationResponse");
                    if (nodosApplicationResponse.Count != 0)
                    {
                        response.applicationResponse = Convert.FromBase64String(nodosApplicationResponse[0].InnerText);
                    }
                    XmlNodeList nodosTicket = soapEnvelope.GetElementsByTagName("ticket");
                    if (nodosTicket.Count != 0)
                    {
                        response.ticket = nodosTicket[0].InnerText;
                    }
                }
            }
            return response;
        }
        /// <summary>
        /// Asks the getStatus operation for the state of a ticket and copies content, statusCode,
        /// fault fields and the formatted reply into a fresh ResponseStatus. Returns true only when
        /// the whole exchange and reading ran without an exception; on failure the exception is
        /// written to ClsLog and oResponseStatus keeps whatever fields were set before the error.
        /// </summary>
        public static bool ObtenerEstadoWsSUNAT(string sURL, string sUsername, string sPassword, string sTicket, ref ResponseStatus oResponseStatus)
        {
            // Replaced up front so the caller never sees values from an earlier call, even when
            // false is returned.
            oResponseStatus = new ResponseStatus();
            bool result = false;
            string operation = "getStatus";
            try
            {
                string descriptionResult = "";
                SoapEnvelope soapEnvelope = null;
                SendEnvelope sendEnvelope = new SendEnvelope();
                bool respuestaOk = false;
                // Only Username, Password and ticket are filled in below; the operation name is
                // fixed to getStatus in the template.
                string textoSobre = "\r\n                <soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>\r\n                    <SOAP-ENV:Header xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'>\r\n                        <wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' \r\n                            xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd' soap:mustUnderstand='1'>\r\n                            <wsse:UsernameToken wsu:Id='UsernameToken-c175cdb9-9a32-4291-b8c7-85dff8107561'>\r\n                                <wsse:Username></wsse:Username>\r\n                                <wsse:Password Type='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText'></wsse:Password>\r\n                            </wsse:UsernameToken>\r\n                        </wsse:Security>\r\n                    </SOAP-ENV:Header>\r\n                    <soap:Body>\r\n                        <ns2:getStatus xmlns:ns2='http://service.sunat.gob.pe'>\r\n                            <ticket></ticket>\r\n                        </ns2:getStatus>\r\n                    </soap:Body>\r\n                </soap:Envelope>";
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(textoSobre);
                xmlDocument.GetElementsByTagName("wsse:Username")[0].InnerText = sUsername;
                xmlDocument.GetElementsByTagName("wsse:Password")[0].InnerText = sPassword;
                xmlDocument.GetElementsByTagName("ticket")[0].InnerText = sTicket;
                textoSobre = xmlDocument.InnerXml;
                // A null reply makes the next lookup throw, which ends in the catch with result
                // false.
                soapEnvelope = sendEnvelope.Send(sURL, operation, textoSobre, ref respuestaOk, ref descriptionResult);
                XmlNodeList nodosContent = soapEnvelope.GetElementsByTagName("content");
                XmlNodeList nodosStatusCode = soapEnvelope.GetElementsByTagName("statusCode");
                if (nodosContent.Count != 0)
                {
                    // The decoded bytes go to content and the undecoded base64 text to
                    // description; ObtenerCDRSUNAT later unpacks content as a zip.
                    oResponseStatus.content = Convert.FromBase64String(nodosContent[0].InnerText);
                    oResponseStatus.description = nodosContent[0].InnerText;
                }
                if (nodosStatusCode.Count != 0)
                {
                    oResponseStatus.statusCode = nodosStatusCode[0].InnerText;
                }
                // Fault fields are read independently of content, so a reply can fill both sets.
                XmlNodeList nodosFaultcode = soapEnvelope.GetElementsByTagName("faultcode");
                XmlNodeList nodosFaultstring = soapEnvelope.GetElementsByTagName("faultstring");
                if (nodosFaultcode.Count != 0)
                {
                    oResponseStatus.faultcode = nodosFaultcode[0].InnerText;
                }
                if (nodosFaultstring.Count != 0)
                {
                    oResponseStatus.faultstring = nodosFaultstring[0].InnerText;
                }
                if (soapEnvelope != null)
                {
                    oResponseStatus.xml = SendEnvelope.FormatXml(soapEnvelope);
                }
                // true means the call completed, not that the ticket was accepted; the caller has
                // to inspect statusCode and faultcode.
                result = true;
            }
            catch (Exception ex)
            {
                ClsLog.Debug(ex.Message);
                ClsLog.Debug(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Turns a Response from SendBillSUNAT into a code and description. A fault is copied
        /// straight into code and description and gives false. Otherwise the applicationResponse
        /// zip is written to localPath as R-&lt;filename&gt;.zip and extracted there, and
        /// R-&lt;filename&gt;.xml is read for ResponseCode and Description, then for Note and
        /// Status elements that may override the code. xmlCdr gets the XML text and true is
        /// returned; any exception is logged and gives false.
        /// </summary>
        public static bool ResponseBillServiceSUNAT(Response response, string localPath, string filename, ref string xmlCdr, ref string code, ref string description)
        {
            // localPath is joined by concatenation and must end with a separator: localPath
            // C:\cdr\ and filename DOC1 give C:\cdr\R-DOC1.zip and C:\cdr\R-DOC1.xml.
            string path = localPath + "R-" + filename + ".zip";
            string rutaXml = localPath + "R-" + filename + ".xml";
            // Earlier copies are deleted first so a failed write or extraction cannot leave an old
            // result to be read; the deletes also run when the reply is a fault.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            if (File.Exists(rutaXml))
            {
                File.Delete(rutaXml);
            }
            // A non-null faultcode takes precedence over any applicationResponse.
            if (response.faultcode != null)
            {
                ClsLog.Debug("ingreso al faultcode " + response.faultcode);
                code = response.faultcode;
                description = response.faultstring;
                return false;
            }
            try
            {
                ClsLog.Debug("ningun faultcode " + path);
                byte[] applicationResponse = response.applicationResponse;
                using (FileStream fileStream = File.Create(path))
                {
                    // A null applicationResponse throws here and ends in the catch with false.
                    fileStream.Write(applicationResponse, 0, applicationResponse.Length);
                    fileStream.Flush();
                    fileStream.Close();
                }
                ClsLog.Debug("Flush close de filestream, el xmloutput.length " + applicationResponse.Length);
                using (ZipFile zipFile = ZipFile.Read(path))
                {
                    ClsLog.Debug("Extract zip");
                    foreach (ZipEntry current in zipFile)
                    {
                        // Entries whose resolved path leaves localPath are skipped, not extracted.
                        if (!EntradaEnCarpeta(localPath, current.FileName))
                        {
                            continue;
                        }
                        current.Extract(localPath);
                    }
                }
                // The file loaded is the one named after filename, so the zip is expected to hold
                // an entry R-<filename>.xml at its root; if it does not, Load throws and false is
                // returned.
                XmlDocument xmlDocument = new XmlDocument();
                // No resolver, so external DTDs or entities referenced by the downloaded XML are
                // not fetched.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(rutaXml);
                ClsLog.Debug("xmldocument load " + rutaXml);
                XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
                // Prefixes for the XPath queries below; they must map to the same URIs as the
                // document, whatever prefixes the document itself uses.
                xmlNamespaceManager.AddNamespace("tns", "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2");
                xmlNamespaceManager.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                xmlNamespaceManager.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                xmlNamespaceManager.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
                xmlNamespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                // With several Response elements each iteration overwrites code and description,
                // so the last one wins; a Response lacking ResponseCode or Description makes
                // SelectSingleNode return null and the InnerText access throws.
                foreach (XmlNode item in xmlDocument.SelectNodes("/tns:ApplicationResponse/cac:DocumentResponse/cac:Response", xmlNamespaceManager))
                {
                    code = item.SelectSingleNode("cbc:ResponseCode", xmlNamespaceManager).InnerText;
                    ClsLog.Debug("responsecode " + code);
                    description = item.SelectSingleNode("cbc:Description", xmlNamespaceManager).InnerText;
                    ClsLog.Debug("Descripcion " + description);
                }
                int cantidadNotas = 0;
                string notas = "";
                XmlNodeList nodosNota = xmlDocument.SelectNodes("/tns:ApplicationResponse/cbc:Note", xmlNamespaceManager);
                // Status elements are read after the Note override, so a matching status code can
                // replace the '9000'.
                XmlNodeList nodosEstado = xmlDocument.SelectNodes("/tns:ApplicationResponse/cac:DocumentResponse/cac:Response/cac:Status", xmlNamespaceManager);
                foreach (XmlNode nota in nodosNota)
                {
                    notas = notas + nota.InnerText + "|";
                    cantidadNotas++;
                }
                // Any Note element overrides the response code with "9000". The only exception is
                // exactly two notes matching a fixed text pair, which gives "0". notas joins the
                // notes with a trailing "|", for example "a|b|".
                if (cantidadNotas > 0)
                {
                    code = "9000";
                    if (nodosNota.Count == 2 && notas == "Nubefact DEMO|ESTE DOCUMENTO NO TIENE VALIDEZ LEGAL|")
                    {
                        code = "0";
                    }
                    ClsLog.Debug("Message nodeNotes " + notas);
                }
                if (nodosEstado.Count > 0)
                {
                    // Walks Status elements in order. With exactly two, a first reason code '0000'
                    // stops the walk and keeps the current code. Otherwise the first reason code
                    // other than '0000' or '0001' becomes the code. Example: reasons '0001' then
                    // '4000' give code '4000'; '0000' then '4000' leave it unchanged; a single
                    // '2000' gives '2000'. A missing StatusReasonCode or StatusReason throws.
                    foreach (XmlNode estado in nodosEstado)
                    {
                        string codigoMotivo = estado.SelectSingleNode("cbc:StatusReasonCode", xmlNamespaceManager).InnerText;
                        string motivo = estado.SelectSingleNode("cbc:StatusReason", xmlNamespaceManager).InnerText;
                        if (nodosEstado.Count == 2 && codigoMotivo == "0000")
                        {
                            break;
                        }
                        if (codigoMotivo != "0000" && codigoMotivo != "0001")
                        {
                            code = codigoMotivo;
                            break;
                        }
                    }
                }
                // xmlCdr is set only on this success path, from the document's InnerXml.
                xmlCdr = xmlDocument.InnerXml;
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ClsLog.Debug("Ocurre un problema al momento de descomprimir " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Variant of ResponseBillServiceSUNAT for Responses from SendBill_RET_SUNAT: the same file
        /// handling and ResponseCode/Description reading, but Status elements are not consulted.
        /// Nothing is written to ClsLog; exceptions go to the log4net logger and give false.
        /// </summary>
        public static bool ResponseBillService_RETSUNAT(Response response, string localPath, string filename, ref string xmlCdr, ref string code, ref string description)
        {
            // Same naming as ResponseBillServiceSUNAT, so both methods work on the same files for
            // a given localPath and filename.
            string path = localPath + "R-" + filename + ".zip";
            string rutaXml = localPath + "R-" + filename + ".xml";
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            if (File.Exists(rutaXml))
            {
                File.Delete(rutaXml);
            }
            if (response.faultcode != null)
            {
                code = response.faultcode;
                description = response.faultstring;
                return false;
            }
            try
            {
                byte[] applicationResponse = response.applicationResponse;
                using (FileStream fileStream = File.Create(path))
                {
                    fileStream.Write(applicationResponse, 0, applicationResponse.Length);
                    fileStream.Flush();
                    fileStream.Close();
                }
                using (ZipFile zipFile = ZipFile.Read(path))
                {
                    foreach (ZipEntry current in zipFile)
                    {
                        if (!EntradaEnCarpeta(localPath, current.FileName))
                        {
                            continue;
                        }
                        current.Extract(localPath);
                    }
                }
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(rutaXml);
                XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
                xmlNamespaceManager.AddNamespace("tns", "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2");
                xmlNamespaceManager.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                xmlNamespaceManager.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                foreach (XmlNode item in xmlDocument.SelectNodes("/tns:ApplicationResponse/cac:DocumentResponse/cac:Response", xmlNamespaceManager))
                {
                    code = item.SelectSingleNode("cbc:ResponseCode", xmlNamespaceManager).InnerText;
                    description = item.SelectSingleNode("cbc:Description", xmlNamespaceManager).InnerText;
                }
                int cantidadNotas = 0;
                string notas = "";
                foreach (XmlNode nota in xmlDocument.SelectNodes("/tns:ApplicationResponse/cbc:Note", xmlNamespaceManager))
                {
                    notas = notas + nota.InnerText + "|";
                    cantidadNotas++;
                }
                // One or more Note elements turn any ResponseCode into '9000', with no exception
                // for particular note texts.
                if (cantidadNotas > 0)
                {
                    code = "9000";
                }
                xmlCdr = xmlDocument.InnerXml;
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }
        }
        /// <summary>
        /// Queries the service at oParametros.VServiceCDR, with its credentials, for one document
        /// identified by rucComprobante, tipoComprobante, serieComprobante and numeroComprobante,
        /// through the operation named by method. Any faultstring in the reply is reported as
        /// faultcode '1033' with a fixed message, whatever the actual fault. Otherwise decoded
        /// content sets statusCode '0'; a reply without content leaves both unset. There is no try
        /// block, so exceptions from Send or parsing reach the caller.
        /// </summary>
        public static ResponseStatus GetStatusCDR(FAC_PARAMETROS oParametros, string rucComprobante, string tipoComprobante, string serieComprobante, string numeroComprobante, string method)
        {
            SendEnvelope sendEnvelope = new SendEnvelope();
            ResponseStatus responseStatus = new ResponseStatus();
            bool respuestaOk = false;
            string descriptionResult = "";
            // The document identifiers are written into the template as text; only the credentials
            // are set through the DOM below.
            string textoSobre = "<soapenv:Envelope xmlns:soapenv='http://schemas.xmlsoap.org/soap/envelope/' xmlns:ser='http://service.sunat.gob.pe'>\r\n            <soapenv:Header>\r\n                <wsse:Security soapenv:mustUnderstand='1' \r\n                    xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' \r\n                    xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'>\r\n                    <wsse:UsernameToken>\r\n                        <wsse:Username></wsse:Username>\r\n                        <wsse:Password></wsse:Password>\r\n                    </wsse:UsernameToken>\r\n                </wsse:Security>\r\n            </soapenv:Header>\r\n            <soapenv:Body>\r\n                  <ser:" + method + "><rucComprobante>" + rucComprobante + "</rucComprobante><tipoComprobante>" + tipoComprobante + "</tipoComprobante><serieComprobante>" + serieComprobante + "</serieComprobante><numeroComprobante>" + numeroComprobante + "</numeroComprobante></ser:" + method + "></soapenv:Body></soapenv:Envelope>";
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(textoSobre);
            xmlDocument.GetElementsByTagName("wsse:Username")[0].InnerText = oParametros.VUsernameWS;
            xmlDocument.GetElementsByTagName("wsse:Password")[0].InnerText = oParametros.VPasswordWS;
            textoSobre = xmlDocument.InnerXml;
            SoapEnvelope soapEnvelope = sendEnvelope.Send(oParametros.VServiceCDR, method, textoSobre, ref respuestaOk, ref descriptionResult);
            // Only the presence of faultstring is checked; its text is not copied.
            if (soapEnvelope.GetElementsByTagName("faultstring").Count != 0)
            {
                responseStatus.faultcode = "1033";
                responseStatus.faultstring = "El comprobante fue registrado previamente con otros datos";
            }
            else
            {
                XmlNodeList nodosContent = soapEnvelope.GetElementsByTagName("content");
                if (nodosContent.Count != 0)
                {
                    responseStatus.content = Convert.FromBase64String(nodosContent[0].InnerText);
                    responseStatus.statusCode = "0";
                }
            }
            if (soapEnvelope != null)
            {
                // xml keeps the formatted reply text.
                responseStatus.xml = SendEnvelope.FormatXml(soapEnvelope);
            }
            return responseStatus;
        }
        /// <summary>
        /// Unpacks the zip held in oResponseStatus.content into sCapetaTemporal, loads its XML
        /// entry, fills oCDR from it, and sets oFacCab.COD_ESTD_SUNAT and EST_PROCESO from the
        /// response code. With no content nothing is read and false is returned; any exception also
        /// gives false, without logging. sArchivoXML returns the path of the extracted XML, or just
        /// the folder when no XML entry was extracted.
        /// </summary>
        public static bool ObtenerCDRSUNAT(ref FAC_CABECERA oFacCab, ResponseStatus oResponseStatus, string sCapetaTemporal, string sNombreArchivo, ref string sArchivoXML, ref FAC_CDR oCDR)
        {
            bool tieneNotas = false;
            bool resultado = false;
            // The zip name follows the same R-<name>.zip pattern as the other methods; the folder
            // must end with a separator.
            string rutaZip = sCapetaTemporal + "R-" + sNombreArchivo + ".zip";
            sArchivoXML = sCapetaTemporal;
            if (File.Exists(rutaZip))
            {
                File.Delete(rutaZip);
            }
            if (oResponseStatus.content != null)
            {
                try
                {
                    byte[] content = oResponseStatus.content;
                    // The stream is closed explicitly before ZipFile.Read opens the same path.
                    FileStream fileStream = File.Create(rutaZip);
                    fileStream.Write(content, 0, content.Length);
                    fileStream.Flush();
                    fileStream.Close();
                    using (ZipFile zipFile = ZipFile.Read(rutaZip))
                    {
                        foreach (ZipEntry current in zipFile)
                        {
                            // Only .xml entries that resolve inside the folder are taken; the
                            // entry name is appended to the folder path in sArchivoXML, and any
                            // existing file there is deleted so the extraction does not meet an
                            // old copy.
                            if (current.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && EntradaEnCarpeta(sCapetaTemporal, current.FileName))
                            {
                                sArchivoXML = sArchivoXML + current.FileName;
                                if (File.Exists(sArchivoXML))
                                {
                                    File.Delete(sArchivoXML);
                                }
                                current.Extract(sCapetaTemporal);
                            }
                        }
                    }
                    // Namespace URIs passed to InferXmlSchema as the ones to leave out of schema
                    // inference; this list has QualifiedDatatypes-2 in addition to those of the
                    // _Baja variant.
                    string[] namespacesIgnorados = new string[6]
                    {
             "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
             "http://www.w3.org/2000/09/xmldsig#",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2",
             "urn:oasis:names:specification:ubl:schema:xsd:QualifiedDatatypes-2"
                    };
                    DataSet dataSet = new DataSet();
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    // The XML is read twice: as an XmlDocument to keep its text in oCDR.XMLCDR,
                    // and into the DataSet, whose tables are looked up by local element name.
                    xmlDocument.Load(sArchivoXML);
                    dataSet.InferXmlSchema(sArchivoXML, namespacesIgnorados);
                    dataSet.ReadXml(sArchivoXML, XmlReadMode.InferSchema);
                    oCDR.XMLCDR = xmlDocument.InnerXml;
                    if (dataSet != null)
                    {
                        if (dataSet.Tables.Contains("ApplicationResponse"))
                        {
                            // Reads the first ApplicationResponse row: IssueDate without 'Z',
                            // IssueTime cut to hh:mm:ss, and ResponseDate as the first ten
                            // characters of ResponseDate, then 'T', then the hh:mm:ss of
                            // ResponseTime. A time such as 10:15:30.000 becomes 10:15:30; a value
                            // shorter than the cut length makes Substring throw and the method
                            // return false.
                            oCDR.IssueDate = dataSet.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString().Replace("Z", "");
                            oCDR.IssueTime = dataSet.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString().Substring(0, 8);
                            oCDR.ResponseDate = dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseDate"].ToString().Substring(0, 10) + "T" + dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                            oCDR.ResponseTime = dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                            oCDR.ID = dataSet.Tables["ApplicationResponse"].Rows[0]["ID"].ToString();
                        }
                        if (dataSet.Tables.Contains("Response"))
                        {
                            if (dataSet.Tables["Response"].Columns.Contains("ResponseCode"))
                            {
                                // Falls back to the Response_Id column when no ResponseCode column
                                // was inferred.
                                oCDR.ResponseCode = dataSet.Tables["Response"].Rows[0]["ResponseCode"].ToString();
                            }
                            else if (dataSet.Tables["Response"].Columns.Contains("Response_Id"))
                            {
                                oCDR.ResponseCode = dataSet.Tables["Response"].Rows[0]["Response_Id"].ToString();
                            }
                            oCDR.Description = dataSet.Tables["Response"].Rows[0]["Description"].ToString();
                            // Removes the colon-form SOAP fault prefixes, e.g.
                            // 'soap-env:Client.123' becomes '123'; SendBillSUNAT strips a hyphen
                            // form instead.
                            oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Server.", "");
                            oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Client.", "");
                            // Every code other than '0', numeric or not, is recorded through
                            // UpdateErrorSunatDA_Resumen with the document's type, issuer, code
                            // and number, before the state mapping below.
                            if (oCDR.ResponseCode != "0")
                            {
                                new ClstblErrores_DA().UpdateErrorSunatDA_Resumen(oFacCab.COD_TIP_CPE, oFacCab.COD_CLIENTE_EMIS, oCDR.ResponseCode, oFacCab.NUM_CPE);
                            }
                        }
                        // Notes count whether they were inferred as their own table or as a column
                        // of ApplicationResponse.
                        if (dataSet.Tables.Contains("Note") && dataSet.Tables["Note"].Rows.Count > 0)
                        {
                            tieneNotas = true;
                        }
                        if (dataSet.Tables["ApplicationResponse"].Columns.Contains("Note"))
                        {
                            tieneNotas = true;
                        }
                    }
                    oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Server.", "");
                    oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Client.", "");
                    // State mapping: '0' gives '103' with notes and '102' without, '2282' gives
                    // '102', and any other integer gives '104'; EST_PROCESO is '01' in each case.
                    // A non-numeric code leaves both fields unchanged while the method still
                    // returns true. Example: ResponseCode '0' with a Note table of one row gives
                    // COD_ESTD_SUNAT '103'.
                    if (int.TryParse(oCDR.ResponseCode, out int _))
                    {
                        if (oCDR.ResponseCode == "0")
                        {
                            if (tieneNotas)
                            {
                                oFacCab.COD_ESTD_SUNAT = "103";
                            }
                            else
                            {
                                oFacCab.COD_ESTD_SUNAT = "102";
                            }
                            oFacCab.EST_PROCESO = "01";
                        }
                        else if (oCDR.ResponseCode == "2282")
                        {
                            oFacCab.COD_ESTD_SUNAT = "102";
                            oFacCab.EST_PROCESO = "01";
                        }
                        else
                        {
                            oFacCab.COD_ESTD_SUNAT = "104";
                            oFacCab.EST_PROCESO = "01";
                        }
                    }
                    resultado = dataSet != null;
                }
                catch
                {
                    resultado = false;
                }
            }
            return resultado;
        }
        /// <summary>
        /// Variant of ObtenerCDRSUNAT with a wider state mapping that also sets oFacCab.TXT_RESP
        /// and copies the XML into oFacCab.DOC_TRIB_XML_RPTA. It does not record codes through
        /// ClstblErrores_DA, and its namespace list lacks QualifiedDatatypes-2. Exceptions give
        /// false.
        /// </summary>
        public static bool ObtenerCDRSUNAT_Baja(ref FAC_CABECERA oFacCab, ResponseStatus oResponseStatus, string sCapetaTemporal, string sNombreArchivo, ref string sArchivoXML, ref FAC_CDR oCDR)
        {
            bool tieneNotas = false;
            bool resultado = false;
            string rutaZip = sCapetaTemporal + "R-" + sNombreArchivo + ".zip";
            sArchivoXML = sCapetaTemporal;
            if (File.Exists(rutaZip))
            {
                File.Delete(rutaZip);
            }
            if (oResponseStatus.content != null)
            {
                try
                {
                    byte[] content = oResponseStatus.content;
                    FileStream fileStream = File.Create(rutaZip);
                    fileStream.Write(content, 0, content.Length);
                    fileStream.Flush();
                    fileStream.Close();
                    using (ZipFile zipFile = ZipFile.Read(rutaZip))
                    {
                        foreach (ZipEntry current in zipFile)
                        {
                            if (current.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && EntradaEnCarpeta(sCapetaTemporal, current.FileName))
                            {
                                sArchivoXML = sArchivoXML + current.FileName;
                                if (File.Exists(sArchivoXML))
                                {
                                    File.Delete(sArchivoXML);
                                }
                                current.Extract(sCapetaTemporal);
                            }
                        }
                    }
                    string[] namespacesIgnorados = new string[5]
                    {
             "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
             "http://www.w3.org/2000/09/xmldsig#",
             "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"
                    };
                    DataSet dataSet = new DataSet();
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(sArchivoXML);
                    dataSet.InferXmlSchema(sArchivoXML, namespacesIgnorados);
                    dataSet.ReadXml(sArchivoXML, XmlReadMode.InferSchema);
                    oCDR.XMLCDR = xmlDocument.InnerXml;
                    // The XML text is stored on the header as soon as it is loaded, so it stays
                    // there even if a later step fails.
                    oFacCab.DOC_TRIB_XML_RPTA = oCDR.XMLCDR;
                    if (dataSet != null)
                    {
                        if (dataSet.Tables.Contains("ApplicationResponse"))
                        {
                            oCDR.IssueDate = dataSet.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString().Replace("Z", "");
                            oCDR.IssueTime = dataSet.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString().Substring(0, 8);
                            oCDR.ResponseDate = dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseDate"].ToString().Substring(0, 10) + "T" + dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                            oCDR.ResponseTime = dataSet.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                            oCDR.ID = dataSet.Tables["ApplicationResponse"].Rows[0]["ID"].ToString();
                        }
                        if (dataSet.Tables.Contains("Response"))
                        {
                            if (dataSet.Tables["Response"].Columns.Contains("ResponseCode"))
                            {
                                oCDR.ResponseCode = dataSet.Tables["Response"].Rows[0]["ResponseCode"].ToString();
                            }
                            else if (dataSet.Tables["Response"].Columns.Contains("Response_Id"))
                            {
                                oCDR.ResponseCode = dataSet.Tables["Response"].Rows[0]["Response_Id"].ToString();
                            }
                            oCDR.Description = dataSet.Tables["Response"].Rows[0]["Description"].ToString();
                        }
                        if (dataSet.Tables.Contains("Note") && dataSet.Tables["Note"].Rows.Count > 0)
                        {
                            tieneNotas = true;
                        }
                        if (dataSet.Tables["ApplicationResponse"].Columns.Contains("Note"))
                        {
                            tieneNotas = true;
                        }
                    }
                    // Here prefix stripping is done once, after the DataSet reads.
                    oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Server.", "");
                    oCDR.ResponseCode = oCDR.ResponseCode.Replace("soap-env:Client.", "");
                    // codigo keeps the parsed value for the range checks below. Negative codes fall
                    // into the "< 2000" branch.
                    if (int.TryParse(oCDR.ResponseCode, out int codigo))
                    {
                        // '0' gives '102' or '103' as in ObtenerCDRSUNAT, with TXT_RESP '2'; below
                        // 2000 gives '101', EST_PROCESO '02' and TXT_RESP '1'; 2000 to 3999 start
                        // at '104'; 4000 and above give '103'. Example: '1033' takes the '101'
                        // branch. A code such as '00' parses to 0 but fails the string test, so it
                        // also takes the '101' branch.
                        if (oCDR.ResponseCode == "0")
                        {
                            if (tieneNotas)
                            {
                                oFacCab.COD_ESTD_SUNAT = "103";
                            }
                            else
                            {
                                oFacCab.COD_ESTD_SUNAT = "102";
                            }
                            oFacCab.EST_PROCESO = "01";
                            oFacCab.TXT_RESP = "2";
                        }
                        else if (codigo < 2000)
                        {
                            oFacCab.COD_ESTD_SUNAT = "101";
                            oFacCab.EST_PROCESO = "02";
                            oFacCab.TXT_RESP = "1";
                        }
                        else
                        {
                            // For 2000 to 3999 the status is first set to "104". Then, if codigo is
                            // listed in the STB_Codigo_Infor_Anul setting (';'-separated
                            // integers), the document's current state is queried. If that query
                            // returns estadoCp "2", the status becomes "102".
                            if (codigo >= 2000 && codigo <= 3999)
                            {
                                oFacCab.COD_ESTD_SUNAT = "104";
                                oFacCab.EST_PROCESO = "01";
                                oFacCab.TXT_RESP = "2";
                                try
                                {
                                    // A missing setting or an entry that is not an integer throws
                                    // into the empty catch below, which leaves the '104' state set
                                    // above; entries before a bad one are still checked.
                                    string[] codigosAnulacion = ConfigurationManager.AppSettings["STB_Codigo_Infor_Anul"].Split(';');
                                    for (int i = 0; i < codigosAnulacion.Length; i++)
                                    {
                                        if (codigo == Convert.ToInt32(codigosAnulacion[i]))
                                        {
                                            ClsCpe_Cabecera_DA objdata = new ClsCpe_Cabecera_DA();
                                            string sMnsjError = string.Empty;
                                            try
                                            {
                                                // Looks up the document by type, series, correlative
                                                // and issuer; the first row fills the request for
                                                // the status query. With no rows the request is sent
                                                // with its fields unset.
                                                DataTable dtComprobante = objdata.consultaNumcpesBoletasDAIntegracion(ref sMnsjError, oFacCab.COD_TIP_CPE, oFacCab.TXT_SERIE, oFacCab.TXT_CORRELATIVO, oFacCab.COD_CLIENTE_EMIS);
                                                DocumentoInterface documentoInterface = new DocumentoInterface();
                                                if (dtComprobante.Rows.Count > 0)
                                                {
                                                    documentoInterface.numRuc = dtComprobante.Rows[0]["NUM_RUC_EMIS"].ToString();
                                                    documentoInterface.codComp = dtComprobante.Rows[0]["COD_TIP_CPE"].ToString();
                                                    documentoInterface.numeroSerie = dtComprobante.Rows[0]["TXT_SERIE"].ToString();
                                                    documentoInterface.numero = dtComprobante.Rows[0]["TXT_CORRELATIVO"].ToString();
                                                    // FEC_EMIS is parsed with the current culture and
                                                    // re-formatted as dd/MM/yyyy with the invariant
                                                    // culture.
                                                    documentoInterface.fechaEmision = Convert.ToDateTime(dtComprobante.Rows[0]["FEC_EMIS"].ToString()).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                                                    documentoInterface.monto = Convert.ToDecimal(dtComprobante.Rows[0]["MNT_TOT"]);
                                                }
                                                RespuestaEstadoDocInterface respuestaEstadoDocInterface = Cls_Consultas_Api.ObtenerEstadoComprobante(documentoInterface);
                                                // A null data means the query gave no result; its
                                                // message is logged and the '104' state stays.
                                                if (respuestaEstadoDocInterface.data == null)
                                                {
                                                    ClsLog.Debug("Ocurrio un problema al consulta integrada Sunat " + respuestaEstadoDocInterface.message);
                                                }
                                                else if (respuestaEstadoDocInterface.data.estadoCp == "2")
                                                {
                                                    oFacCab.COD_ESTD_SUNAT = "102";
                                                    oFacCab.EST_PROCESO = "01";
                                                    oFacCab.TXT_RESP = "2";
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failure in the lookup or the query is logged,
                                                // and the loop goes on with the remaining codes.
                                                ClsLog.Debug(ex.Message);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // Reached for codes of 4000 and above.
                                oFacCab.COD_ESTD_SUNAT = "103";
                                oFacCab.EST_PROCESO = "01";
                                oFacCab.TXT_RESP = "2";
                            }
                        }
                    }
                    else
                    {
                        // Non-numeric codes, including an empty one, are treated like the '< 2000'
                        // case.
                        oFacCab.EST_PROCESO = "02";
                        oFacCab.COD_ESTD_SUNAT = "101";
                        oFacCab.TXT_RESP = "1";
                    }
                    // true whenever the XML was read, whatever state was chosen.
                    resultado = true;
                }
                catch (Exception)
                {
                    resultado = false;
                }
            }
            return resultado;
        }
    }
}
