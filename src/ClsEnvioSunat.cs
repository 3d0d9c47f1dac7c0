/*
 * Sends signed XML documents to a remote billing web service as zip archives and records each
 * outcome on the header object and in the database. The send methods compress `<name>.XML` into
 * `<name>.ZIP` with ComprimirArchivo, read the zip bytes and call WsConex_Sunat. On success they
 * keep the returned response XML; on failure they build a small error XML, write an error code
 * through the GARTALIO_DA classes and save the response file through Cls_GuardarXML_PDF. The two
 * ticket methods poll a ticket returned by an earlier summary send, fetch the result archive and
 * delete the temporary zips with BorrarArchivo. Paths are built by string concatenation, so
 * VRutaTemplateFirmado must already end with a directory separator.
 */
using log4net;
using GARTALIO_BE;
using GARTALIO_BE_Apis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Ionic.Zip;
using GARTALIO_APIs;
using System.Reflection;

namespace ZENDAREL
{
    /// <summary>
    /// Every public send or query method reports its outcome as a bool and handles its own
    /// exceptions. Most failures therefore show up as a false return plus an error code written to
    /// the database, not as a thrown exception.
    /// </summary>
    public class ClsEnvioSunat
    {
        //clase para errores
        GARTALIO_DA.ClstblErrores_DA _erroresSunat;
        /// <summary>
        /// Instance helpers used by EnvioSunatt. The other methods create local objects with the
        /// same names, so these three fields are read only there.
        /// </summary>
        Cls_GuardarXML_PDF _cpes;
        /// <summary>
        /// Updates the document state and attempt counters for EnvioSunatt; EnvioSunatt_Baja
        /// shadows it with its own local instance.
        /// </summary>
        GARTALIO_DA.Cls_Servicio_Envio_DA _servicioDa;
        //fin clase errores
        #region constructor
        public ClsEnvioSunat()
        {
            _erroresSunat       = new GARTALIO_DA.ClstblErrores_DA();
            _cpes               = new Cls_GuardarXML_PDF();
            _servicioDa         = new GARTALIO_DA.Cls_Servicio_Envio_DA();
        }
        #endregion

