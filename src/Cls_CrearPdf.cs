/*
 * Produces a PDF for a tax document and stores its bytes on the header object. CreartPdf_BL,
 * CreartPdf_GR and CreartPdf_RET_BL run the same steps in a fixed order: a QR step, an HTML render
 * from a Velocity template, CreartPdf or CreartPdf_RET writing NOMBRE_ARCHIVO.html and running an
 * external converter that produces NOMBRE_ARCHIVO.pdf, and finally reading that PDF back as bytes.
 * The steps share no fields and pass data only through files in VRutaTemporal, so they must all
 * use the same folder and file name. For invoices and guides the QR image must exist before
 * conversion, because the HTML points to it by path. Each step reports failure as false; the
 * pipeline turns that into an exception and then into a false result.
 */
using log4net;
using Commons.Collections;
using NVelocity;
using NVelocity.App;
using NVelocity.Context;
using GARTALIO_BE;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZXing;
using ZXing.Rendering;

namespace ZENDAREL
{
    public class Cls_CrearPdf
    {
        /// <summary>
        /// Logger used by the invoice path; the guide and retention paths log through ClsLog.Debug
        /// instead.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(Cls_CrearPdf));
        /// <summary>
        /// Invoice pipeline. oCabecera is passed by ref only to receive DOC_TRIB_PDF: on success it
        /// holds the PDF bytes, and if reading the PDF fails it is set to null before the exception
        /// is raised. Any failed step is logged and returns false, and files written by earlier
        /// steps are not removed here.
        /// </summary>
        public bool CreartPdf_BL(ref FAC_CABECERA oCabecera,
                                 IEnumerable<FAC_DET_CABECERA> oDetalles,
                                 List<FAC_CREDITO_CUOTA> oCredito,
                                 FAC_PARAMETROS oParametros, bool esAnulacion=false)
        {
            bool bRequest = false;
            string pContenidoHTML = "";
            try
            {
                bRequest = GenerarCodigoQR(oCabecera, oParametros);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al Generar Codigo QR");
                }
                bRequest = GeneraContenidoPDF(oCabecera, oDetalles, oCredito, oParametros, ref pContenidoHTML);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al generar contenido PDF");
                }
                // esAnulacion only changes the HTML, adding a watermark; the PDF path read next is
                // built the same way CreartPdf builds its output path, so the two must stay in
                // agreement.
                bRequest = CreartPdf(oParametros, oCabecera.NOMBRE_ARCHIVO, pContenidoHTML, esAnulacion);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al crear archivo PDF");
                }
                byte[] pdfBytes= null;
                bRequest = ConvertirArchivoaBytes(oParametros.VRutaTemporal + oCabecera.NOMBRE_ARCHIVO + ".pdf", ref pdfBytes);
                oCabecera.DOC_TRIB_PDF = pdfBytes;
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al convertir archivo PDF a bytes");
                }
                bRequest = true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                bRequest = false;

            }
            return bRequest;

        }
        /// <summary>
        /// Remission guide pipeline with the same step order as CreartPdf_BL, but with the guide QR
        /// content and the guide template. Each completed step is logged at debug level, so the log
        /// shows how far a failed run got.
        /// </summary>
        public bool CreartPdf_GR(ref FAC_CABECERA_GUIA_REMISION  oCabecera,
                                 List<FAC_DET_CABECERA_GUIA_REMISION> oDetalles,
                                 FAC_PARAMETROS oParametros, bool esAnulacion=false)
        {
            bool bRequest = false;
            string pContenidoHTML = "";
            try
            {
                bRequest = GenerarCodigoQR_GR(oCabecera, oParametros);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al Generar Codigo QR");
                }
                ClsLog.Debug("Creo Correctamente Codigo QR");
                bRequest = GeneraContenidoPDF_GR(oCabecera, oDetalles, oParametros, ref pContenidoHTML);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al generar contenido PDF");
                }
                ClsLog.Debug("Creo Correctamente generar contenido PDF");
                bRequest = CreartPdf(oParametros, oCabecera.NOMBRE_ARCHIVO, pContenidoHTML, esAnulacion);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al crear archivo PDF");
                }
                ClsLog.Debug("Creo Correctamente archivo PDF");
                byte[] pdfBytes = null;
                bRequest = ConvertirArchivoaBytes(oParametros.VRutaTemporal + oCabecera.NOMBRE_ARCHIVO + ".pdf", ref pdfBytes);
                oCabecera.DOC_TRIB_PDF = pdfBytes;
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al convertir archivo PDF a bytes");
                }
                bRequest = true;
            }
            catch (Exception ex)
            {
                bRequest = false;
                ClsLog.Debug(ex.ToString());
                ClsLog.Debug(ex.Message);
            }
            return bRequest;

        }
        /// <summary>
        /// Renders the invoice HTML with objCab, objListDet, fixed UBLVERSIONID "2.0" and
        /// CUSTOMIZATIONID "1.0", and an empty FechaEmision. objCreditoCuota holds the list when it
        /// has entries, is false when the list is empty, and is absent when oCredito is null.
        /// </summary>
        public bool GeneraContenidoPDF(FAC_CABECERA oCabecera,IEnumerable<FAC_DET_CABECERA> oDetalles,List<FAC_CREDITO_CUOTA> oCredito , FAC_PARAMETROS oParametros, ref string pContenidoHTML)
        {
            bool bRetorno = false;
            string sPlantillaPDF = oParametros.VNombre_TempltePdf;
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            try
            {
                VelocityContext context = new VelocityContext();

                context.Put("FechaEmision", "");
                context.Put("UBLVERSIONID", "2.0");
                context.Put("CUSTOMIZATIONID", "1.0");

                context.Put("objCab", oCabecera);
                if (oCredito!=null)
                {
                    if (oCredito.Count>0)
                    {
                        context.Put("objCreditoCuota", oCredito);
                    }
                    else
                    {
                        context.Put("objCreditoCuota", false);
                    }
                }
                
                context.Put("objListDet", oDetalles);
                StringWriter writer = new StringWriter();
                VelocityEngine vltEngine = new VelocityEngine();

                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);
                // If the configured template is missing or fails to merge, the generic template is
                // used instead. Any partial output of the first merge is dropped first.
                try
                {
                    vltEngine.GetTemplate(sPlantillaPDF).Merge(context, writer);
                }
                catch (Exception)
                {
                    writer.GetStringBuilder().Clear();
                    vltEngine.GetTemplate("Template_pdf_INTEGRACION-GENERICO.html").Merge(context, writer);
                }
                
                pContenidoHTML = writer.GetStringBuilder().ToString().Trim();
                bRetorno = true;
            }
            catch (Exception ex)
            {
                _log.Error("Fallo plnatilla pdf con velocity ");
                _log.Error(ex);
                bRetorno = false;
            }
            return bRetorno;
        }
        /// <summary>
        /// Guide HTML render with the same fixed context values as GeneraContenidoPDF, using the
        /// guide header and details and the template named in vNombreTemplatePdfGR. There is no
        /// fallback template, so a missing template returns false.
        /// </summary>
        public bool GeneraContenidoPDF_GR(FAC_CABECERA_GUIA_REMISION oCabecera, List<FAC_DET_CABECERA_GUIA_REMISION> oDetalles, FAC_PARAMETROS oParametros, ref string pContenidoHTML)
        {
            bool bRetorno = false;
            string sPlantillaPDF = oParametros.vNombreTemplatePdfGR;
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            try
            {
                VelocityContext context = new VelocityContext();

                context.Put("FechaEmision", "");
                context.Put("UBLVERSIONID", "2.0");
                context.Put("CUSTOMIZATIONID", "1.0");

                context.Put("objCab", oCabecera);
                context.Put("objListDet", oDetalles);
                StringWriter writer = new StringWriter();
                VelocityEngine vltEngine = new VelocityEngine();

                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);
                vltEngine.GetTemplate(sPlantillaPDF).Merge(context, writer);
                pContenidoHTML = writer.GetStringBuilder().ToString().Trim();
                bRetorno = true;
            }
            catch (Exception ex)
            {
                ClsLog.Debug("Fallo plnatilla pdf con velocity ");
                ClsLog.Debug(ex.ToString());
                bRetorno = false;
            }
            return bRetorno;
        }
        /// <summary>
        /// Converts rendered HTML into VRutaTemporal + pNombreArchivo + ".pdf" with the external
        /// program. Paths are built by plain concatenation, so VRutaTemporal must end with a
        /// directory separator. Returns true only when the program exits with code 0; the
        /// intermediate .html is deleted in that case and kept otherwise, and the .jpg is not
        /// removed here.
        /// </summary>
        public bool CreartPdf(FAC_PARAMETROS oParametros, string pNombreArchivo, string pContenidoHtml, bool esAnulacion=false)
        {
            bool bRetorno = false;
            try
            {
                if (pContenidoHtml != null)
                {
                    string sRutaTemplatesFirmado = oParametros.VRutaTemplateFirmado;
                    string sRutaAplicacion_pdf = oParametros.VRutaAplicacionPdf;
                    // Every "<CodeQr>" placeholder becomes the absolute path of the QR image
                    // written by GenerarCodigoQR. Path.Combine adds a separator only if
                    // VRutaTemporal lacks one, and Replace collapses doubled backslashes, so a
                    // folder written as C:\\tmp\\ yields C:\tmp\F001-1.jpg in the HTML.
                    pContenidoHtml = pContenidoHtml.Replace("<CodeQr>", Path.Combine(oParametros.VRutaTemporal, pNombreArchivo + ".jpg").Replace(@"\\", @"\"));
                    if (esAnulacion)
                    {
                        // The voiding watermark is a large red "ANULADO" paragraph rotated with a
                        // WebKit transform. It replaces only the exact text <div id="anulado" />,
                        // so a template that writes that element differently gets no watermark.
                        string htmlAnulacion="<p style=\"position: absolute;top: 25%;margin-right: 25px; font-size: 200px;color:red;opacity: 0.8;-webkit-transform: rotate(-57deg);\">ANULADO</p>";
                        pContenidoHtml = pContenidoHtml.Replace("<div id=\"anulado\" />", htmlAnulacion);
                    }
                    File.WriteAllText(string.Format("{0}{1}.html", oParametros.VRutaTemporal, pNombreArchivo), pContenidoHtml);
                    // Converter arguments: print media styles, 2 mm margins on every side, A4
                    // pages, then the input HTML path and output PDF path, each quoted so a folder
                    // with spaces stays one argument.
                    string comando = "--print-media-type --margin-top 2mm --margin-bottom 2mm --margin-right 2mm --margin-left 2mm --page-size A4 \"" + oParametros.VRutaTemporal + (pNombreArchivo) + ".html\" \"" + oParametros.VRutaTemporal + (pNombreArchivo) + ".pdf\"";

                    // VRutaTemplateFirmado becomes the converter's working directory. The returned
                    // stdout bytes are only checked for null; the PDF itself is read from disk by
                    // the caller afterwards.
                    var out_byte = PrintPdf(sRutaAplicacion_pdf, sRutaTemplatesFirmado, comando);

                    if (out_byte != null)
                    {                        
                        if (File.Exists(oParametros.VRutaTemporal + pNombreArchivo + ".html"))
                        {
                            File.Delete(oParametros.VRutaTemporal + pNombreArchivo + ".html");
                        }
                        bRetorno =  true;
                    }
                    else
                    {
                        throw new InvalidOperationException("variable PDF nula, revisar permisos del usuario");
                    }
                }
                else
                {
                    throw new InvalidOperationException("No se encontro contenido de PDF");
                }
            }
            catch (Exception ex)
            {
                bRetorno = false;
                ClsLog.Debug(ex.Message);
            }
            return bRetorno;
        }
        /// <summary>
        /// Retention version of CreartPdf, with the same placeholder substitution, converter
        /// arguments and .html cleanup but no voiding watermark. Exceptions return false without
        /// being logged.
        /// </summary>
        public bool CreartPdf_RET(FAC_CABECERA_RET_BE oCabeceraRET , FAC_PARAMETROS oParametros, string pNombreArchivo, string pContenidoHtml)
        {
            bool bRetorno = false;
            try
            {
                if (pContenidoHtml != null)
                {
                    string sRutaTemplatesFirmado = oParametros.VRutaTemplateFirmado;
                    string sRutaAplicacion_pdf = oParametros.VRutaAplicacionPdf;
                    File.WriteAllText(oParametros.VRutaTemporal + (pNombreArchivo) + ".html", pContenidoHtml.Replace("<CodeQr>", Path.Combine(oParametros.VRutaTemporal, pNombreArchivo + ".jpg").Replace(@"\\", @"\")));
                    string comando = "--print-media-type --margin-top 2mm --margin-bottom 2mm --margin-right 2mm --margin-left 2mm --page-size A4 \"" + oParametros.VRutaTemporal + (pNombreArchivo) + ".html\" \"" + oParametros.VRutaTemporal + (pNombreArchivo) + ".pdf\"";
                    var out_byte = PrintPdf(sRutaAplicacion_pdf, sRutaTemplatesFirmado, comando);

                    if (out_byte != null)
                    {
                        if (File.Exists(oParametros.VRutaTemporal + pNombreArchivo + ".html"))
                        {
                            File.Delete(oParametros.VRutaTemporal + pNombreArchivo + ".html");
                        }
                        bRetorno = true;
                    }
                    else
                    {
                        throw new InvalidOperationException("variable PDF nula, revisar permisos del usuario");
                    }
                }
                else
                {
                    throw new InvalidOperationException("No se encontro contenido de PDF");
                }
            }
            catch (Exception)
            {
                bRetorno = false;
            }
            return bRetorno;
        }
        /// <summary>
        /// Runs the converter and returns its stdout bytes, or null on a non-zero exit code. stdout
        /// is drained fully before waiting, and stderr is drained in the background, so the child
        /// cannot block on a full pipe.
        /// </summary>
        public static Byte[] PrintPdf(string program, string path, string arguments)
        {
            // Program and working directory come straight from FAC_PARAMETROS; if the program
            // cannot be started, Start throws and the calling method's catch turns that into
            // false.
            var process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = program;
            process.StartInfo.WorkingDirectory = path;
            process.StartInfo.Arguments = arguments;
            process.Start();
            // No ErrorDataReceived handler is attached, so stderr lines are read and discarded.
            process.BeginErrorReadLine();

            var buffer = new Byte[32768];
            Byte[] salida;
            int nRead;
            using (var ms = new MemoryStream())
            {
                // Reads 32 KB chunks until end of stream, which arrives when the converter closes
                // its stdout.
                while (true)
                {
                    nRead = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length);
                    if (nRead <= 0)
                        break;
                    ms.Write(buffer, 0, nRead);
                }
                salida = ms.ToArray();
            }
            // Waits up to 60 seconds after stdout has closed. A non-zero exit code counts as
            // failure even if stdout held data.
            process.WaitForExit(60000);
            int codigoSalida = process.ExitCode;
            process.Close();

            if (codigoSalida != 0)
            {
                return null;
            }

            return salida;
        }
        /// <summary>
        /// Reads the whole file into oBytesArchivo and returns true. Any exception, such as a
        /// missing file, returns false; if opening fails, oBytesArchivo keeps the value the caller
        /// passed, which is null in the pipelines.
        /// </summary>
        public bool ConvertirArchivoaBytes(string sRutaArchivo, ref byte[] oBytesArchivo)
        {
            bool bRes = false;
            try
            {
                FileStream flsTmp = new FileStream(sRutaArchivo, FileMode.Open, FileAccess.Read);
                oBytesArchivo = new byte[flsTmp.Length];
                flsTmp.Read(oBytesArchivo, 0, Convert.ToInt32(flsTmp.Length));
                flsTmp.Close();
                bRes = true;
            }
            catch (Exception)
            {
                bRes = false;
            }
            return bRes;
        }
        /// <summary>
        /// The QR content is nine header fields joined by pipes in fixed order: issuer RUC,
        /// document type, series, correlative, IGV total, grand total, issue date, receiver id type
        /// and receiver id number. A null field becomes an empty segment, e.g. "…|F001||18.00|…"
        /// when TXT_CORRELATIVO is null.
        /// </summary>
        public bool GenerarCodigoQR(FAC_CABECERA oCabecera, FAC_PARAMETROS oParametros)
        {
            bool bRetorno = false;
            try
            {
                string sContenidoCodigoQR = oCabecera.NUM_RUC_EMIS + "|" + oCabecera.COD_TIP_CPE + "|" + oCabecera.TXT_SERIE + "|" + oCabecera.TXT_CORRELATIVO + "|" + oCabecera.MNT_TOT_TRIB_IGV + "|" + oCabecera.MNT_TOT + "|" + oCabecera.FEC_EMIS + "|" + oCabecera.COD_TIP_NIF_RECP + "|" + oCabecera.NUM_IDEN_RECP;
                string formatName = ".jpg";
                BarcodeWriter write = new BarcodeWriter();
                write.Format = ZXing.BarcodeFormat.QR_CODE;
                using (System.Drawing.Bitmap codigo = write.Write(sContenidoCodigoQR))
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(codigo, Convert.ToInt16(227.6), Convert.ToInt16(227.6)))
                {
                    // Saved at VRutaTemporal + NOMBRE_ARCHIVO + ".jpg", the same path that
                    // CreartPdf substitutes for <CodeQr>.
                    image.Save(oParametros.VRutaTemporal + (oCabecera.NOMBRE_ARCHIVO) + formatName);
                }
                bRetorno = true;
                ClsLog.Debug(bRetorno.ToString());
            }
            catch (Exception ex)
            {
                bRetorno = false;
                ClsLog.Debug(ex.ToString());
            }
            return bRetorno;
        }
        /// <summary>
        /// Guide QR with eight fields: sender RUC, document type, series, correlative, total gross
        /// weight, issue date, recipient id type and recipient RUC. It is sized and saved exactly
        /// as in GenerarCodigoQR.
        /// </summary>
        public bool GenerarCodigoQR_GR(FAC_CABECERA_GUIA_REMISION oCabecera, FAC_PARAMETROS oParametros)
        {
            bool bRetorno = false;
            try
            {
                string sContenidoCodigoQR = oCabecera.NUM_RUC_REM+ "|" + oCabecera.COD_TIP_CPE + "|" + oCabecera.TXT_SERIE + "|" + oCabecera.TXT_CORRELATIVO + "|" + oCabecera.MNT_TOT_PESO_BRUTO+ "|" + oCabecera.FEC_EMIS + "|" + oCabecera.COD_TIP_NIF_DEST + "|" + oCabecera.NUM_RUC_DEST;
                string formatName = ".jpg";
                BarcodeWriter write = new BarcodeWriter();
                write.Format = ZXing.BarcodeFormat.QR_CODE;
                using (System.Drawing.Bitmap codigo = write.Write(sContenidoCodigoQR))
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(codigo, Convert.ToInt16(227.6), Convert.ToInt16(227.6)))
                {
                    image.Save(oParametros.VRutaTemporal + (oCabecera.NOMBRE_ARCHIVO) + formatName);
                }
                bRetorno = true;
                ClsLog.Debug(bRetorno.ToString());
            }
            catch (Exception ex)
            {
                bRetorno = false;
                ClsLog.Debug(ex.ToString());
            }
            return bRetorno;
        }
        /// <summary>
        /// Retention pipeline with the same four-step order as CreartPdf_BL, using the retention
        /// renderer and CreartPdf_RET; on success the PDF bytes are stored in VDOC_TRIB_PDF_RET.
        /// </summary>
        public bool CreartPdf_RET_BL(ref FAC_CABECERA_RET_BE oCabeceraRet,
                               List<FAC_DET_CABECERA_RET_BE> oDetallesRET,
                               FAC_PARAMETROS oParametros)
        {
            bool bRequest = false;
            string pContenidoHTML = "";
            try
            {
                bRequest = GenerarCodigoQR_RET(oCabeceraRet, oParametros);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al Generar Codigo QR");
                }
                ClsLog.Debug("Creo Correctamente Codigo QR");
                bRequest = GeneraContenidoPDF_RET(oCabeceraRet, oDetallesRET, oParametros, ref pContenidoHTML);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al generar contenido PDF");
                }
                ClsLog.Debug("Creo Correctamente generar contenido PDF");
                bRequest = CreartPdf_RET(oCabeceraRet, oParametros, oCabeceraRet.NOMBRE_ARCHIVO, pContenidoHTML);
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al crear archivo PDF");
                }
                ClsLog.Debug("Creo Correctamente archivo PDF");
                byte[] pdfBytes = null;
                bRequest = ConvertirArchivoaBytes(oParametros.VRutaTemporal + oCabeceraRet.NOMBRE_ARCHIVO + ".pdf", ref pdfBytes);
                // Assigned before the check, so a failed read leaves VDOC_TRIB_PDF_RET null.
                oCabeceraRet.VDOC_TRIB_PDF_RET = pdfBytes;
                if (!bRequest)
                {
                    throw new InvalidOperationException("Error al convertir archivo PDF a bytes");
                }
                bRequest = true;
            }
            catch (Exception ex)
            {
                bRequest = false;
                ClsLog.Debug(ex.ToString());
            }
            return bRequest;

        }


        public bool GenerarCodigoQR_RET(FAC_CABECERA_RET_BE oCabeceraRET, FAC_PARAMETROS oParametros)
        {
            bool bRetorno = false;
            try
            {
                BarcodeWriter write = new BarcodeWriter();
                write.Format = ZXing.BarcodeFormat.QR_CODE;

                BitmapRenderer bitmapRenderer = new BitmapRenderer();
                bRetorno = true;
                ClsLog.Debug(bRetorno.ToString());
            }
            catch (Exception ex)
            {
                bRetorno = false;
                ClsLog.Debug(ex.ToString());
                ex.ToString();
            }
            return bRetorno;
        }

        /// <summary>
        /// Retention HTML render. Unlike the invoice and guide renders, FechaEmision is filled from
        /// the header's FEC_EMIS, and the objects go under objCabRet and objListDetRet. The
        /// template name comes from VNombreTemplatePdfRet, with no fallback.
        /// </summary>
        public bool GeneraContenidoPDF_RET(FAC_CABECERA_RET_BE oCabeceraRET, List<FAC_DET_CABECERA_RET_BE> oDetallesRET, FAC_PARAMETROS oParametros, ref string pContenidoHTML)
        {
            bool bRetorno = false;
            string sPlantillaPDF = oParametros.VNombreTemplatePdfRet;
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            try
            {
                VelocityContext context = new VelocityContext();

                


                string sFechaEmision = "";
                sFechaEmision = oCabeceraRET.FEC_EMIS;
                context.Put("FechaEmision", sFechaEmision);
                context.Put("UBLVERSIONID", "2.0");
                context.Put("CUSTOMIZATIONID", "1.0");

                context.Put("objCabRet", oCabeceraRET);
                context.Put("objListDetRet", oDetallesRET);
                StringWriter writer = new StringWriter();
                VelocityEngine vltEngine = new VelocityEngine();

                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);
                vltEngine.GetTemplate(sPlantillaPDF).Merge(context, writer);
                pContenidoHTML = writer.GetStringBuilder().ToString().Trim();

                bRetorno = true;


            }
            catch (Exception ex)
            {
                ClsLog.Debug("Fallo plnatilla pdf con velocity ");
                ClsLog.Debug(ex.ToString());
                ex.ToString();
                bRetorno = false;
            }
            return bRetorno;
        }
    }
}
