/*
 * Sends a SOAP envelope over HTTP and parses the reply into a SoapEnvelope. Send stores the XML
 * text, and CreateEnvelope loads it into SoapEnvelopeIn and strips MessageID, To and Action from
 * the header under two addressing namespaces. SupressSoapHeaders then clears the SoapContext
 * before the envelope is saved straight onto the request stream. The reply body is read whole, cut
 * to where the XML begins and loaded, and the outcome comes back through the status and error ref
 * parameters. xmlString and SoapEnvelopeIn persist between calls, and a later Send on the same
 * instance replaces both.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Net;
using System.Xml;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Security;
using Microsoft.Web.Services2.Addressing;
using System.Collections.Generic;
using log4net;

namespace ZENDAREL
{
    public class SendEnvelope
    {
        public const int MAX_BUF_SIZE = 131072;
        public const string vbCrLf = "\r\n";
        public const string vbLf = "\n";
        public const string vbCr = "\r";
        /// <summary>
        /// Local names that CreateEnvelope removes from the header under each of the two addressing
        /// namespaces it passes.
        /// </summary>
        private string[] AddrNames = new string[] { "MessageID", "To", "Action" };
        public const string ADDRESSING_TO = "soap://to";
        private string xmlString;
        private static readonly ILog _log = LogManager.GetLogger(typeof(SendEnvelope));
        /// <summary>
        /// Set by CreateEnvelope and read by Send and RemoveElements. Each CreateEnvelope call
        /// replaces it.
        /// </summary>
        public SoapEnvelope SoapEnvelopeIn;

        public void CreateEnvelope()
        {
            // Loads the text last stored in xmlString, so Send sets that field before calling
            // this.
            CreateEnvelope(this.xmlString);
        }

        public void CreateEnvelope(string text)
        {
            try
            {
                this.SoapEnvelopeIn = new SoapEnvelope();
                // With whitespace not preserved, LoadXml drops whitespace-only text between
                // elements, so the saved envelope loses the input's indentation.
                SoapEnvelopeIn.DocumentElement.OwnerDocument.PreserveWhitespace = false;
                SoapEnvelopeIn.LoadXml(text);
                RemoveElements(SoapEnvelopeIn.Header, AddrNames, "http://schemas.xmlsoap.org/ws/2004/03/addressing");
                RemoveElements(SoapEnvelopeIn.Header, AddrNames, "http://schemas.xmlsoap.org/ws/2004/08/addressing");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error " + MethodBase.GetCurrentMethod().DeclaringType.Name + " - " + e.Message);
                // Text that does not load is not sent as an empty or partial envelope.
                throw;
            }
        }

        /// <summary>
        /// Removes every header element matching one of Names in namespace ns. Returns false when
        /// there is no envelope or no header.
        /// </summary>
        private bool RemoveElements(XmlElement Parent, string[] Names, string ns)
        {
            // Create envelope if the envelope is not yet created
            if (this.SoapEnvelopeIn == null)
            {
                CreateEnvelope();
            }

            if (this.SoapEnvelopeIn == null)
            {
                return false;
            }
            if (this.SoapEnvelopeIn.Header == null)
            {
                return false;
            }

            foreach (string name in Names)
            {
                XmlNodeList elements = this.SoapEnvelopeIn.Header.GetElementsByTagName(name, ns);
                // Removing from the end keeps the indexes valid, because the list from
                // GetElementsByTagName is live and shrinks as nodes are removed.
                for (int i = elements.Count; i > 0; i--)
                {
                    elements[i - 1].ParentNode.RemoveChild(elements[i - 1]);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the node itself, not just its children, written with three-space indentation. If
        /// writing fails, the node's InnerXml is returned instead; a null node gives an empty
        /// string.
        /// </summary>
        public static string FormatXml(XmlNode node)
        {
            //Despliega el objeto XMLNode

            MemoryStream ms = new MemoryStream();
            XmlTextWriter xmlTextWriter;

            //Revision de errores
            if (node == null || node.InnerXml == null)
            {
                return "";
            }

            string formatedXMLText = node.InnerXml;
            try
            {
                //Escribe en la secuencia
                xmlTextWriter = new XmlTextWriter(new StreamWriter(ms));
                xmlTextWriter.Formatting = Formatting.Indented;
                xmlTextWriter.Indentation = 3;
                xmlTextWriter.IndentChar = ' ';
                node.WriteTo(xmlTextWriter);
                // Closing the writer flushes the StreamWriter into ms, and ToArray still works
                // after the MemoryStream is closed.
                xmlTextWriter.Close();
                ms.Close();
                formatedXMLText = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error " + MethodBase.GetCurrentMethod().DeclaringType.Name + " - " + ex.Message);
            }
            // Tabs left in the text, as can happen with the InnerXml fallback, are also replaced
            // with three spaces.
            formatedXMLText = formatedXMLText.Replace("\t", "   ");

            return formatedXMLText;
        }

        /// <summary>
        /// Resets the context's private _processed field to false by reflection. It also empties
        /// addressing, security and both filter lists before Send writes the envelope.
        /// </summary>
        public void SupressSoapHeaders(SoapWebRequest soapWebRequest)
        {
            BindingFlags flags = BindingFlags.NonPublic;
            flags |= BindingFlags.FlattenHierarchy;
            flags |= BindingFlags.SetField;
            flags |= BindingFlags.GetField;
            flags |= BindingFlags.Instance;
            soapWebRequest.SoapContext.GetType().GetField("_processed", flags).SetValue(soapWebRequest.SoapContext, false);
            soapWebRequest.SoapContext.Addressing.Clear();
            soapWebRequest.SoapContext.Security.Clear();
            soapWebRequest.Pipeline.InputFilters.Clear();
            soapWebRequest.Pipeline.OutputFilters.Clear();
        }

        /// <summary>
        /// Returns the parsed reply, or null when nothing usable came back, with the reason in
        /// error. status is true only for HTTP 200, so a SOAP fault returned with 500 is parsed but
        /// still leaves status false. Text that does not load as XML throws before anything is sent.
        /// </summary>
        public SoapEnvelope Send(string url, string soapAction, string xmlFile, ref bool status, ref string error)
        {
			// ServicePointManager is static, so this TLS 1.2 setting applies to every later
			// connection in the process, not only this request.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            this.xmlString = xmlFile;
            status = false;
            SoapEnvelope response = null;
            this.CreateEnvelope();
            SoapWebRequest soapWebRequest = new SoapWebRequest(url);
            HttpWebRequest httpWebRequest = (HttpWebRequest)soapWebRequest.Request;
            // Keep-alive off and HTTP/1.0 make each call open and close its own connection.
            httpWebRequest.KeepAlive = false;
            httpWebRequest.ProtocolVersion = HttpVersion.Version10;
            HttpWebResponse httpWebResponse = null;
            soapWebRequest.SoapContext.Envelope = this.SoapEnvelopeIn;
            soapWebRequest.Method = "POST";
            // 240000 ms is four minutes, set on both the HTTP request and the SOAP request.
            httpWebRequest.Timeout = 240000;
            soapWebRequest.Timeout = 240000;


            soapWebRequest.ContentType = "text/xml;charset=\"utf-8\"";

            soapWebRequest.SoapContext.Addressing.Destination = new EndpointReference(new Uri(ADDRESSING_TO));
            soapWebRequest.SoapContext.Addressing.Action = new Microsoft.Web.Services2.Addressing.Action(soapAction);
            soapWebRequest.SoapContext.Addressing.To = new To(new Uri(ADDRESSING_TO));
            byte[] resultado = null;
            try
            {
                this.SupressSoapHeaders(soapWebRequest);
                Stream stream = soapWebRequest.Request.GetRequestStream();
                // The envelope is saved directly onto the request stream, and closing the stream
                // completes the body before GetResponse is called.
                soapWebRequest.SoapContext.Envelope.Save(stream);
                stream.Close();
                try
                {
                    httpWebResponse = (HttpWebResponse)soapWebRequest.Request.GetResponse();
                }
                catch (WebException webEx)
                {
                    // A non-success status such as 500 raises WebException, but its Response still
                    // carries the body, so a SOAP fault is read like any other reply. Timeouts and
                    // connection failures have no Response, which leaves httpWebResponse null.
                    httpWebResponse = (HttpWebResponse)webEx.Response;
                    _log.Error(webEx);
                }
                if (httpWebResponse != null)
                {
                    Stream rstream = httpWebResponse.GetResponseStream();
                    response = new SoapEnvelope();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        rstream.CopyTo(ms);
                        resultado = ms.ToArray();
                    }

                    rstream.Dispose();
                    // The body is decoded as UTF-8 whatever charset the server declares.
                    string sResult =  Encoding.UTF8.GetString(resultado, 0, resultado.Length);
                    // Drops any bytes before the envelope, such as multipart or MIME preamble: the
                    // text starts at the XML declaration or, without one, at the Envelope element
                    // whatever its prefix.
                    int inicio = sResult.IndexOf("<?xml");
                    // An empty body contains neither marker. The failed match has index 0, so the
                    // text stays whole, LoadXml throws, and the catch returns null with error set.
                    sResult = sResult.Substring(inicio >= 0 ? inicio : System.Text.RegularExpressions.Regex.Match(sResult, @"<([\w.-]+:)?Envelope[\s>/]").Index);
                    response.LoadXml(sResult);
                }
                else
                {
                    error = "Error inesperado (" + xmlFile + "): no hay respuesta del servidor";
                }
            }
            catch (Exception e)
            {
                response = null;
                // Any failure while writing, reading or parsing ends here. error is written only
                // on failure paths, so on success it keeps whatever value the caller passed in.
                error = "Error inesperado: " + e.Message;
            }

			// Checked after the try, so a 200 reply whose body fails to parse still sets status
			// true while returning null with error set.
			if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                status = true;
            }

            return response;
        }
    }
}
