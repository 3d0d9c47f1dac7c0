/*
 * Turns sales documents, dispatch guides, voided-document notices, daily boleta summaries and
 * retention documents into XML. Each document goes to a temporary folder, is signed, saved, and
 * depending on its type sent to SUNAT, with the reply stored on its record. Every path runs the
 * same chain: a template engine (ClsVelocyty) fills the content, CrearXML parses and writes it,
 * FimaDigitalv2 rewrites the content by ref into its signed form, and the signed text goes onto
 * the header before the PDF and save steps. A false step result is raised as
 * InvalidOperationException and caught at the end of the same method, which deletes the working
 * files and returns false. The files are named folder plus document name plus extension. Boletas,
 * and notes that reference them, may be left for a daily summary instead of being sent, depending
 * on a homologation flag and a configured day limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GARTALIO_BE;
using GARTALIO_DA;
using ZENDAREL;
using System.Configuration;
using System.Diagnostics;

namespace ZENDAREL
{
    /// <summary>
    /// The class keeps no per-document state in its own fields. Each call holds its paths, names
    /// and XML text in locals, so one instance can process documents one after another.
    /// </summary>
    public class ClsGeneracionXML
    {
        /// <summary>
        /// Logger for the comprobante path. The dispatch guide, voided, summary and retention paths
        /// write through ClsLog instead.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ClsGeneracionXML));

        /// <summary>
        /// These five services are created once in the constructor and used only by GeneracionXml
        /// and Envio_Actualizacion_GeneracionXML. The other paths build fresh instances of the same
        /// service types on each call.
        /// </summary>
        private ClsFirmaDigitalv2 _servicioFirmaDigital;
        private Cls_CrearPdf _servicioPdf;
        private Cls_GuardarXML_PDF _servicioArchivos;
        private ClsEnvioSunat _servicioSunat;
        private ClsUtil_Class _utilitario;

        public ClsGeneracionXML()
        {
            _servicioFirmaDigital = new ClsFirmaDigitalv2();
            _servicioPdf = new Cls_CrearPdf();
            _servicioArchivos = new Cls_GuardarXML_PDF();
            _servicioSunat = new ClsEnvioSunat();
            _utilitario = new ClsUtil_Class();
        }


        #region COMPROBANTE




        /// <summary>
        /// Runs the whole chain for one comprobante and returns true only when every step,
        /// including the send and record update, finished without an exception.
        /// oCabecera.NOMBRE_ARCHIVO names every file along the way, and oParametros supplies the
        /// temporary and signed folders. Turning each false result into an exception lets one catch
        /// handle logging and cleanup for all steps.
        /// </summary>
        public bool GeneracionXml(FAC_CABECERA oCabecera, ICollection<FAC_DET_CABECERA> oDetCabecera, ICollection<FAC_CREDITO_CUOTA> oCreditoCuota,
                                                ICollection<FAC_ANTICIPO> anticipos,
                                                FAC_PARAMETROS oParametros)
        {
            bool blOk = false;
            string rutadestino = String.Empty;
            string nombrearchivo = String.Empty;
            string sContenidoXml = String.Empty;

            // One stopwatch is reused for every step. It is started and stopped around a single
            // call and reset after the log line, so each logged time covers just that step.
            Stopwatch watch = new Stopwatch();

            try
            {
                _log.Debug("Inicio, generacion del contenido del XMl"); 

                watch.Start();
                // sContenidoXml is filled here by ref and later replaced by its signed form, so
                // the same variable carries the text through every step.
                blOk = GenerarContenidoXml(oCabecera, oDetCabecera, oCreditoCuota, anticipos, oParametros, ref sContenidoXml);
                watch.Stop();
                

                _log.DebugFormat("Fin, generacion del contenido del XMl, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();

                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al generar contenido xml");
                }

                _log.Debug("Inicio, creacion de XMl en la carpeta temporal");

                watch.Start();
                // The path is the temporary folder, then the file name, then ".XML". For example,
                // folder "C:\tmp\" and name "A-01-F001-7" give "C:\tmp\A-01-F001-7.XML". The
                // cleanup deletes this same path with a lowercase extension.
                blOk = CrearXML(sContenidoXml, string.Format("{0}{1}.XML", oParametros.VRutaTemporal, oCabecera.NOMBRE_ARCHIVO));
                watch.Stop();

                _log.DebugFormat("Fin, creacion de XMl en la carpeta temporal, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();

                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al crear xml");
                }

                _log.Debug("Inicio, firma del archivo XML");

                watch.Start();
                // The signing step gets the parameters and the file name, and hands back the
                // signed XML through the ref argument, replacing the unsigned text. Cleanup later
                // looks for the signed .xml and .zip under VRutaTemplateFirmado.
                blOk = _servicioFirmaDigital.FimaDigitalv2(oParametros, oCabecera.NOMBRE_ARCHIVO, ref sContenidoXml);
                watch.Stop();

                _log.DebugFormat("Fin, firma del archivo XML, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();

                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al firmar xml");
                }

                // The signed text is put on the header before the PDF and disk steps, which both
                // receive the header.
                oCabecera.DOC_TRIB_XML_ENVIO = sContenidoXml;


                _log.Debug("Inicio, generacion de archivo PDF");
                watch.Start();
                
                // The explicit cast needs the credit instalments to be a List at run time. Any
                // other ICollection throws InvalidCastException here, which the catch handles like
                // any failed step. The header is passed by ref, so the later steps use whatever
                // header object this call leaves behind.
                blOk = _servicioPdf.CreartPdf_BL(ref oCabecera, oDetCabecera, (List<FAC_CREDITO_CUOTA>)oCreditoCuota, oParametros, false);
                watch.Stop();
                _log.DebugFormat("Fin, generacion de archivo PDF, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();
                if (!blOk) {  throw new InvalidOperationException("Fallo al Crear Pdf");  }
                

                _log.Debug("Inicio, guardar xml/pdf en disco");
                // The result of building the path is overwritten by the save on the next line, so
                // only the save result reaches the log. Without a path the save fails too, and a
                // failed save stops the run before the document is sent.
                blOk = _servicioArchivos.GenerarRutaXMLEnvio_PDF(oCabecera, oCabecera.NOMBRE_ARCHIVO, ref rutadestino, ref nombrearchivo);
                blOk = _servicioArchivos.GuardarXMLEnvio_PDF(oCabecera, rutadestino, nombrearchivo);
                _log.DebugFormat("Fin, guardar xml/pdf en disco, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al guardar xml/pdf");
                }

                // This call either sends the document or leaves it for a summary, then updates its
                // record. It signals failure only by throwing, so a failure there also ends in the
                // catch below, which deletes the working files.
                Envio_Actualizacion_GeneracionXML(oCabecera, oParametros);

            }
            catch (Exception ex)
            {
                // Stops the timing left running when the exception came in the middle of a step.
                if (watch.IsRunning)
                {
                    watch.Reset();
                }

                _log.Error(ex); 


                // Cleanup uses the same names the steps used. Deleting a file that was never
                // created succeeds quietly, because BorrarArchivo treats a missing file as done.
                BorrarArchivosTemporales(oParametros.VRutaTemporal, oCabecera.NOMBRE_ARCHIVO, oParametros.VRutaTemplateFirmado, oCabecera.TXT_SERIE);
                blOk = false;
            }
            return blOk;
        }


        /// <summary>
        /// COD_TIP_CPE decides what happens after the files are saved: "01" is always sent; "03",
        /// and notes referencing "03", follow the homologation flag; notes referencing "01" are
        /// sent; any other type throws. When no exception occurs, the method deletes the working
        /// files itself before returning.
        /// </summary>
        public void Envio_Actualizacion_GeneracionXML(FAC_CABECERA oCabecera, FAC_PARAMETROS oParametros)
        {
            string Dias_declaracion_boleta = "";
            bool blOk = false;
            Dias_declaracion_boleta = ConfigurationManager.AppSettings["maximodiasdeclaracionboleta"];

            var watch = new Stopwatch();
            

            if (oCabecera.COD_TIP_CPE == "01")
            {


                _log.Debug("Inicio, envio a sunat");

                watch.Start();
                // The send result is only logged. Whether the run goes on is decided by the record
                // update that follows.
                blOk = _servicioSunat.EnvioSunatt(ref oCabecera, ref oParametros, oCabecera.NOMBRE_ARCHIVO);
                watch.Stop();

                _log.DebugFormat("Fin, envio a sunat, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();


                _log.Debug("Inicio, actualizacion de registro con respuesta sunat");

                watch.Start();
                blOk = _utilitario.UpdateCabeceraRptaSunat_BL(ref oCabecera);
                watch.Stop();

                _log.DebugFormat("Fin, actualizacion de registro con respuesta sunat, tiempo transcurrido: {0}, resultado: {1}", watch.Elapsed, blOk);
                watch.Reset();


                // Only the header update's result is checked here, so a send that returned false
                // still counts as success if the update succeeds.
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                }
            }
            else
            {
                if (oCabecera.COD_TIP_CPE == "03")
                {
                    _log.Debug("Inicio, envio sunat para boletas con flag de homologacion => " + oParametros.VFlagHomologacion);

                    // With flag "0" nothing is sent from here; the boleta's header is only updated
                    // through UpdateCabeceraBol_ND_NC_BL.
                    if (oParametros.VFlagHomologacion.Equals("0"))
                    {
                        _log.Debug("Inicio, envio sunat para boletas - con flagHomologacion en 0");

                        blOk = _utilitario.UpdateCabeceraBol_ND_NC_BL(ref oCabecera);
                        if (!blOk)
                        {
                            throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                        }
                    }
                    else if (oParametros.VFlagHomologacion.Equals("1"))
                    {
                        // The allowed date is now minus the configured days. Both dates go through
                        // ToShortDateString and back, which drops the time of day so whole days
                        // are compared. With 5 days configured, a boleta issued 5 days ago at any
                        // hour is still sent directly; one issued 6 days ago goes to the summary
                        // branch.
                        DateTime fecha_actual = DateTime.Now;
                        DateTime fecha_permitida = fecha_actual.AddDays(-Convert.ToDouble(Dias_declaracion_boleta));
                        string FEC_PERMITIDA = fecha_permitida.ToShortDateString();
                        string FEC_EMIS = Convert.ToDateTime(oCabecera.FEC_EMIS).ToShortDateString();
                        if (Convert.ToDateTime(FEC_PERMITIDA) <= Convert.ToDateTime(FEC_EMIS))
                        {
                            _log.Debug("Inicio, esta en un rango de 5 dias para la declaracion a Sunat...");

                            blOk = _servicioSunat.EnvioSunatt(ref oCabecera, ref oParametros, oCabecera.NOMBRE_ARCHIVO);

                            // A failed response or flag update stops the run as for the other
                            // types; GeneracionXml's catch then deletes the temp files.
                            try
                            {
                                blOk = _utilitario.UpdateCabeceraRptaSunat_BL(ref oCabecera);
                                // The flag call is on the left of &&, so it always runs. blOk then
                                // ends false if either the flag update or the header update
                                // failed.
                                blOk = _utilitario.ActualizarFlagBoletasConResumen_BL(oCabecera.NUM_CPE, "1") && blOk;
                            }
                            catch (Exception)
                            {
                            }
                            if (!blOk)
                            {
                                throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                            }
                        }
                        else
                        {
                            // Out-of-range boletas are not sent. Their document status is changed
                            // so a daily summary can pick them up, and their summary flag is set
                            // to "0".
                            blOk = _utilitario.CambioEstadoParaEnviarResumenes(oCabecera.COD_CLIENTE_EMIS, oCabecera.NUM_CPE);
                            if (!blOk)
                            {
                                throw new InvalidOperationException("Fallo en Actualizar el codigo de estado documento a 05");
                            }
                            // The flag update's result is not checked on this branch.
                            _utilitario.ActualizarFlagBoletasConResumen_BL(oCabecera.NUM_CPE, "0");
                        }
                    }
                    else
                    {
                        // Reached when the flag is neither "0" nor "1". Only a log line is
                        // written, and the method still falls through to the cleanup and returns
                        // normally.
                        ClsLog.Debug("No existe en el app.config el parametro - maximodiasdeclaracionboleta");
                    }
                }
                else if (oCabecera.COD_TIP_CPE == "07" && oCabecera.COD_CPE_REF == "01" || oCabecera.COD_TIP_CPE == "08" && oCabecera.COD_CPE_REF == "01")
                {
                    // As for type "01", the send result is overwritten at once, and only the
                    // header update decides whether the run stops.
                    blOk = _servicioSunat.EnvioSunatt(ref oCabecera, ref oParametros, oCabecera.NOMBRE_ARCHIVO);
                    blOk = _utilitario.UpdateCabeceraRptaSunat_BL(ref oCabecera);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                    }
                }
                else if (oCabecera.COD_TIP_CPE == "07" && oCabecera.COD_CPE_REF == "03" || oCabecera.COD_TIP_CPE == "08" && oCabecera.COD_CPE_REF == "03")
                {
                    // Notes on a boleta follow the same flag and day-window rules as boletas. If
                    // the flag is neither value, this branch does nothing at all, not even write a
                    // log line.
                    if (oParametros.VFlagHomologacion.Equals("0"))
                    {
                        blOk = _utilitario.UpdateCabeceraBol_ND_NC_BL(ref oCabecera);
                        if (!blOk)
                        {
                            throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                        }
                    }
                    else if (oParametros.VFlagHomologacion.Equals("1"))
                    {
                        // Same day window as the boleta branch, recomputed from the same
                        // configured value.
                        DateTime fecha_actual = DateTime.Now;
                        DateTime fecha_permitida = fecha_actual.AddDays(-Convert.ToDouble(Dias_declaracion_boleta));
                        string FEC_PERMITIDA = fecha_permitida.ToShortDateString();
                        string FEC_EMIS = Convert.ToDateTime(oCabecera.FEC_EMIS).ToShortDateString();
                        if (Convert.ToDateTime(FEC_PERMITIDA) <= Convert.ToDateTime(FEC_EMIS))
                        {
                            blOk = _servicioSunat.EnvioSunatt(ref oCabecera, ref oParametros, oCabecera.NOMBRE_ARCHIVO);
                            try
                            {
                                blOk = _utilitario.UpdateCabeceraRptaSunat_BL(ref oCabecera);
                                blOk = _utilitario.ActualizarFlagBoletasConResumen_BL(oCabecera.NUM_CPE, "1") && blOk;
                            }
                            catch (Exception)
                            {
                            }
                            if (!blOk)
                            {
                                throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                            }
                        }
                        else
                        {
                            // Unlike the boleta branch, the out-of-range path for notes only
                            // changes the status and does not touch the summary flag.
                            blOk = _utilitario.CambioEstadoParaEnviarResumenes(oCabecera.COD_CLIENTE_EMIS, oCabecera.NUM_CPE);
                            if (!blOk)
                            {
                                throw new InvalidOperationException("Fallo en Actualizar el codigo de estado documento a 05");
                            }
                        }
                    }
                }
                else
                {
                    // Any other combination stops the run, for example a type outside the four
                    // handled or a note whose reference is neither "01" nor "03". When called from
                    // GeneracionXml, its catch deletes the files.
                    throw new InvalidOperationException("Fallo en envio, porque no se encontro el tipo de comprobante");
                }
            }

            // Reached by every path that does not throw, including the branches that send nothing.
            BorrarArchivosTemporales(oParametros.VRutaTemporal, oCabecera.NOMBRE_ARCHIVO, oParametros.VRutaTemplateFirmado, oCabecera.TXT_SERIE);

            blOk = true;
        }

        /// <summary>
        /// Deletes the four working files (xml, jpg, html, pdf) from the temporary folder and the
        /// signed xml and zip for one document name. When the series starts with "F", the "R-"
        /// reply files are deleted too. The delete results are ignored. For example, series " F001"
        /// trims to "F001" and triggers the reply deletes, while "B001" does not.
        /// </summary>
        public void BorrarArchivosTemporales(string ruta, string nombreXML, string Rutafirmado, string serieFlag)
        {
            BorrarArchivo(ruta + nombreXML + ".xml");
            BorrarArchivo(ruta + nombreXML + ".jpg");
            BorrarArchivo(ruta + nombreXML + ".html");
            BorrarArchivo(ruta + nombreXML + ".pdf");

            BorrarArchivo(Rutafirmado + nombreXML + ".xml");
            BorrarArchivo(Rutafirmado + nombreXML + ".zip");

            if (serieFlag.Trim().StartsWith("F"))
            {
                BorrarArchivo(Rutafirmado + "R-" + nombreXML + ".xml");
                BorrarArchivo(Rutafirmado + "R-" + nombreXML + ".zip");
            }
        }
        #endregion


        #region GUIA REMISION
        /// <summary>
        /// Same chain as GeneracionXml for a dispatch guide. Here the file name is built from the
        /// remitter RUC, type, series and correlative, the services are created per call, and the
        /// cleanup is written out inline. pnumcpe is passed as given to the send and the header
        /// update.
        /// </summary>
        public bool GeneracionXmlGuiaRemision(FAC_CABECERA_GUIA_REMISION oCabecera, List<FAC_DET_CABECERA_GUIA_REMISION> oDetCabecera,
                                                FAC_PARAMETROS oParametros, string pnumcpe)
        {
            bool blOk = false;
            string rutadestino = String.Empty;
            string nombrearchivo = String.Empty;
            string sContenidoXml = String.Empty;

            // The name joins the four fields with dashes; for example, type "09", series "T001"
            // and correlative "15" give "RUC-09-T001-15".
            string nombre_archivo = string.Format("{0}-{1}-{2}-{3}", oCabecera.NUM_RUC_REM, oCabecera.COD_TIP_CPE, oCabecera.TXT_SERIE, oCabecera.TXT_CORRELATIVO);
            string rutaTemporal = oParametros.VRutaTemporal;
            string rutaFirmado = oParametros.VRutaTemplateFirmado;

            ClsFirmaDigitalv2 servicioFirmaDigital = new ClsFirmaDigitalv2();
            Cls_CrearPdf servicioPdf = new Cls_CrearPdf();
            Cls_GuardarXML_PDF servicioArchivos = new Cls_GuardarXML_PDF();

            try
            {
                blOk = GenerarContenidoXmlGuiaRemision(oCabecera, oDetCabecera, oParametros, ref sContenidoXml, oCabecera.COD_TIP_CPE);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al generar contenido xml");
                }

                ClsLog.Debug("Genero Correctamente el Contenido del XMl");


                blOk = CrearXML(sContenidoXml, string.Format("{0}{1}.XML", rutaTemporal, nombre_archivo));
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al crear xml");
                }
                ClsLog.Debug("Creo corretamente el XMl en la carpeta temporal");


                blOk = servicioFirmaDigital.FimaDigitalv2(oParametros, nombre_archivo, ref sContenidoXml);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al firmar xml");
                }

                ClsLog.Debug("Firmo Correctamente el archivo");

                oCabecera.DOC_TRIB_XML_ENVIO = sContenidoXml;

                blOk = servicioPdf.CreartPdf_GR(ref oCabecera, oDetCabecera, oParametros, false);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al Crear Pdf");
                }

                ClsLog.Debug("Creo Correctamente el PDF");

                // As on the comprobante path, the result of building the path is overwritten and
                // only the save result is checked.
                blOk = servicioArchivos.GenerarRutaXML_GuiaRemision_Envio_PDF(oCabecera, nombre_archivo, ref rutadestino, ref nombrearchivo);
                blOk = servicioArchivos.GuardarXML_GuiaRemision_Envio_PDF(oCabecera, rutadestino, nombrearchivo);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al guardar xml/pdf");
                }

                ClsEnvioSunat servicioSunat = new ClsEnvioSunat();
                // The result of the send is only logged: the header update below records the
                // reply or the fault either way.
                blOk = servicioSunat.EnvioSunatGuiaRemision(ref oCabecera, ref oParametros, nombre_archivo, pnumcpe);

                ClsLog.Debug(blOk ? "Envio Correctamente a Sunat" : "Fallo el envio a Sunat");


                ClsUtil_Class servicioUtilitario = new ClsUtil_Class();
                // The header update decides whether the run stops. If it fails, none of the
                // deletes inside the try have run yet, and the catch does them all.
                blOk = servicioUtilitario.UpdateCabeceraRptaSunat_GUIAREMISION_BL(ref oCabecera, pnumcpe);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                }

                // Each delete is checked, but BorrarArchivo treats a missing file as success.
                // These checks only stop the run when a delete actually throws, and the catch then
                // tries every delete again.
                blOk = BorrarArchivo(string.Format("{0}{1}.xml", rutaTemporal, nombre_archivo));
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml temporal");
                }

                blOk = BorrarArchivo(string.Format("{0}{1}.jpg", rutaTemporal, nombre_archivo));
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo codigo de barras");
                }


                blOk = BorrarArchivo(string.Format("{0}{1}.html", rutaTemporal, nombre_archivo));
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo html");
                }

                // The results for the temporary .pdf and the signed .zip are not checked.
                blOk = BorrarArchivo(string.Format("{0}{1}.pdf", rutaTemporal, nombre_archivo));

                blOk = BorrarArchivo(string.Format("{0}{1}.xml", rutaFirmado, nombre_archivo));
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml firmado");
                }
                blOk = BorrarArchivo(string.Format("{0}{1}.zip", rutaFirmado, nombre_archivo));
                // Unlike BorrarArchivosTemporales, this path removes the reply files whatever the
                // series is.
                blOk = BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".xml");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo respuesta xml firmado");
                }
                blOk = BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".zip");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo respuesta zip firmado");
                }
                blOk = true;
            }
            catch (Exception ex)
            {
                // Both the full exception text and the message alone are logged.
                ClsLog.Debug("Error en fase 4: " + ex.ToString());
                ClsLog.Debug("Error en fase 4: " + ex.Message);

                BorrarArchivo(string.Format("{0}{1}.xml", rutaTemporal, nombre_archivo));
                BorrarArchivo(string.Format("{0}{1}.jpg", rutaTemporal, nombre_archivo));
                BorrarArchivo(string.Format("{0}{1}.html", rutaTemporal, nombre_archivo));
                BorrarArchivo(string.Format("{0}{1}.pdf", rutaTemporal, nombre_archivo));

                BorrarArchivo(string.Format("{0}{1}.xml", rutaFirmado, nombre_archivo));
                BorrarArchivo(string.Format("{0}{1}.zip", rutaFirmado, nombre_archivo));

                BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".xml");
                BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".zip");

                blOk = false;
            }
            return blOk;
        }

        /// <summary>
        /// The type code picks a template name from the parameters ("01", "03", "07", "08"), and
        /// the engine fills ContenidoXml by ref. Any other type leaves the name empty but still
        /// calls the engine, so the result is whatever the engine returns. Exceptions are logged
        /// and reported as false.
        /// </summary>
        public bool GenerarContenidoXml(FAC_CABECERA oCabecera, IEnumerable<FAC_DET_CABECERA> pdetalles, IEnumerable<FAC_CREDITO_CUOTA> pCreditoCuota,
                                                IEnumerable<FAC_ANTICIPO> pAnticipo, FAC_PARAMETROS oParametros, ref string ContenidoXml)
        {
            string NombreXml = "";
            bool blOk = false;

            ClsVelocyty ClsVelocy = new ClsVelocyty();
            try
            {
                switch (oCabecera.COD_TIP_CPE)
                {
                    case "01":
                        NombreXml = oParametros.VNombre_Factura;
                        break;
                    case "03":
                        NombreXml = oParametros.VNombre_Boleta;
                        break;
                    case "07":
                        NombreXml = oParametros.VNombre_NotasCredito;
                        break;
                    case "08":
                        NombreXml = oParametros.VNombre_NotasDebito;
                        break;
                }

                blOk = ClsVelocy.GenerarXmlVelocyty(oCabecera, pdetalles, pCreditoCuota, pAnticipo, oParametros, ref ContenidoXml, NombreXml);
            }
            catch (Exception ex)
            {
                _log.Error(ex);

                blOk = false;
            }

            return blOk;
        }



        /// <summary>
        /// Always uses the dispatch guide template name from the parameters. An exception becomes
        /// false with no log entry, so the caller's own message is the only trace of it.
        /// </summary>
        public bool GenerarContenidoXmlGuiaRemision(FAC_CABECERA_GUIA_REMISION oCabecera, List<FAC_DET_CABECERA_GUIA_REMISION> pdetalles,
                                                                                FAC_PARAMETROS oParametros, ref string ContenidoXml, string tipoCpe)
        {
            bool blOk = false;

            ClsVelocyty ClsVelocy = new ClsVelocyty();
            try
            {
                string NombreXmlGuiaRemision = oParametros.vNombreGuiaRemision;
                blOk = ClsVelocy.GenerarXmlVelocyty_GuiaRemision(oCabecera, pdetalles, oParametros, ref ContenidoXml, NombreXmlGuiaRemision);
            }
            catch
            {
                blOk = false;
            }
            return blOk;
        }

        /// <summary>
        /// Uses the voided-document template name from the parameters. Any exception is reported as
        /// false without being logged.
        /// </summary>
        public bool GenerarContenidoXmlBaja(FAC_CABECERA oCabecera, FAC_DET_BAJA pdetalles, FAC_PARAMETROS oParametros, ref string ContenidoXml)
        {
            string NombreXml = string.Empty;
            bool blOk = false;

            ClsVelocyty ClsVelocy = new ClsVelocyty();
            try
            {
                NombreXml = oParametros.VNombre_ComunicacionBaja;
                blOk = ClsVelocy.GenerarXmlBajaVelocyty(oCabecera, pdetalles, oParametros, ref ContenidoXml, NombreXml);
            }
            catch (Exception)
            {
                blOk = false;
            }
            return blOk;
        }

        /// <summary>
        /// Uses the daily summary template name from the parameters. Any exception is reported as
        /// false without being logged.
        /// </summary>
        public bool GenerarXmlResumenDiario(FAC_CABECERA oCabecera, IEnumerable<FAC_DET_RESUMEN> pdetalles, ref string ContenidoXml, FAC_PARAMETROS oParametros)
        {
            string NombreXml = "";
            bool blOk = false;
            ClsVelocyty ClsVelocy = new ClsVelocyty();
            try
            {
                NombreXml = oParametros.VNombre_ResumendeBoletas;
                blOk = ClsVelocy.GenerarXmlREsumenBolVelocyty(oCabecera, pdetalles, ref ContenidoXml, NombreXml, oParametros);
            }
            catch (Exception)
            {
                blOk = false;
            }
            return blOk;
        }

        /// <summary>
        /// The content is parsed first, so text that is not well-formed XML fails here before a
        /// file is created. The file is written indented in UTF-8, the encoding the templates
        /// declare.
        /// </summary>
        public bool CrearXML(string sContenidoXML, string sRutaXML)
        {
            bool blOk = false;
            try
            {
                XmlDocument xmlContenido = new XmlDocument();
                // With whitespace dropped on load, the Indented writer lays out the elements
                // afresh instead of keeping the incoming spacing.
                xmlContenido.PreserveWhitespace = false;

                // Malformed text throws here, and the catch turns it into false with the error
                // logged.
                xmlContenido.LoadXml(sContenidoXML);

                // The writer creates the file or truncates an existing one at that path. The
                // folder must already exist, or the constructor throws into the catch.
                using (XmlTextWriter FicheroXml = new XmlTextWriter(sRutaXML, System.Text.Encoding.UTF8))
                {
                    FicheroXml.Formatting = System.Xml.Formatting.Indented;
                    xmlContenido.WriteTo(FicheroXml);
                    FicheroXml.Close();
                }
                blOk = true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);

                blOk = false;
            }
            return blOk;
        }

        /// <summary>
        /// For each header in lcabecera, gets and stores a voided-document correlative, then
        /// generates, signs, saves and sends that notice and records the ticket. oDetBaja is read
        /// at the same index, so it needs at least as many items as lcabecera. The correlative
        /// steps are outside the per-item try, so their failure throws out of the method; a failure
        /// inside the try deletes that item's files and the loop goes on. The return value is the
        /// last item's result, and an empty list returns false.
        /// </summary>
        public bool GeneracionXmlbaja(FAC_CABECERA oCabecera, List<FAC_DET_BAJA> oDetBaja, List<FAC_CABECERA> lcabecera, FAC_PARAMETROS oParametros,
                                                string tipoCPe, string fechagen_baja, string codCli)
        {
            bool blOk = false;
            string rutadestino = String.Empty;
            string nombrearchivo = String.Empty;
            string sContenidoXml = String.Empty;

            ClsUtil_Class ClsUtilitario = new ClsUtil_Class();
            for (int count = 0; count < lcabecera.Count; count++)
            {
                blOk = ClsUtilitario.ObtenerCorrelativoComBaja_BL(lcabecera[count], tipoCPe, fechagen_baja, codCli);
                //2.- Correlativo Comunicacion de baja
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al generar Correlativo Comunicaciona baja");
                }
                //3.- Actualizar el correlativo de la comunicacion de baja

                blOk = ClsUtilitario.UpdateCorrelativo_SunatBaja_BL(lcabecera[count], tipoCPe, codCli, lcabecera[count].NUM_CPE);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo en Actualizar Correlativo baja");
                }

                // The name is the RUC, "RA", the generation date as eight digits, then the
                // correlative. The date is formatted "yyyy-MM-dd" and its dashes removed, so it
                // reads year, month, day. FEC_GENER_BAJA must parse with Convert.ToDateTime in the
                // current culture.
                string nombre_archivo = lcabecera[count].NUM_RUC_EMIS + "-RA-" + Convert.ToDateTime(lcabecera[count].FEC_GENER_BAJA).ToString("yyyy-MM-dd").Replace("-", "") + "-" + lcabecera[count].TXT_CORRELATIVO_BAJA.Substring(0);
                string rutaTemporal = oParametros.VRutaTemporal;
                string rutaFirmado = oParametros.VRutaTemplateFirmado;

                ClsFirmaDigitalv2 servicioFirmaDigital = new ClsFirmaDigitalv2();
                Cls_GuardarXML_PDF servicioArchivos = new Cls_GuardarXML_PDF();
                try
                {
                    // sContenidoXml is shared across items, but each item overwrites it by ref
                    // before using it.
                    blOk = GenerarContenidoXmlBaja(lcabecera[count], oDetBaja[count], oParametros, ref sContenidoXml);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al generar contenido xml");
                    }

                    blOk = CrearXML(sContenidoXml, rutaTemporal + nombre_archivo + ".XML");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al crear xml");
                    }

                    blOk = servicioFirmaDigital.FimaDigitalv2(oParametros, nombre_archivo, ref sContenidoXml);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al firmar xml");
                    }

                    lcabecera[count].DOC_TRIB_XML_ENVIO = sContenidoXml;

                    //PARA EL PDF
                    blOk = servicioArchivos.GenerarRutaXMLEnvio_PDF(lcabecera[count], nombre_archivo, ref rutadestino, ref nombrearchivo);
                    blOk = servicioArchivos.GuardarXMLEnvio_PDF(lcabecera[count], rutadestino, nombrearchivo);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al guardar xml");
                    }

                    ClsEnvioSunat servicioSunat = new ClsEnvioSunat();
                    blOk = servicioSunat.EnvioSunatt_Baja(lcabecera[count], oParametros, nombre_archivo);
                    // The ticket is recorded only when the send succeeds. A failed send or ticket
                    // update goes to the catch, which deletes the temp files too.
                    if (blOk)
                    {
                        ClsUtil_Class servicioUtilitario = new ClsUtil_Class();
                        blOk = servicioUtilitario.UpdateTicket_SUNAT_BL(lcabecera[count], tipoCPe, codCli, lcabecera[count].NUM_CPE);
                    }
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al Enviar documento hacia Sunat");
                    }

                    // This path makes no PDF, so only the temporary XML and the signed pair are
                    // cleaned up.
                    blOk = BorrarArchivo(rutaTemporal + nombre_archivo + ".xml");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al borrar archivo xml temporal");
                    }

                    blOk = BorrarArchivo(rutaFirmado + nombre_archivo + ".xml");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al borrar archivo xml firmado");
                    }

                    blOk = BorrarArchivo(rutaFirmado + nombre_archivo + ".zip");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al borrar archivo zip firmado");
                    }
                    blOk = true;

                }
                catch (Exception ex)
                {
                    // The error is logged and the loop continues with the next header.
                    ClsLog.Debug("1. C.B error en tercera fase: " + ex.ToString());
                    ClsLog.Debug("2. C.B error en tercera fase: " + ex.Message);
                    blOk = false;

                    BorrarArchivo(rutaTemporal + nombre_archivo + ".xml");
                    BorrarArchivo(rutaFirmado + nombre_archivo + ".xml");
                    BorrarArchivo(rutaFirmado + nombre_archivo + ".zip");
                }
            }
            return blOk;
        }


        /// <summary>
        /// Builds, signs, sends and records one daily summary of boletas. The correlative is
        /// obtained and checked against a limit first, and the summary header and details are
        /// inserted before any XML is built. Those two steps are outside the try, so their failures
        /// throw to the caller. Returns false when the limit is passed or any later step fails.
        /// </summary>
        public bool GeneracionXmlResumenBoletas(FAC_CABECERA oCabecera, IEnumerable<FAC_DET_RESUMEN> oDetCabeceraResum,
                                                    FAC_PARAMETROS oParametros, string fechaGenResumen, string cliente, string fechaEmisionBolAfectadas)
        {

            // Default limit. The "limite_correlativo" setting overrides it when present; an
            // unparsable value is swallowed by the empty catch, so 14 stays.
            int limite_c = 14;
            try
            {
                string limite_config = ConfigurationManager.AppSettings["limite_correlativo"];
                if (!string.IsNullOrEmpty(limite_config))
                {
                    limite_c = Convert.ToInt32(limite_config);
                }
            }
            catch
            {

            }

            bool blOk;
            string rutadestino = null;
            string NombreArchivo = null;
            string Si_Existe_ticket = null;
            string sContenidoXml = String.Empty;
            string CorrelativoActual = null;
            ClsUtil_Class ClsUtilitario = new ClsUtil_Class();
            Stopwatch Cronometro = new Stopwatch();
            //1. generar el correlativo
            blOk = ClsUtilitario.ObtenerCorrelativoResumenDiario(ref oCabecera, fechaGenResumen, cliente);
            string txtcorrelativo = oCabecera.TXT_CORRELATIVO_RESUMEN;

            // This check runs before blOk is tested. With the default of 14, correlative "15" sets
            // flag "1" on every boleta in the summary and returns false without building anything,
            // while "14" goes on. A non-numeric correlative throws here.
            if (Convert.ToInt32(txtcorrelativo) > limite_c)
            {
                ClsLog.Debug("llego al limite del correlativo se procede a actualizar todo en 1");
                // Gathers the details' document numbers into one string so a single flag update
                // covers them all.
                string coma_cpes = ClsUtilitario.TotalNumCpesResumen(oDetCabeceraResum);
                ClsUtilitario.ActualizarFlagBoletasConResumen_BL(coma_cpes, "1");
                return false;
            }

            if (!blOk)
            {
                throw new InvalidOperationException("Fallo al generar Correlativo Resumen");
            }

            //2. insertamos la cabecera y los detalles
            Cronometro.Start();
            ClsLog.Debug("- 2) Inicio insercion de cabecera y detalles del resumen");
            ClsLog.Debug(string.Format("- 2) La fecha de emision es {0}", fechaEmisionBolAfectadas));
            // The summary timestamp is fechaGenResumen plus "T" and the current time, such as
            // "...T14:05:09". NombreArchivo and CorrelativoActual come back by ref, and
            // CorrelativoActual is passed on to the send and to the ticket update.
            blOk = ClsUtilitario.InsertarResumenDiarioYActualizacionDetalles(fechaGenResumen + "T" + DateTime.Now.ToString("HH:mm:ss"),
                                                    oDetCabeceraResum, cliente, txtcorrelativo, fechaEmisionBolAfectadas, ref NombreArchivo, ref CorrelativoActual);
            Cronometro.Stop();
            ClsLog.Debug(string.Format("- 2) Finaliza insercion de cabecera y detalles del resumen, tiempo transcurrido: {0} resultado: {1}",
                                            Cronometro.Elapsed.ToString(), blOk));

            if (!blOk)
            {
                throw new InvalidOperationException("Fallo al insertar Resumen de Boletas");
            }

            //3.- Generar XMl

            string sNombreArchivo = oCabecera.NUM_RUC_EMIS + "-" + "RC" + "-" + fechaGenResumen.Replace("-", "") + "-" + txtcorrelativo;
            // The name is the RUC, "RC", the summary date with its dashes removed and the
            // correlative, so a "yyyy-MM-dd" date becomes eight digits.
            string rutaTemporal = oParametros.VRutaTemporal;
            string rutaFirmado = oParametros.VRutaTemplateFirmado;
            ClsFirmaDigitalv2 servicioFirmaDigital = new ClsFirmaDigitalv2();
            Cls_GuardarXML_PDF servicioArchivos = new Cls_GuardarXML_PDF();

            try
            {
                Cronometro.Reset();
                Cronometro.Start();
                ClsLog.Debug("- 3) Inicio proceso de generacion xml del resumen");
                blOk = GenerarXmlResumenDiario(oCabecera, oDetCabeceraResum, ref sContenidoXml, oParametros);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al generar contenido xml");
                }

                blOk = CrearXML(sContenidoXml, rutaTemporal + sNombreArchivo + ".XML");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al crear xml");
                }

                blOk = servicioFirmaDigital.FimaDigitalv2(oParametros, sNombreArchivo, ref sContenidoXml);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al firmar xml");
                }
                oCabecera.DOC_TRIB_XML_ENVIO = sContenidoXml;
                // Set before the save step, which receives the header.
                oCabecera.COD_IDEN_RD = "RC";

                // The NombreArchivo returned by the insert step is overwritten here by the path
                // builder.
                blOk = servicioArchivos.GenerarRutaXMLEnvio_PDF(oCabecera, sNombreArchivo, ref rutadestino, ref NombreArchivo);
                blOk = servicioArchivos.GuardarXMLEnvio_PDF(oCabecera, rutadestino, NombreArchivo);
                Cronometro.Stop();
                ClsLog.Debug(string.Format("- 3) Finaliza proceso de generacion xml del resumen, tiempo transcurrido: {0} resultado: {1}", Cronometro.Elapsed.ToString(), blOk));
                Cronometro.Reset();
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al guardar xml");
                }


                //pENVIAR A SUNATT
                ClsEnvioSunat servicioSunat = new ClsEnvioSunat();
                Cronometro.Start();
                ClsLog.Debug("- 4) Inicio proceso de envio a Sunat");
                blOk = servicioSunat.EnviarSunatResumenDiario(ref oCabecera, oParametros, sNombreArchivo, CorrelativoActual);
                Cronometro.Stop();
                ClsLog.Debug(string.Format("- 4) Finaliza proceso de envio a Sunat, tiempo transcurrido: {0} resultado: {1} ticket: {2}",
                                            Cronometro.Elapsed.ToString(), blOk, oCabecera.TICKET_ID_RECEP_SUNAT));
                Cronometro.Reset();

                // When the send left a ticket on the header, that ticket is stored as it is.
                if (oCabecera.TICKET_ID_RECEP_SUNAT != "" && oCabecera.TICKET_ID_RECEP_SUNAT != null)
                {
                    ClsLog.Debug("- 5) Existe ticket, inicio proceso de actualizar cabecera de resumen y flag envio boletas");
                    Cronometro.Start();
                    blOk = ClsUtilitario.ActualizarTicketRespuestaSunat_BL(ref oCabecera, CorrelativoActual);
                    Cronometro.Stop();
                    ClsLog.Debug(string.Format("- 5) Finaliza proceso actualizacion de cabecera de resumen y flag envio boletas, tiempo transcurrido: {0} resultado: {1}",
                                                Cronometro.Elapsed.ToString(), blOk));
                }
                else
                {
                    ClsLog.Debug("- 5) No Existe ticket, inicio proceso de actualizar cabecera de resumen y flag envio boletas");
                    Cronometro.Start();
                    // Without a ticket, the header still gets a fixed ticket value and today's
                    // date in yyyy-MM-dd form before the same update. The send result therefore
                    // never stops the run by itself.
                    oCabecera.TICKET_ID_RECEP_SUNAT = "666";
                    oCabecera.FEC_ENV_SUNAT = DateTime.Now.ToString("yyyy-MM-dd");
                    blOk = ClsUtilitario.ActualizarTicketRespuestaSunat_BL(ref oCabecera, CorrelativoActual);
                    Cronometro.Stop();
                    ClsLog.Debug(string.Format("- 5) Finaliza proceso actualizacion de cabecera de resumen y flag envio boletas, tiempo transcurrido: {0} resultado: {1}",
                                                Cronometro.Elapsed.ToString(), blOk));
                }
                // blOk here comes from the ticket update, not from the send.
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al Enviar documento hacia Sunat");
                }


                blOk = BorrarArchivo(rutaTemporal + sNombreArchivo + ".xml");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml temporal");
                }
                blOk = BorrarArchivo(rutaFirmado + sNombreArchivo + ".xml");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml firmado");
                }
                blOk = BorrarArchivo(rutaFirmado + sNombreArchivo + ".zip");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo zip firmado");
                }

            }
            catch (Exception ex)
            {

                if (Cronometro.IsRunning)
                {
                    Cronometro.Reset();
                }


                blOk = false;
                // The catch deletes only the temporary XML and the signed pair. The summary header
                // and details inserted in step 2 stay in place.
                BorrarArchivo(rutaTemporal + sNombreArchivo + ".xml");
                BorrarArchivo(rutaFirmado + sNombreArchivo + ".xml");
                BorrarArchivo(rutaFirmado + sNombreArchivo + ".zip");
                ClsLog.Debug(string.Format("1 - Error en tercera fase: {0}", ex.ToString()));
                ClsLog.Debug(string.Format("2 - Error en tercera fase: {0}", ex.Message));
            }
            return blOk;
        }

        /// <summary>
        /// A missing file counts as success. False means File.Delete threw, for example on a locked
        /// file or denied access, and the message is logged.
        /// </summary>
        public bool BorrarArchivo(string sArchivo)
        {
            bool blOk = false;
            try
            {
                if (File.Exists(sArchivo))
                {
                    File.Delete(sArchivo);
                }
                blOk = true;
            }
            catch (Exception exc)
            {
                blOk = false;
                ClsLog.Debug("Error eliminando " + exc.Message);
            }
            return blOk;
        }

        /// <summary>
        /// Same chain for a retention document, with the signed XML returned through ContenidoXml
        /// and the failure text through msj. Only type "20" is sent to SUNAT and has its header
        /// updated. Any other type is generated, signed and rendered to PDF, and then its files are
        /// deleted. oParametros is taken by ref because the send takes it by ref.
        /// </summary>
        public bool GeneracionXmlRET(FAC_CABECERA_RET_BE oCabeceraRET, List<FAC_DET_CABECERA_RET_BE> oDetCabeceraRET,
                                            ref FAC_PARAMETROS oParametros, ref string msj, ref string ContenidoXml, string tipoCPe, string pnumcpe)
        {
            bool blOk = false;

            // Cleared first, so the caller only ever sees content produced by this call.
            ContenidoXml = "";

            if (oCabeceraRET.COD_TIP_CPE == "20")
            {
                oCabeceraRET.TXT_SERIE = oCabeceraRET.TXT_SERIE.Substring(0);
                oCabeceraRET.TXT_CORRELATIVO = oCabeceraRET.TXT_CORRELATIVO.Substring(0);
            }

            // The name is the RUC, type, series and correlative joined by dashes, the same pattern
            // as the dispatch guide.
            string nombre_archivo = oCabeceraRET.NUM_RUC_EMIS + "-" + oCabeceraRET.COD_TIP_CPE + "-" + oCabeceraRET.TXT_SERIE + "-" + oCabeceraRET.TXT_CORRELATIVO;

            string rutaTemporal = oParametros.VRutaTemporal;
            string rutaFirmado = oParametros.VRutaTemplateFirmado;

            ClsFirmaDigitalv2 servicioFirmaDigital = new ClsFirmaDigitalv2();

            Cls_CrearPdf servicioPdf = new Cls_CrearPdf();
            Cls_Validacion_Dias_Emision servicioValidacion = new Cls_Validacion_Dias_Emision();
            Cls_GuardarXML_PDF servicioArchivos = new Cls_GuardarXML_PDF();

            try
            {
                blOk = GenerarContenidoXml_RET(oCabeceraRET, oDetCabeceraRET, oParametros, ref ContenidoXml, tipoCPe);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al generar contenido xml");
                }

                ClsLog.Debug("Genero Correctamente el Contenido del XMl");

                blOk = CrearXML(ContenidoXml, rutaTemporal + nombre_archivo + ".XML");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al crear xml");
                }

                ClsLog.Debug("Creo corretamente el XMl en la carpeta temporal");

                blOk = servicioFirmaDigital.FimaDigitalv2(oParametros, nombre_archivo, ref ContenidoXml);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al firmar xml");
                }

                ClsLog.Debug("Firmo Correctamente el archivo");


                // The signed text is stored on the retention header before the PDF step, which
                // receives that header.
                oCabeceraRET.DOC_TRIB_XML_ENVIO_RET = ContenidoXml;


                blOk = servicioPdf.CreartPdf_RET_BL(ref oCabeceraRET, oDetCabeceraRET, oParametros);
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al Crear Pdf");
                }

                ClsLog.Debug("Creo Correctamente el PDF");

                if (oCabeceraRET.COD_TIP_CPE == "20")
                {
                    ClsEnvioSunat servicioSunat = new ClsEnvioSunat();
                    blOk = servicioSunat.EnvioSunat_RET(ref oCabeceraRET, ref oParametros, nombre_archivo, pnumcpe);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al Enviar documento hacia Sunat");
                    }

                    ClsLog.Debug("Envio Correctamente a Sunat");

                    ClsUtil_Class servicioUtilitario = new ClsUtil_Class();
                    blOk = servicioUtilitario.UpdateCabeceraRptaSunat_RET_BL(ref oCabeceraRET, pnumcpe);
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo en Actualizar Cabecera");
                    }
                }

                // BorrarArchivo treats a missing file as success, so these checks stop the run
                // only when a delete throws.
                blOk = BorrarArchivo(rutaTemporal + nombre_archivo + ".xml");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml temporal");
                }

                blOk = BorrarArchivo(rutaTemporal + nombre_archivo + ".jpg");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo codigo de barras");
                }

                blOk = BorrarArchivo(rutaTemporal + nombre_archivo + ".html");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo html");
                }

                blOk = BorrarArchivo(rutaFirmado + nombre_archivo + ".xml");
                if (!blOk)
                {
                    throw new InvalidOperationException("Fallo al borrar archivo xml firmado");
                }

                // The results for the signed .zip and the temporary .pdf are not checked.
                blOk = BorrarArchivo(rutaFirmado + nombre_archivo + ".zip");
                blOk = BorrarArchivo(rutaTemporal + nombre_archivo + ".pdf");

                // Reply files are looked for only when the trimmed series starts with "R".
                if (oCabeceraRET.TXT_SERIE.Trim().StartsWith("R"))
                {
                    blOk = BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".xml");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al borrar archivo respuesta xml firmado");
                    }

                    blOk = BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".zip");
                    if (!blOk)
                    {
                        throw new InvalidOperationException("Fallo al borrar archivo respuesta zip firmado");
                    }
                }

                blOk = true;
            }
            catch (Exception ex)
            {
                // The catch deletes the temporary files, the signed XML and, for "R" series, the
                // reply files; the signed .zip is not deleted here.
                blOk = false;

                BorrarArchivo(rutaTemporal + nombre_archivo + ".xml");
                BorrarArchivo(rutaTemporal + nombre_archivo + ".jpg");
                BorrarArchivo(rutaTemporal + nombre_archivo + ".html");
                // The catch returns false, and msj holds the full exception text for the caller.
                BorrarArchivo(rutaTemporal + nombre_archivo + ".pdf");
                BorrarArchivo(rutaFirmado + nombre_archivo + ".xml");

                if (oCabeceraRET.TXT_SERIE.Trim().StartsWith("R"))
                {
                    BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".xml");
                    BorrarArchivo(rutaFirmado + "R-" + nombre_archivo + ".zip");
                }

                // The caller receives the full exception text, including the stack trace.
                msj = ex.ToString();
                ClsLog.Debug(msj);
            }
            return blOk;
        }

        /// <summary>
        /// Only type "20" selects the retention template; any other type calls the engine with an
        /// empty name. Exceptions become false with nothing logged.
        /// </summary>
        public bool GenerarContenidoXml_RET(FAC_CABECERA_RET_BE oCabeceraRET, List<FAC_DET_CABECERA_RET_BE> pdetallesRET,
                                                        FAC_PARAMETROS oParametros, ref string ContenidoXml, string tipoCpe)
        {
            string NombreXml = "";
            bool blOk = false;

            ClsVelocyty ClsVelocy = new ClsVelocyty();
            try
            {
                if (tipoCpe == "20")
                {
                    NombreXml = oParametros.VNombreRetencion;
                }

                blOk = ClsVelocy.GenerarXmlVelocyty_RET(oCabeceraRET, pdetallesRET, oParametros, ref ContenidoXml, NombreXml);
            }
            catch (Exception ex)
            {
                ex.ToString();
                blOk = false;
            }

            return blOk;
        }

        #endregion
    }
}