        #region comprimirENVIARSUNAT
        /// <summary>
        /// Sends one document and returns true only when ResponseBillServiceSUNAT accepts the
        /// reply. On a fault it either queries the document status or marks the document failed,
        /// then bumps the attempt counter or sets the final code once the client's attempt limit is
        /// reached. oParametros is by ref because VServiceCDR may be filled in here.
        /// </summary>
        public bool EnvioSunatt(ref FAC_CABECERA oCabecera, ref FAC_PARAMETROS oParametros, string pnombrearchivo)
        {
            bool result = false;
            string cod_error = string.Empty,
            msg_error = string.Empty,
            vContenidoArchivoXMLRpta = string.Empty,
            sRutaGuardarXMLRpta = string.Empty,
            tipoMedioEnvioAEnviar = string.Empty;
            try
            {
                // A false return is turned into an exception so that the outer catch records code
                // "9999" and sets state "02" on the document.
                result = ComprimirArchivo(oParametros.VRutaTemplateFirmado + pnombrearchivo + ".XML", oParametros.VRutaTemplateFirmado + pnombrearchivo + ".ZIP");
                if (!result) throw new InvalidOperationException("Fallo en comprimir XML");
                // The zip is saved with a ".ZIP" name and read back with ".zip". These resolve to
                // the same file only on a case-insensitive file system such as the default Windows
                // one.
                String filetosend = Path.GetFileName(oParametros.VRutaTemplateFirmado + pnombrearchivo + ".zip");
                Byte[] documento = File.ReadAllBytes(oParametros.VRutaTemplateFirmado + pnombrearchivo + ".zip");
                // The last argument is true only when TXT_RESOLUCION is "PRICO".
                // tipoMedioEnvioAEnviar is passed by ref but is not read again in this method.
                Response respuesta = WsConex_Sunat.SendBillSUNAT(oParametros.VServiceWS, oParametros.VUsernameWS, oParametros.VPasswordWS, filetosend, documento, oParametros.VServiceMe, ref tipoMedioEnvioAEnviar, oCabecera.TXT_RESOLUCION == "PRICO");
                ClsLog.Debug("nuestro response es ticket " + respuesta.ticket + " and faultstring " + respuesta.faultstring + "y faultcode es " + respuesta.faultcode);
                // Fills the response XML, the error code and the message through ref arguments.
                // The bool it returns picks between the success branch and the fault branch.
                if (WsConex_Sunat.ResponseBillServiceSUNAT(respuesta, oParametros.VRutaTemplateFirmado, oCabecera.NOMBRE_ARCHIVO, ref vContenidoArchivoXMLRpta, ref cod_error, ref msg_error))
                {
                    ClsLog.Debug("ingreso al responsebillserviceSUNAT");
                    oCabecera.DOC_TRIB_XML_RPTA = vContenidoArchivoXMLRpta;
                    // Strips the SOAP fault prefixes so only the bare code is kept. For example
                    // "soap-env:Server.1234" becomes "1234", and a code with neither prefix passes
                    // through unchanged.
                    cod_error = cod_error.Replace("soap-env:Client.", "");
                    cod_error = cod_error.Replace("soap-env:Server.", "");
                    // Only a non-"0" code is written to the error table. The result of this call
                    // is overwritten a few lines later.
                    if (cod_error != "0")
                        result = _erroresSunat.UpdateErrorSunatDA(cod_error, oCabecera.NUM_CPE);
                    // Builds the response file path from the header and the "-R" suffix, then
                    // writes DOC_TRIB_XML_RPTA there. Neither write result affects the value the
                    // method returns.
                    result = _cpes.GenerarRutaXML_Respuesta(oCabecera, pnombrearchivo + "-R", ref sRutaGuardarXMLRpta);
                    result = _cpes.GuardarXMLRespuesta(oCabecera, sRutaGuardarXMLRpta);
                    result = true;
                }
                else
                {
                    // The fault handling below runs only when no response XML came back from
                    // ResponseBillServiceSUNAT.
                    if (vContenidoArchivoXMLRpta.Equals(""))
                    {
                        cod_error = respuesta.faultcode;
                        cod_error = cod_error.Replace("soap-env:Client.", "");
                        cod_error = cod_error.Replace("soap-env:Server.", "");
                        msg_error = respuesta.faultstring;
                        // Builds a minimal response document from the fault. For example, code
                        // "1234" and message "X" give `<error code='1'>1234-X</error>`; both
                        // values are inserted as raw text.
                        oCabecera.DOC_TRIB_XML_RPTA = "<?xml version='1.0'?><response><error code='1'>" + cod_error + "-" + msg_error + "</error></response>";
                        oCabecera.COD_RPTA_ENV_SUNAT = cod_error;

                        var fechaemisionsunat = "";
                        // ERRORCODE_GETSTATUSCDR holds a semicolon-separated list of codes. If the
                        // setting is "A;B" and cod_error is "B", the method asks for the status of
                        // the already-sent document instead of marking it failed.
                        if (ConfigurationManager.AppSettings["ERRORCODE_GETSTATUSCDR"].Split(';').Contains(cod_error))
                        {
                            try
                            {
                                //valida parametros
                                if (oParametros.VServiceCDR == "")
                                {
                                    ClsLog.Debug("en la tbl_cliente_parametros falta configurar para el cliente el parametro 040 - completar informacion");
                                    // When no status endpoint is configured, a default is chosen
                                    // by TXT_RESOLUCION. Because oParametros is passed by ref, the
                                    // chosen endpoint stays in the caller's parameters for later
                                    // calls.
                                    if (oCabecera.TXT_RESOLUCION == "PRICO")
                                    {
                                        ClsLog.Debug("apuntando en caso de cliente PRICO, a ose");
                                        oParametros.VServiceCDR = "https://ose.nubefact.com/ol-ti-itcpe/billService";
                                    }
                                    else
                                    {
                                        ClsLog.Debug("apuntando en caso de cliente SUNAT, a e-factura.sunat.gob.pe/ol-it-wsconscpegem/billConsultService");
                                        oParametros.VServiceCDR = "https://e-factura.sunat.gob.pe/ol-it-wsconscpegem/billConsultService";
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }


                            //fin validacion
                            ResponseStatus responseStatus = WsConex_Sunat.GetStatusCDR(oParametros, oCabecera.NUM_RUC_EMIS, oCabecera.COD_TIP_CPE, oCabecera.TXT_SERIE,
                                oCabecera.TXT_CORRELATIVO, "getStatusCdr");

                            // xml stays empty when the status reply has neither content nor a
                            // faultcode. In that case the error XML set earlier is kept on the
                            // header.
                            var xml = "";

                            if (responseStatus.content != null)
                            {
                                // A fresh Guid file name keeps this temporary archive from
                                // colliding with other zips in the same folder. If extraction
                                // fails this returns null, the StringReader below throws, and
                                // control goes to the outer catch.
                                xml = DescromprimirYLeerArchivo(oParametros.VRutaTemplateFirmado, Guid.NewGuid().ToString() + ".zip", responseStatus.content);
                                // The extracted response is loaded into a DataSet so that the
                                // issue date can be read by table and column name, without walking
                                // the XML by hand.
                                DataSet ds = new DataSet();
                                var ns = new[] { "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2","http://www.w3.org/2000/09/xmldsig#",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"};
                                ds.InferXmlSchema(new StringReader(xml), ns);
                                ds.ReadXml(new StringReader(xml), XmlReadMode.InferSchema);
                                if (ds != null)
                                {
                                    try
                                    {
                                        // "PRICO" responses take IssueDate from the first
                                        // DocumentReference row and all others from the first
                                        // ApplicationResponse row. A missing table, row or column
                                        // throws, the exception is swallowed, and
                                        // fechaemisionsunat stays "".
                                        if (oCabecera.TXT_RESOLUCION == "PRICO")
                                        {
                                            fechaemisionsunat = ds.Tables["DocumentReference"].Rows[0]["IssueDate"].ToString();
                                        }
                                        else
                                        {
                                            fechaemisionsunat = ds.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        
                                    }
                                }
                            }
                            else if (responseStatus.faultcode != null)
                            {
                                // The fault text is wrapped in a small tag, and faultcode is
                                // copied into statusCode so that the code saved on the header
                                // below is the fault code.
                                xml =  "<soap>'" + responseStatus.faultstring + "'</soap>";
                                responseStatus.statusCode = responseStatus.faultcode;
                            }
                            // A status of "0" is kept only if the issue date returned by the
                            // service equals FEC_EMIS as a string. Any difference, including an
                            // empty date when none could be read, turns the status into "666" and
                            // the error into "1033".
                            if (responseStatus.statusCode == "0" && fechaemisionsunat != null)
                            {
                                if (oCabecera.FEC_EMIS !=fechaemisionsunat)
                                {
                                    responseStatus.statusCode = "666";
                                    cod_error = "1033";
                                }
                            }
                           
                            // Records either the original fault code or the "1033" set above. Its
                            // return value is not kept.
                            _erroresSunat.UpdateErrorSunatDA(cod_error, oCabecera.NUM_CPE);
                            try
                            {
                                if (!string.IsNullOrEmpty(xml))
                                {
                                    // The header's response XML is replaced only when something
                                    // was extracted or built. The status code is always copied.
                                    oCabecera.DOC_TRIB_XML_RPTA = xml;
                                }
                                oCabecera.COD_RPTA_ENV_SUNAT = responseStatus.statusCode;
                            }
                            catch (Exception)
                            {
                                oCabecera.DOC_TRIB_XML_RPTA = xml;
                                oCabecera.COD_RPTA_ENV_SUNAT = responseStatus.statusCode;
                            }

                        }
                        else
                        {
                            // Codes outside the configured list are recorded directly. Every such
                            // code except "1032" also sets the document state to "02".
                            result = _erroresSunat.UpdateErrorSunatDA(cod_error, oCabecera.NUM_CPE);
                            if (cod_error != "1032")
                                _servicioDa.ActualizarEstadoDocumentoDA("02", oCabecera.NUM_CPE);
                        }
                        //si el numero de intentos es menor que el numero de intentos del cliente se aumenta el numero de intentos
                        if (oCabecera.FLAG_NUM_INT_int < Convert.ToInt32(oParametros.Vflagnumintentos))
                        {
                            // Compares the attempts already made with the client's limit. For
                            // example, with Vflagnumintentos "3", counts 0 to 2 are incremented
                            // and count 3 takes the else branch. A non-numeric limit makes
                            // Convert.ToInt32 throw, which reaches the outer catch.
                            _servicioDa.ActualizarNum_IntentosDA(oCabecera.NUM_CPE);
                        }
                        else
                        {//caso contrario se manda un codigo de error para que se termine de procesar
                            try
                            {
                                // If the cod_max_num_int setting is absent, ToString on null
                                // throws and the catch falls back to "0001".
                                string cod_max_int = ConfigurationManager.AppSettings["cod_max_num_int"].ToString();
                                oCabecera.COD_RPTA_ENV_SUNAT = cod_max_int;
                            }
                            catch (Exception)
                            {
                                oCabecera.COD_RPTA_ENV_SUNAT = "0001";
                            }
                        }
                        // The response file is written on every fault path that reaches here, and
                        // the method then reports false whatever the writes returned.
                        result = _cpes.GenerarRutaXML_Respuesta(oCabecera, pnombrearchivo + "-R", ref sRutaGuardarXMLRpta);
                        result = _cpes.GuardarXMLRespuesta(oCabecera, sRutaGuardarXMLRpta);
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step are logged through the class logger. The document is
                // then marked with code "9999" and state "02", so a failed compression or network
                // call is stored like a fault from the service.
                _log.Error(ex);
                _erroresSunat.UpdateErrorSunatDA("9999", oCabecera.NUM_CPE);
                _servicioDa.ActualizarEstadoDocumentoDA("02", oCabecera.NUM_CPE);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sends a transport-guide document to WsUrlServiceBillGR using the fixed method name
        /// "sendBill", and always passes true as the last argument of SendBillSUNAT. Exceptions are
        /// swallowed and produce false without writing an error code.
        /// </summary>
        public bool EnvioSunatGuiaRemision(ref FAC_CABECERA_GUIA_REMISION oCabeceraGR, ref FAC_PARAMETROS oParametros, string pnombrearchivo, string pnumcpe)
        {
            bool response = false;
            string codigo_error = string.Empty, descrip_error = string.Empty, xmlRpta = string.Empty, tipoMedioEnvioAEnviar = string.Empty, rutaGuardarXMLRta = string.Empty;

            string sRutaFirmadoGR = oParametros.VRutaTemplateFirmado;
            string servicioSunatGR = oParametros.WsUrlServiceBillGR;
            string usuarioGR = oParametros.VUsernameWS;
            string claveGR = oParametros.VPasswordWS;
            string MetodoWebServiceGR = "sendBill";

            // Local helper instances are used here; the class fields are not.
            Cls_GuardarXML_PDF _cpes_GR = new Cls_GuardarXML_PDF();
            GARTALIO_DA.ClstblErrores_DA _erroresSunat_GR = new GARTALIO_DA.ClstblErrores_DA();

            try
            {
                response = ComprimirArchivo(string.Format("{0}{1}.XML", sRutaFirmadoGR, pnombrearchivo), string.Format("{0}{1}.ZIP", sRutaFirmadoGR, pnombrearchivo));
                if (!response) throw new InvalidOperationException("Fallo en comprimir XML");
                String filetosend = Path.GetFileName(string.Format("{0}{1}.zip", sRutaFirmadoGR, pnombrearchivo));
                Byte[] documento = File.ReadAllBytes(string.Format("{0}{1}.zip", sRutaFirmadoGR, pnombrearchivo));


                ClsLog.Debug(string.Format("Inicio Llamada Web Service Sunat: {0}-{1}-{2}-{3}",
                oCabeceraGR.TXT_SERIE, oCabeceraGR.TXT_CORRELATIVO, oCabeceraGR.COD_CLIENTE_EMIS, oCabeceraGR.NOM_RZN_SOC_REM));
                Response respuesta = WsConex_Sunat.SendBillSUNAT(servicioSunatGR, usuarioGR, claveGR, filetosend, documento, MetodoWebServiceGR, ref tipoMedioEnvioAEnviar, true);
                ClsLog.Debug(string.Format("Fin Llamada Web Service Sunat: {0}-{1}-{2}-{3}",
                oCabeceraGR.TXT_SERIE, oCabeceraGR.TXT_CORRELATIVO, oCabeceraGR.COD_CLIENTE_EMIS, oCabeceraGR.NOM_RZN_SOC_REM));

                // On acceptance the returned XML is saved under `<name>-R` through the
                // guide-specific writers. The method then reports true whether or not the file was
                // written.
                if (WsConex_Sunat.ResponseBillServiceSUNAT(respuesta, sRutaFirmadoGR, oCabeceraGR.NOMBRE_ARCHIVO, ref xmlRpta, ref codigo_error, ref descrip_error))
                {
                    oCabeceraGR.DOC_TRIB_XML_RPTA = xmlRpta;
                    response = _cpes_GR.GenerarRutaXML_GuiaRemision_Respuesta(oCabeceraGR, pnombrearchivo + "-R", ref rutaGuardarXMLRta);
                    response = _cpes_GR.GuardarXML_GuiaRemision_Respuesta(oCabeceraGR, rutaGuardarXMLRta);
                    ClsLog.Debug("Si hubo respuesta");
                    ClsLog.Debug(string.Format("Respuesta: {0}-{1}-{2}-{3}",
                    oCabeceraGR.TXT_SERIE, oCabeceraGR.TXT_CORRELATIVO, oCabeceraGR.COD_CLIENTE_EMIS, oCabeceraGR.NOM_RZN_SOC_REM));
                    ClsLog.Debug("Fin");
                    response = true;
                }
                else
                {
                    if (xmlRpta.Equals(string.Empty))
                    {
                        // Fault codes get the same prefix stripping as in EnvioSunatt. They are
                        // recorded through the guide-specific error update, with no attempt
                        // counter and no state change.
                        codigo_error = respuesta.faultcode;
                        codigo_error = codigo_error.Replace("soap-env:Client.", "");
                        codigo_error = codigo_error.Replace("soap-env:Server.", "");
                        descrip_error = respuesta.faultstring;
                        oCabeceraGR.DOC_TRIB_XML_RPTA = string.Format("<?xml version='1.0'?><response><error code='1'>{0}-{1}</error></response>", codigo_error, descrip_error);
                        oCabeceraGR.COD_RPTA_ENV_SUNAT = codigo_error;
                        response = _erroresSunat_GR.UpdateErrorSunatGuiaRemisionDA(codigo_error, oCabeceraGR.NUM_CPE);
                        // Forces false even when the error update succeeded, so callers see only
                        // whether the send itself worked.
                        response = false;
                        ClsLog.Debug("No hubo respuesta");
                        ClsLog.Debug(string.Format("Respuesa: {0}-{1}-{2}-{3}",
                        oCabeceraGR.TXT_SERIE, oCabeceraGR.TXT_CORRELATIVO, oCabeceraGR.COD_CLIENTE_EMIS, oCabeceraGR.NOM_RZN_SOC_REM));
                        ClsLog.Debug("Fin");
                    }
                }
            }
            catch (Exception)
            { 
                response = false;
            }
            return response;
        }

        #endregion
        #region enviosunatt_baja
        /// <summary>
        /// Sends a document through VServiceMethodSummary, a call that answers with a ticket
        /// instead of a result. True means a ticket was received and stored in
        /// TICKET_ID_RECEP_SUNAT; the outcome has to be fetched later with that ticket.
        /// </summary>
        public bool EnvioSunatt_Baja(FAC_CABECERA oCabecera, FAC_PARAMETROS oParametros, string pnombrearchivo)
        {
            string pRespuestaURLFaultCode = "", pRespuestaURLdescription = "", pRutaGuardarXMLRpta = "";
            bool pResult = false;

            string pRutaFirmado = oParametros.VRutaTemplateFirmado;
            string pServicioSunat = oParametros.VServiceWS;
            string pUsuario = oParametros.VUsernameWS;
            string pClave = oParametros.VPasswordWS;
            string methodSummary = oParametros.VServiceMethodSummary;
            // These locals shadow the class fields of the same names for the whole method.
            GARTALIO_DA.ClstblErrores_DA _erroresSunat = new GARTALIO_DA.ClstblErrores_DA();
            GARTALIO_DA.Cls_Servicio_Envio_DA _servicioDa = new GARTALIO_DA.Cls_Servicio_Envio_DA();
            Cls_GuardarXML_PDF _cpes = new Cls_GuardarXML_PDF();
            try
            {
                pResult = ComprimirArchivo(pRutaFirmado + pnombrearchivo + ".XML", pRutaFirmado + pnombrearchivo + ".ZIP");
                if (!pResult) throw new InvalidOperationException("Fallo en comprimir XML");
                String filetosend = Path.GetFileName(pRutaFirmado + pnombrearchivo + ".zip");
                Byte[] documento = File.ReadAllBytes(pRutaFirmado + pnombrearchivo + ".zip");

                string tipoMedioEnvioAEnviar = "";
                // As in EnvioSunatt, the last argument is true only when TXT_RESOLUCION is
                // "PRICO".
                Response respuesta = WsConex_Sunat.SendBillSUNAT(pServicioSunat, pUsuario, pClave, filetosend, documento, methodSummary, ref tipoMedioEnvioAEnviar, oCabecera.TXT_RESOLUCION == "PRICO");
                string ticket = respuesta.ticket;
                oCabecera.TICKET_ID_RECEP_SUNAT = ticket;
                // Both timestamps are set before the ticket is checked, so they change even when
                // the call fails. Formatting and re-parsing the time drops the fraction of a
                // second.
                oCabecera.FEC_ENV_RESUM = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                oCabecera.FEC_TCKT_SUNAT = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // A null or empty ticket is treated as a failed send, and the SOAP fault code and
                // string are used in its place.
                if (respuesta.ticket == "" || respuesta.ticket == null)
                {
                    pRespuestaURLFaultCode = respuesta.faultcode;
                    pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                    pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                    pRespuestaURLdescription = respuesta.faultstring;
                    oCabecera.DOC_TRIB_XML_RPTA = "<?xml version='1.0'?><response><error code='1'>" + pRespuestaURLFaultCode + "-" + pRespuestaURLdescription + "</error></response>";
                    oCabecera.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;

                    pResult = _cpes.GenerarRutaXML_Respuesta(oCabecera, pnombrearchivo + "-R", ref pRutaGuardarXMLRpta);
                    pResult = _cpes.GuardarXMLRespuesta(oCabecera, pRutaGuardarXMLRpta);

                    // Increments the attempt counter and then records the stripped fault code.
                    // Both calls are keyed by document type, client and NUM_CPE.
                    pResult = _servicioDa.ActualizarNum_IntentosBajaDA(oCabecera.COD_TIP_CPE, oCabecera.COD_CLIENTE_EMIS, oCabecera.NUM_CPE);
                    pResult = _erroresSunat.UpdateErrorSunatDA_Baja(oCabecera.COD_TIP_CPE, oCabecera.COD_CLIENTE_EMIS, pRespuestaURLFaultCode, oCabecera.NUM_CPE);
                    pResult = false;
                }
                else
                {
                    pResult = true;
                }
            }
            catch (Exception)
            {
                // Any exception is recorded as code "9999" for this document, and the method
                // returns false.
                string pRespuestaURLFaultCode1 = "9999";
                pResult = _erroresSunat.UpdateErrorSunatDA_Baja(oCabecera.COD_TIP_CPE, oCabecera.COD_CLIENTE_EMIS, pRespuestaURLFaultCode1, oCabecera.NUM_CPE);
                pResult = false;
            }
            return pResult;
        }
        #endregion
        #region enviarSunatResumenDiario
        /// <summary>
        /// Works like EnvioSunatt_Baja but dates the send with DateTime.Today, so the stored time
        /// is midnight. Errors are recorded against numCpeResumen through
        /// ActualizarCodigoErrorResumenDiario, and no attempt counter is touched.
        /// </summary>
        public bool EnviarSunatResumenDiario(ref FAC_CABECERA oCabecera, FAC_PARAMETROS oParametros, string pnombrearchivo, string numCpeResumen)
        {
            string pRespuestaURLFaultCode = "", pRespuestaURLdescription = "", pRutaGuardarXMLRpta = "";
            bool pResult = false;
            string pRutaFirmado = oParametros.VRutaTemplateFirmado;
            string pServicioSunat = oParametros.VServiceWS;
            string pUsuario = oParametros.VUsernameWS;
            string pClave = oParametros.VPasswordWS;
            string methodSummary = oParametros.VServiceMethodSummary;
            GARTALIO_DA.ClstblErrores_DA _erroresSunat = new GARTALIO_DA.ClstblErrores_DA();
            Cls_GuardarXML_PDF _cpes = new Cls_GuardarXML_PDF();
            try
            {
                pResult = ComprimirArchivo(pRutaFirmado + pnombrearchivo + ".XML", pRutaFirmado + pnombrearchivo + ".ZIP");
                if (!pResult) throw new InvalidOperationException("Fallo en comprimir XML");
                String filetosend = Path.GetFileName(pRutaFirmado + pnombrearchivo + ".zip");
                Byte[] documento = File.ReadAllBytes(pRutaFirmado + pnombrearchivo + ".zip");

                string tipoMedioEnvioAEnviar = "";
                Response respuesta = WsConex_Sunat.SendBillSUNAT(pServicioSunat, pUsuario, pClave, filetosend, documento, methodSummary, ref tipoMedioEnvioAEnviar, oCabecera.TXT_RESOLUCION == "PRICO");
                string ticket = respuesta.ticket;
                oCabecera.TICKET_ID_RECEP_SUNAT = ticket;
                oCabecera.FEC_ENV_RESUM = DateTime.Today;
                oCabecera.FEC_TCKT_SUNAT = DateTime.Today;
                if (respuesta.ticket == "" || respuesta.ticket == null)
                {
                    pRespuestaURLFaultCode = respuesta.faultcode;
                    pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                    pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                    pRespuestaURLdescription = respuesta.faultstring;
                    oCabecera.DOC_TRIB_XML_RPTA = "<?xml version='1.0'?><response><error code='1'>" + pRespuestaURLFaultCode + "-" + pRespuestaURLdescription + "</error></response>";
                    oCabecera.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;
                    pResult = _cpes.GenerarRutaXML_Respuesta(oCabecera, pnombrearchivo + "-R", ref pRutaGuardarXMLRpta);
                    pResult = _cpes.GuardarXMLRespuesta(oCabecera, pRutaGuardarXMLRpta);
                    // Writes the fault code against the summary identified by numCpeResumen rather
                    // than against the header's NUM_CPE.
                    pResult = _erroresSunat.ActualizarCodigoErrorResumenDiario(pRespuestaURLFaultCode, numCpeResumen);
                    pResult = false;
                }
                else
                {
                    pResult = true;
                }
            }
            catch (Exception ex)
            {
                // Logs both the full exception text and its message, then records "9999" against
                // the summary.
                ClsLog.Debug("1. Excepcion en la comunicacion con Sunat (Servicio de Resumen 2.1): " + ex.ToString());
                ClsLog.Debug("2. Excepcion en la comunicacion con Sunat (Servicio de Resumen 2.1): " + ex.Message);
                string pRespuestaURLFaultCode1 = "9999";
                _erroresSunat.ActualizarCodigoErrorResumenDiario(pRespuestaURLFaultCode1, numCpeResumen);
                pResult = false;
            }
            return pResult;
        }
        #endregion
        #region Resumen_Diario_2_1 : consultarTicketResumen
        /// <summary>
        /// Polls a daily-summary ticket and fetches its result archive. The result is kept on the
        /// header, saved to disk and returned through oCDR. True means the result was obtained and
        /// the response file was saved. Any earlier value of oCDR is discarded.
        /// </summary>
        public bool ConsultarTicketResumen(FAC_CABECERA oFacCab, FAC_PARAMETROS oParametros, ref FAC_CDR oCDR)
        {
            bool oResult = false;
            string pRespuestaURLFaultCode = string.Empty;
            string pRespuestaURLdescription = string.Empty;
            string pRutaGuardarXMLRpta = string.Empty;
            string pRTAZIP_CDR = string.Empty;
            //Parametros QAS
            string pRutaFirmadoQAS = oParametros.VRutaTemplateFirmado;
            string pServicioSunatQAS = oParametros.VServiceWS;
            string pUsuarioQAS = oParametros.VUsernameWS;
            string pClaveQAS = oParametros.VPasswordWS;
            oCDR = new FAC_CDR();
            //
            GARTALIO_DA.ClstblErrores_DA _RespuestaSunat = new GARTALIO_DA.ClstblErrores_DA();
            Cls_GuardarXML_PDF _cpes = new Cls_GuardarXML_PDF();
            // The response file name has the form
            // `<NUM_RUC_EMIS>-RC-<yyyyMMdd>-<TXT_CORRELATIVO_RESUMEN>-R`, with the date taken from
            // FEC_EMIS. This line runs before the try block, so an unparsable FEC_EMIS throws to
            // the caller.
            string pNombreArchivo = oFacCab.NUM_RUC_EMIS + "-" + "RC" + "-" + Convert.ToDateTime(oFacCab.FEC_EMIS).ToString("yyyy-MM-dd").Replace("-","")
                + "-" + oFacCab.TXT_CORRELATIVO_RESUMEN + "-R";
            try
            {
                ResponseStatus oStatus = new ResponseStatus();
                // Fills oStatus by ref with the ticket status. The bool is overwritten by the next
                // call, so the flow is driven by ObtenerCDRSUNAT's result and by the fields of
                // oStatus.
                oResult = WsConex_Sunat.ObtenerEstadoWsSUNAT(pServicioSunatQAS, pUsuarioQAS, pClaveQAS, oFacCab.TICKET_ID_RECEP_SUNAT, ref oStatus);
                ClsLog.Debug("respuesta obtenerestadowssunat " + oResult + " la orespuesta del estado es "+ oStatus.faultcode + " - " + oStatus.statusCode + " - " + oStatus.faultcode);
                // Receives the same name without the "-R" suffix. pRTAZIP_CDR comes back by ref
                // with the path of the downloaded zip, which is deleted at the end.
                oResult = WsConex_Sunat.ObtenerCDRSUNAT(ref oFacCab, oStatus, pRutaFirmadoQAS, 
                    oFacCab.NUM_RUC_EMIS + "-RC-" + Convert.ToDateTime(oFacCab.FEC_EMIS).ToString("yyyy-MM-dd").Replace("-", "")
                + "-" + oFacCab.TXT_CORRELATIVO_RESUMEN, ref pRTAZIP_CDR, ref oCDR);
                ClsLog.Debug("obtenercdrsunat resultado " + oResult + " cdr " + oCDR.ResponseCode);
                if (oResult)//la descripcion es aceptadocorrectamente
                {
                    // On success the method's return value becomes GuardarXMLRespuesta's result,
                    // so a failed file write returns false even though the result was obtained.
                    oFacCab.DOC_TRIB_XML_RPTA = oCDR.XMLCDR;
                    oResult = _cpes.GenerarRutaXML_Respuesta(oFacCab, pNombreArchivo, ref pRutaGuardarXMLRpta);
                    oResult = _cpes.GuardarXMLRespuesta(oFacCab, pRutaGuardarXMLRpta);
                }
                else
                {
                    // A faultcode means a SOAP fault. Otherwise the status code, the description
                    // and the status XML returned for the ticket are used.
                    if (oStatus.faultcode != null)
                    {
                        pRespuestaURLFaultCode = oStatus.faultcode;
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                        pRespuestaURLdescription = oStatus.faultstring;
                        oFacCab.DOC_TRIB_XML_RPTA = "<?xml version='1.0'?>" +
                            "<response><error code='1'>" + pRespuestaURLFaultCode + "-" + pRespuestaURLdescription + "</error></response>";
                        oFacCab.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;
                        ClsLog.Debug($" error code y descripcion {oFacCab.DOC_TRIB_XML_RPTA}");
                    }
                    else
                    {
                        pRespuestaURLFaultCode = oStatus.statusCode;
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                        pRespuestaURLdescription = oStatus.description;
                        oFacCab.DOC_TRIB_XML_RPTA = oStatus.xml;
                        oFacCab.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;
                        ClsLog.Debug($"estado code {pRespuestaURLFaultCode}");
                    }
                    oResult = _cpes.GenerarRutaXML_Respuesta(oFacCab, pNombreArchivo, ref pRutaGuardarXMLRpta);
                    //GUARDA XML - NO acepta CORRECTAMENTE
                    oResult = _cpes.GuardarXMLRespuesta(oFacCab, pRutaGuardarXMLRpta);

                    //Actualiza Tabla con: Numero de Intentos, tipo de Error Sunat, etc.
                    oResult = _RespuestaSunat.UpdateErrorSunatDA_Resumen(oFacCab.COD_TIP_CPE, oFacCab.COD_CLIENTE_EMIS,
                        pRespuestaURLFaultCode, oFacCab.NUM_CPE);
                    // Forces false after the file write and the error update, whatever those
                    // returned.
                    oResult = false;
                }

                //elimina archivos
                BorrarArchivo(pRTAZIP_CDR);
                // The delete calls tolerate missing files, so this cleanup runs whether or not
                // either zip was created.
                BorrarArchivo(pRutaFirmadoQAS + "R-" + oFacCab.NUM_RUC_EMIS + "-RC-" + Convert.ToDateTime(oFacCab.FEC_EMIS).ToString("yyyy-MM-dd").Replace("-", "") + "-" + oFacCab.TXT_CORRELATIVO_RESUMEN + ".zip");
            }
            catch
            {
                //Actualiza Tabla con: Numero de Intentos, tipo de Error Sunat, etc.
                _RespuestaSunat.UpdateErrorSunatDA_Resumen(oFacCab.COD_TIP_CPE, oFacCab.COD_CLIENTE_EMIS,
                    pRespuestaURLFaultCode, oFacCab.NUM_CPE);
                // The catch records whatever code was captured before the exception. That is an
                // empty string if the failure happened before a fault or status was read.
                BorrarArchivo(pRTAZIP_CDR);
                BorrarArchivo(pRutaFirmadoQAS + "R-" + oFacCab.NUM_RUC_EMIS + "-RC-" + Convert.ToDateTime(oFacCab.FEC_EMIS).ToString("yyyy-MM-dd").Replace("-", "") + "-" + oFacCab.TXT_CORRELATIVO_RESUMEN + ".zip");
                oResult = false;
            }
            return oResult;
        }
        #endregion

        /// <summary>
        /// Polls a cancellation ticket for the batch header oFac_Cabecera. If the result is not
        /// obtained, it checks each document in oCabeceraList one by one through Cls_Consultas_Api,
        /// and documents whose estadoCp equals "2" are marked as annulled. It returns true only
        /// when the batch result was fetched and saved.
        /// </summary>
        public bool ConsultarTicketComunicacion_Baja_Automatico(ref FAC_CABECERA oFac_Cabecera, ref List<FAC_CABECERA> oCabeceraList, ref FAC_PARAMETROS oParametros, ref FAC_CDR oCDR)
        {
            var result = false;
            string pRespuestaURLFaultCode = "";
            string pRespuestaURLdescription = "";
            string pRutaGuardarXMLRpta = "";
            string pRutaFirmado = oParametros.VRutaTemplateFirmado;
            string pServicioSunat = oParametros.VServiceWS;
            string pUsuario = oParametros.VUsernameWS;
            string pClave = oParametros.VPasswordWS;

            string pNombreZip = string.Empty;
            GARTALIO_DA.ClstblErrores_DA _erroresSunat = new GARTALIO_DA.ClstblErrores_DA();
            Cls_GuardarXML_PDF _cpes = new Cls_GuardarXML_PDF();
            try
            {
                ResponseStatus oStatus = new ResponseStatus();
                result = WsConex_Sunat.ObtenerEstadoWsSUNAT(pServicioSunat, pUsuario, pClave, oFac_Cabecera.TICKET_ID_RECEP_SUNAT, ref oStatus);
                oCDR = new FAC_CDR();
                // The archive name is `<NUM_RUC_EMIS>-RA-<yyyyMMdd>-<TXT_CORRELATIVO_BAJA>`, with
                // the date from FEC_GENER_BAJA. pNombreZip comes back with the zip path used in
                // the cleanup.
                result = WsConex_Sunat.ObtenerCDRSUNAT_Baja(ref oFac_Cabecera, oStatus, pRutaFirmado, oFac_Cabecera.NUM_RUC_EMIS + "-" + "RA" + "-" + Convert.ToDateTime(oFac_Cabecera.FEC_GENER_BAJA).ToString("yyyy-MM-dd").Replace("-", "")
                    + "-" + oFac_Cabecera.TXT_CORRELATIVO_BAJA, ref pNombreZip, ref oCDR);
                if (result)
                {
                    // The response file is named `<NUM_RUC_EMIS>-<TXT_COD_COM_BAJA>-R`, which
                    // differs from the name used for the ticket lookup.
                    result = _cpes.GenerarRutaXML_Respuesta(oFac_Cabecera, oFac_Cabecera.NUM_RUC_EMIS + "-" + oFac_Cabecera.TXT_COD_COM_BAJA + "-R",
                        ref pRutaGuardarXMLRpta);
                    result = _cpes.GuardarXMLRespuesta(oFac_Cabecera, pRutaGuardarXMLRpta);
                }
                else
                {
                    // Uses the same fault-or-status selection as in ConsultarTicketResumen.
                    if (oStatus.faultcode != null)
                    {
                        pRespuestaURLFaultCode = oStatus.faultcode;
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                        pRespuestaURLdescription = oStatus.faultstring;
                        oFac_Cabecera.DOC_TRIB_XML_RPTA = "<?xml version='1.0'?>" + "<response><error code='1'>" + pRespuestaURLFaultCode + "-" + pRespuestaURLdescription + "</error></response>";
                        oFac_Cabecera.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;
                    }
                    else
                    {
                        pRespuestaURLFaultCode = oStatus.statusCode;
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Client.", "");
                        pRespuestaURLFaultCode = pRespuestaURLFaultCode.Replace("soap-env:Server.", "");
                        pRespuestaURLdescription = oStatus.description;
                        oFac_Cabecera.DOC_TRIB_XML_RPTA = oStatus.xml;
                        oFac_Cabecera.COD_RPTA_ENV_SUNAT = pRespuestaURLFaultCode;

                    }
                    result = _cpes.GenerarRutaXML_Respuesta(oFac_Cabecera, oFac_Cabecera.NUM_RUC_EMIS + "-" + oFac_Cabecera.TXT_COD_COM_BAJA + "-R", ref pRutaGuardarXMLRpta);
                    result = _cpes.GuardarXMLRespuesta(oFac_Cabecera, pRutaGuardarXMLRpta);

                    //cuando falla la baja se consulta el estado de cada comprobante
                    for (var i = 0; i < oCabeceraList.Count; i++)
                    {
                        // Each document has its own try block, so a lookup that fails or finds no
                        // row skips only that document and the loop continues.
                        try
                        {
                            #region BOLETA CONSULTAS
                            var CPE_CABECERA_DA = new GARTALIO_DA.ClsCpe_Cabecera_DA();
                            string cpeid = String.Empty;
                            // cpeid is filled by ref and later identifies the document to annul.
                            // Rows[0] throws when no row matches, which ends this iteration.
                            var numero_boletas_dt = CPE_CABECERA_DA.consultaNumcpesBoletasDAIntegracion(ref cpeid,
                                oCabeceraList[i].COD_TIP_CPE, oCabeceraList[i].TXT_SERIE, oCabeceraList[i].TXT_CORRELATIVO,
                                oCabeceraList[i].COD_CLIENTE_EMIS);

                            // The request uses the stored values: FEC_EMIS formatted as dd/MM/yyyy
                            // with the invariant culture, and MNT_TOT as a decimal.
                            var request = new DocumentoInterface()
                            {
                                numRuc = numero_boletas_dt.Rows[0]["NUM_RUC_EMIS"].ToString(),
                                codComp = numero_boletas_dt.Rows[0]["COD_TIP_CPE"].ToString(),
                                numeroSerie = numero_boletas_dt.Rows[0]["TXT_SERIE"].ToString(),
                                numero = numero_boletas_dt.Rows[0]["TXT_CORRELATIVO"].ToString(),
                                fechaEmision = Convert.ToDateTime(numero_boletas_dt.Rows[0]["FEC_EMIS"]).ToString("dd/MM/yyyy",CultureInfo.InvariantCulture),
                                monto = Convert.ToDecimal(numero_boletas_dt.Rows[0]["MNT_TOT"])
                            };

                            var respuesta_interface = Cls_Consultas_Api.ObtenerEstadoComprobante(request);
                            if (!respuesta_interface.success)
                            {
                                ClsLog.Debug("Ocurrio un problema al consulta Integrada " + respuesta_interface.message);
                            }
                            else
                            {
                                if (respuesta_interface.data == null)
                                {
                                    ClsLog.Debug("error sunat");
                                }
                                else
                                {
                                    if (respuesta_interface.data.estadoCp == "2")
                                    {
                                        // Only a successful annulment registers the result. That
                                        // record is written against the batch header's NUM_CPE,
                                        // with today's date in both date fields and "0" as the
                                        // code.
                                        var anula = CPE_CABECERA_DA.ActualizarBolNotasToAnulacion(cpeid);

                                        if (anula)
                                            CPE_CABECERA_DA.UpdateDataSunatRegistroBaja(oFac_Cabecera.NUM_CPE,
                                                DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"), "0");
                                    }
                                }

                            }
                            #endregion

                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Returns false even when some documents were annulled in the loop above.
                    result = false;
                }
                //elimina archivos
                BorrarArchivo(pNombreZip);
                BorrarArchivo(pRutaFirmado + "R-" + oFac_Cabecera.NUM_RUC_EMIS + "-" + oFac_Cabecera.TXT_COD_COM_BAJA + ".zip");
            }
            catch (Exception ex)
            {
                // On any exception every listed document is recorded with code "9990". Each uses
                // its own type and NUM_CPE but the batch header's COD_CLIENTE_EMIS.
                string pRespuestaURLFaultCode1 = "9990";
                for (var i = 0; i < oCabeceraList.Count; i++)
                {
                    result = _erroresSunat.UpdateErrorSunatDA_Baja(oCabeceraList[i].COD_TIP_CPE, oFac_Cabecera.COD_CLIENTE_EMIS,
                        pRespuestaURLFaultCode1, oCabeceraList[i].NUM_CPE);
                }
                //elimina archivos
                BorrarArchivo(pNombreZip);
                BorrarArchivo(pRutaFirmado + "R-" + oFac_Cabecera.NUM_RUC_EMIS + "-" + oFac_Cabecera.TXT_COD_COM_BAJA + ".zip");
                ex.ToString();
                result = false;
            }
            return result;
        }

        #region envio_ret
        /// <summary>
        /// Sends a document of the RET kind to WsUrlServiceBillRet1 with the method named in
        /// VServiceMe, passing the whole header to SendBill_RET_SUNAT. Exceptions are swallowed and
        /// give false.
        /// </summary>
        public bool EnvioSunat_RET(ref FAC_CABECERA_RET_BE oCabeceraRET, ref FAC_PARAMETROS oParametros, string pnombrearchivo, string pnumcpe)
        {
            bool result = false;
            string codigo_error = "", descrip_error = "", xmlRpta = "", tipoMedioEnvioAEnviar = "", rutaGuardarXMLRta = "";

            string sRutaFirmadoRET = oParametros.VRutaTemplateFirmado;
            string servicioSunatRET = oParametros.WsUrlServiceBillRet1;
            string usuarioRET = oParametros.VUsernameWS;
            string claveRET = oParametros.VPasswordWS;
            string MetodoWebServiceRET = oParametros.VServiceMe;
            GARTALIO_DA.ClstblErrores_DA _erroresSunat_RET = new GARTALIO_DA.ClstblErrores_DA();
            // _eq supplies the command text and _ecm executes it. They are used only for the
            // attempt counter on the fault path.
            GARTALIO_DA.ClsQuerys _eq = new GARTALIO_DA.ClsQuerys();
            GARTALIO_DA.ClsConexionMysql _ecm = new GARTALIO_DA.ClsConexionMysql();
           

            try
            {
                result = ComprimirArchivo(sRutaFirmadoRET + pnombrearchivo + ".XML", sRutaFirmadoRET + pnombrearchivo + ".ZIP");
                if (!result) throw new InvalidOperationException("Fallo en comprimir XML");
                String filetosend = Path.GetFileName(sRutaFirmadoRET + pnombrearchivo + ".zip");
                Byte[] documento = File.ReadAllBytes(sRutaFirmadoRET + pnombrearchivo + ".zip");


                ClsLog.Debug("Inicio Llamada Web Service Sunat :" + oCabeceraRET.TXT_SERIE + "-" + oCabeceraRET.TXT_CORRELATIVO +
                    "-" + oCabeceraRET.COD_CLIENTE_EMIS + "- " + oCabeceraRET.NOM_RZN_SOC_EMIS);
                Response respuesta = WsConex_Sunat.SendBill_RET_SUNAT(servicioSunatRET, usuarioRET, claveRET, filetosend,
                    documento, MetodoWebServiceRET, ref tipoMedioEnvioAEnviar, oCabeceraRET);
                ClsLog.Debug("Fin Llamada Web Service Sunat :" + oCabeceraRET.TXT_SERIE + "-" + oCabeceraRET.TXT_CORRELATIVO +
                    "-" + oCabeceraRET.COD_CLIENTE_EMIS + "- " + oCabeceraRET.NOM_RZN_SOC_EMIS);


                // Fills xmlRpta, codigo_error and descrip_error by ref. On acceptance the code is
                // written with UpdateErrorSunatRETDA even when it is "0".
                if (WsConex_Sunat.ResponseBillService_RETSUNAT(respuesta, sRutaFirmadoRET,
                    oCabeceraRET.NOMBRE_ARCHIVO, ref xmlRpta, ref codigo_error, ref descrip_error))
                {
                    oCabeceraRET.DOC_TRIB_XML_RPTA_RET = xmlRpta;
                    result = _erroresSunat_RET.UpdateErrorSunatRETDA(codigo_error, oCabeceraRET.NUM_CPE);
                    result = true;
                    ClsLog.Debug("Si hubo respuesta");
                    ClsLog.Debug("Respuesta :" + oCabeceraRET.TXT_SERIE + "-" + oCabeceraRET.TXT_CORRELATIVO + 
                        "-" + oCabeceraRET.COD_CLIENTE_EMIS + "- " + oCabeceraRET.NOM_RZN_SOC_EMIS);

                    ClsLog.Debug("Fin");
                }
                else
                {
                    if (xmlRpta.Equals(""))
                    {
                        // The code and description here come from ResponseBillService_RETSUNAT,
                        // not from the SOAP fault fields as in the other send methods.
                        oCabeceraRET.DOC_TRIB_XML_RPTA_RET = "<?xml version='1.0'?><response><error code='1'>" + codigo_error + "-" + descrip_error + "</error></response>";

                        oCabeceraRET.COD_RPTA_ENV_SUNAT_RET = codigo_error;
                        result = _erroresSunat_RET.UpdateErrorSunatRETDA(codigo_error, oCabeceraRET.NUM_CPE);
                        result = false;

                        ClsLog.Debug("No hubo respuesta");
                        ClsLog.Debug("Respuesa :" + oCabeceraRET.TXT_SERIE + "-" + oCabeceraRET.TXT_CORRELATIVO + 
                            "-" + oCabeceraRET.COD_CLIENTE_EMIS + "- " + oCabeceraRET.NOM_RZN_SOC_EMIS);
                        ClsLog.Debug("Fin");


                        // On this path the method's return value ends as true only when
                        // EjecutaComando returns 1 for the attempt-counter update, so it does not
                        // report whether the send itself succeeded.
                        if (_ecm.EjecutaComando(_eq.Actualizar_Numero_intentosRET(pnumcpe, oCabeceraRET.COD_CLIENTE_EMIS)) == 1)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }


                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        } 
        #endregion

        #region comprimirDescomprimirArchivos
        /// <summary>
        /// Returns true when the file was deleted or did not exist, which includes a null or empty
        /// path because File.Exists returns false for those. Returns false only when Delete throws.
        /// </summary>
        public bool BorrarArchivo(string sArchivo)
        {
            bool vResult = false;
            try
            {
                if (File.Exists(sArchivo))
                {
                    File.Delete(sArchivo);
                }
                vResult = true;
            }
            catch (Exception)
            {
                vResult = false;
            }
            return vResult;
        }
        /// <summary>
        /// Zips one file into filenameZip and returns false on any exception, for example a missing
        /// source file.
        /// </summary>
        public bool ComprimirArchivo(string filename, string filenameZip)
        {
            bool vResult = false;
            try
            {
                // Any existing archive is removed first so that Save writes a new zip holding only
                // this file.
                if (File.Exists(filenameZip))
                {
                    File.Delete(filenameZip);
                }
                using (var zip = new ZipFile())
                {
                    // The empty directory argument puts the file at the root of the archive, with
                    // no folder path.
                    zip.AddFile(filename, "");
                    zip.Save(filenameZip);
                }
                vResult = true;
            }
            catch (Exception)
            {
                vResult = false;
            }
            return vResult;
        }

        /// <summary>
        /// Writes content to a zip in baseDirectory, extracts the first entry ending in ".xml"
        /// (ignoring case) and returns that entry's text. Both temporary files are deleted
        /// afterwards. Any failure returns null, including an archive with no .xml entry, where
        /// zipEntry is null and the next access throws.
        /// </summary>
        public string DescromprimirYLeerArchivo(string baseDirectory, string fileZip, byte[] content)
        {
            string pRutaXMLUnzip = null;
            string contenido = null;
            var filePathInput = Path.Combine(baseDirectory, fileZip);
            try
            {
                File.WriteAllBytes(filePathInput, content);



                using (ZipFile zip = ZipFile.Read(filePathInput))
                {
                    var entries = zip.Entries.Where((ZipEntry f) => f.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    var zipEntry = entries.FirstOrDefault();
                    // Normalises the target folder to a full path with exactly one trailing
                    // separator. A null or empty baseDirectory means the current directory.
                    var rutaBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // The entry name is resolved against the folder before extraction. For
                    // example, a folder resolving to ".../out/" and an entry "../a.xml" resolve to
                    // ".../a.xml", which does not start with ".../out/", so the method throws and
                    // writes nothing.
                    var rutaDestino = Path.GetFullPath(Path.Combine(rutaBase, zipEntry.FileName));
                    if (!rutaDestino.StartsWith(rutaBase, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Entrada de ZIP fuera de la carpeta de destino");
                    zipEntry.Extract(baseDirectory);
                    pRutaXMLUnzip = Path.Combine(baseDirectory, zipEntry.FileName);
                }
                // The text is read after the using block has closed the archive. Both files are
                // then deleted.
                contenido = File.ReadAllText(pRutaXMLUnzip);

                BorrarArchivo(filePathInput);
                BorrarArchivo(pRutaXMLUnzip);

            }
            catch (Exception)
            {
                // pRutaXMLUnzip may still be null here. BorrarArchivo then returns without
                // deleting anything.
                BorrarArchivo(filePathInput);
                BorrarArchivo(pRutaXMLUnzip);
            }
            return contenido;
        }



        #endregion

        #region parámetros
        /// <summary>
        /// Class-level log4net logger. In this class only EnvioSunatt's catch uses it; the other
        /// methods log through ClsLog.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
