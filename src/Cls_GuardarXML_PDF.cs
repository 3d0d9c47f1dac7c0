/*
 * Builds dated folder paths for document files and writes the headers' XML and PDF content into
 * them. Each Generar method gets a root folder from ObtenerRutaXML_PDF_DA. It then nests a RUC
 * folder (NUM_RUC_EMIS, or NUM_RUC_REM for FAC_CABECERA_GUIA_REMISION), then year, month and day
 * folders taken from FEC_EMIS, creating any that are missing, and hands file paths back through
 * ref parameters. The Guardar methods take those paths and write through CrearXML and CrearPDF.
 * Outgoing XML and PDF are written once and kept, while a reply XML is replaced on every save.
 * Every public method catches its own exceptions and reports failure only as a false result.
 */
using GARTALIO_BE;
using GARTALIO_DA;
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ZENDAREL
{
    public class Cls_GuardarXML_PDF
    {
        #region "Ruta Guardar XML Envio y PDF"
        /// <summary>
        /// Returns true once the day folder exists and the paths are set. Example: NombreArchivo
        /// "F001-1" with an emission month of March gives root\RUC\year\3\day\F001-1.XML, because
        /// month and day are not zero-padded. If any step throws, neither ref parameter is changed.
        /// </summary>
        public bool GenerarRutaXMLEnvio_PDF(FAC_CABECERA oCabecera, string NombreArchivo, ref string rutaXMLEnvio, ref string rutaPDF)
        {
            bool result = false;
            ClsTablasSecundarias_DA oClsTablasSecundarias_DA = new ClsTablasSecundarias_DA();

            try
            {
                string rutaXMLPDF = string.Empty;
                System.Data.DataTable dt = new System.Data.DataTable();
                // Every path below is rooted at the folder this call returns in rutaXMLPDF. If the
                // call throws, the catch returns false before any folder is created.
                oClsTablasSecundarias_DA.ObtenerRutaXML_PDF_DA(ref dt, ref rutaXMLPDF);
                string rucEmpresaEmisora, rutaCarpetaRuc = string.Empty;
                rucEmpresaEmisora = oCabecera.NUM_RUC_EMIS;
                // Path.Combine throws on a null NUM_RUC_EMIS, which ends in false like any other
                // error here.
                rutaCarpetaRuc = Path.Combine(rutaXMLPDF, rucEmpresaEmisora);
                if (!Directory.Exists(rutaCarpetaRuc))
                {
                    Directory.CreateDirectory(rutaCarpetaRuc);
                }

                // Convert.ToDateTime is applied to FEC_EMIS once per level. A value it cannot
                // convert throws at this first use, after the RUC folder may already have been
                // created.
                string rutaCarpetaAnho = Path.Combine(rutaCarpetaRuc, Convert.ToDateTime(oCabecera.FEC_EMIS).Year.ToString());
                if (!Directory.Exists(rutaCarpetaAnho))
                {
                    Directory.CreateDirectory(rutaCarpetaAnho);
                }
                // The number is written without padding, so month 3 gives folder "3", and by name
                // it sorts after "12".
                string rutaCarpetaMes = Path.Combine(rutaCarpetaAnho, Convert.ToDateTime(oCabecera.FEC_EMIS).Month.ToString());
                if (!Directory.Exists(rutaCarpetaMes))
                {
                    Directory.CreateDirectory(rutaCarpetaMes);
                }

                string rutaCarpetaDia = Path.Combine(rutaCarpetaMes, Convert.ToDateTime(oCabecera.FEC_EMIS).Day.ToString());
                if (!Directory.Exists(rutaCarpetaDia))
                {
                    Directory.CreateDirectory(rutaCarpetaDia);
                }

                 // All three branches name the XML the same way. Only the last one also sets
                 // rutaPDF, so a header with COD_IDEN_CB "C" or COD_IDEN_RD "RC" leaves rutaPDF
                 // exactly as the caller passed it.
                 if (oCabecera.COD_IDEN_CB == "C")
                {
                    rutaXMLEnvio = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                }
                else if (oCabecera.COD_IDEN_RD == "RC")
                {
                    rutaXMLEnvio = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                }
                else
                {
                    rutaXMLEnvio = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                    rutaPDF = Path.Combine(rutaCarpetaDia, NombreArchivo + ".PDF");
                }

                result = true;
            }
            catch (Exception ex)
            {
                // Any IO or conversion error lands here. Folders created before the failure stay
                // on disk.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Uses the same root lookup and folder layout as GenerarRutaXMLEnvio_PDF, but the RUC
        /// folder comes from NUM_RUC_REM and both paths are always set.
        /// </summary>
        public bool GenerarRutaXML_GuiaRemision_Envio_PDF(FAC_CABECERA_GUIA_REMISION oCabecera, string NombreArchivo, ref string rutaXMLEnvio, ref string rutaPDF)
        {
            bool result = false;
            ClsTablasSecundarias_DA oClsTablasSecundarias_DA = new ClsTablasSecundarias_DA();
            try
            {
                string rutaXMLPDF = string.Empty;
                System.Data.DataTable dt = new System.Data.DataTable();
                oClsTablasSecundarias_DA.ObtenerRutaXML_PDF_DA(ref dt, ref rutaXMLPDF);
                string rucEmpresaEmisora, rutaCarpetaRuc = string.Empty;
                rucEmpresaEmisora = oCabecera.NUM_RUC_REM;
                rutaCarpetaRuc = Path.Combine(rutaXMLPDF, rucEmpresaEmisora);
                if (!Directory.Exists(rutaCarpetaRuc))
                {
                    Directory.CreateDirectory(rutaCarpetaRuc);
                }

                string rutaCarpetaAnho = Path.Combine(rutaCarpetaRuc, Convert.ToDateTime(oCabecera.FEC_EMIS).Year.ToString());
                if (!Directory.Exists(rutaCarpetaAnho))
                {
                    Directory.CreateDirectory(rutaCarpetaAnho);
                }
                string rutaCarpetaMes = Path.Combine(rutaCarpetaAnho, Convert.ToDateTime(oCabecera.FEC_EMIS).Month.ToString());
                if (!Directory.Exists(rutaCarpetaMes))
                {
                    Directory.CreateDirectory(rutaCarpetaMes);
                }

                string rutaCarpetaDia = Path.Combine(rutaCarpetaMes, Convert.ToDateTime(oCabecera.FEC_EMIS).Day.ToString());
                if (!Directory.Exists(rutaCarpetaDia))
                {
                    Directory.CreateDirectory(rutaCarpetaDia);
                }
                
                    rutaXMLEnvio = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                // When both TXT_SERIE_BAJA and TXT_SERIE_CORRELATIVO_BAJA are filled, the XML name
                // gets a "-A" suffix. For example, "T001-5" becomes T001-5-A.XML, while the PDF
                // below keeps the plain name T001-5.PDF.
                if (!string.IsNullOrEmpty(oCabecera.TXT_SERIE_BAJA) && !string.IsNullOrEmpty(oCabecera.TXT_SERIE_CORRELATIVO_BAJA)) {
                    rutaXMLEnvio = Path.Combine(rutaCarpetaDia, NombreArchivo + "-A" + ".XML");
                }
                
                    rutaPDF = Path.Combine(rutaCarpetaDia, NombreArchivo + ".PDF");

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Existing files are never overwritten: if the XML or PDF is already on disk, the stored
        /// copy wins. The method returns false when CrearXML or CrearPDF fail.
        /// </summary>
        public bool GuardarXMLEnvio_PDF(FAC_CABECERA oCabecera, string rutaXMLEnvio, string rutaPDF)
        {
            bool result = false;
            try
            {
                //Guardar XML Envio
                if (oCabecera.DOC_TRIB_XML_ENVIO != "" && oCabecera.DOC_TRIB_XML_ENVIO != null)
                {
                    // File.Exists is tested first, so CrearXML runs only when the file is missing.
                    // A false result becomes an exception that the catch maps to false, so the PDF
                    // step is skipped after a failed XML write.
                    if (!File.Exists(rutaXMLEnvio) && !CrearXML(oCabecera.DOC_TRIB_XML_ENVIO, rutaXMLEnvio))
                    {
                        throw new IOException("No se guardo el xml " + rutaXMLEnvio);
                    }
                }

                //Guardar PDF
                if (oCabecera.DOC_TRIB_PDF != null && oCabecera.DOC_TRIB_PDF.Length > 0)
                {
                    // A null or zero-length DOC_TRIB_PDF skips this step and still counts as
                    // success, as an empty DOC_TRIB_XML_ENVIO does above.
                    if (!File.Exists(rutaPDF) && !CrearPDF(oCabecera.DOC_TRIB_PDF, rutaPDF))
                    {
                        throw new IOException("No se guardo el pdf " + rutaPDF);
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Applies the same keep-existing and skip-empty steps as GuardarXMLEnvio_PDF to a guide
        /// header, normally with paths from GenerarRutaXML_GuiaRemision_Envio_PDF.
        /// </summary>
        public bool GuardarXML_GuiaRemision_Envio_PDF(FAC_CABECERA_GUIA_REMISION oCabecera, string rutaXMLEnvio, string rutaPDF)
        {
            bool result = false;
            try
            {
                //Guardar XML Envio
                if (oCabecera.DOC_TRIB_XML_ENVIO != "" && oCabecera.DOC_TRIB_XML_ENVIO != null)
                {
                    if (!File.Exists(rutaXMLEnvio) && !CrearXML(oCabecera.DOC_TRIB_XML_ENVIO, rutaXMLEnvio))
                    {
                        throw new IOException("No se guardo el xml " + rutaXMLEnvio);
                    }
                }

                //Guardar PDF
                if (oCabecera.DOC_TRIB_PDF != null && oCabecera.DOC_TRIB_PDF.Length > 0)
                {
                    if (!File.Exists(rutaPDF) && !CrearPDF(oCabecera.DOC_TRIB_PDF, rutaPDF))
                    {
                        throw new IOException("No se guardo el pdf " + rutaPDF);
                    }
                }
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
           
        }
        #endregion

        #region "Ruta Guardar XML Respuesta"

        /// <summary>
        /// Uses the same root lookup and folder layout as GenerarRutaXMLEnvio_PDF, and every branch
        /// yields NombreArchivo plus .XML in the day folder. Given the same name as the outgoing
        /// document, the two paths are identical, so only the name the caller passes keeps the
        /// reply apart from the sent XML.
        /// </summary>
        public bool GenerarRutaXML_Respuesta(FAC_CABECERA oCabecera, string NombreArchivo, ref string rutaXMLRespuesta)
        {
            bool result = false;
            ClsTablasSecundarias_DA oClsTablasSecundarias_DA = new ClsTablasSecundarias_DA();
            try
            {
                string rutaXMLPDF = string.Empty;
                System.Data.DataTable dt = new System.Data.DataTable();
                oClsTablasSecundarias_DA.ObtenerRutaXML_PDF_DA(ref dt, ref rutaXMLPDF);
                string rucEmpresaEmisora, rutaCarpetaRuc = string.Empty;
                rucEmpresaEmisora = oCabecera.NUM_RUC_EMIS;
                rutaCarpetaRuc = Path.Combine(rutaXMLPDF, rucEmpresaEmisora);
                if (!Directory.Exists(rutaCarpetaRuc))
                {
                    Directory.CreateDirectory(rutaCarpetaRuc);
                }

                string rutaCarpetaAnho = Path.Combine(rutaCarpetaRuc, Convert.ToDateTime(oCabecera.FEC_EMIS).Year.ToString());
                if (!Directory.Exists(rutaCarpetaAnho))
                {
                    Directory.CreateDirectory(rutaCarpetaAnho);
                }
                string rutaCarpetaMes = Path.Combine(rutaCarpetaAnho, Convert.ToDateTime(oCabecera.FEC_EMIS).Month.ToString());
                if (!Directory.Exists(rutaCarpetaMes))
                {
                    Directory.CreateDirectory(rutaCarpetaMes);
                }

                string rutaCarpetaDia = Path.Combine(rutaCarpetaMes, Convert.ToDateTime(oCabecera.FEC_EMIS).Day.ToString());
                if (!Directory.Exists(rutaCarpetaDia))
                {
                    Directory.CreateDirectory(rutaCarpetaDia);
                }

                if (oCabecera.COD_IDEN_CB == "C")
                {
                    rutaXMLRespuesta = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                }
                else if (oCabecera.COD_IDEN_RD == "RC")
                {
                    rutaXMLRespuesta = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                }
                else
                {
                    rutaXMLRespuesta = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");
                }

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Guide reply path: the RUC folder comes from NUM_RUC_REM, and unlike the outgoing guide
        /// XML, no "-A" suffix is ever added.
        /// </summary>
        public bool GenerarRutaXML_GuiaRemision_Respuesta(FAC_CABECERA_GUIA_REMISION oCabecera, string NombreArchivo, ref string rutaXMLRespuesta)
        {
            bool result = false;
            ClsTablasSecundarias_DA oClsTablasSecundarias_DA = new ClsTablasSecundarias_DA();
            try
            {
                string rutaXMLPDF = string.Empty;
                System.Data.DataTable dt = new System.Data.DataTable();
                oClsTablasSecundarias_DA.ObtenerRutaXML_PDF_DA(ref dt, ref rutaXMLPDF);
                string rucEmpresaEmisora, rutaCarpetaRuc = string.Empty;
                rucEmpresaEmisora = oCabecera.NUM_RUC_REM;
                rutaCarpetaRuc = Path.Combine(rutaXMLPDF, rucEmpresaEmisora);
                if (!Directory.Exists(rutaCarpetaRuc))
                {
                    Directory.CreateDirectory(rutaCarpetaRuc);
                }

                string rutaCarpetaAnho = Path.Combine(rutaCarpetaRuc, Convert.ToDateTime(oCabecera.FEC_EMIS).Year.ToString());
                if (!Directory.Exists(rutaCarpetaAnho))
                {
                    Directory.CreateDirectory(rutaCarpetaAnho);
                }
                string rutaCarpetaMes = Path.Combine(rutaCarpetaAnho, Convert.ToDateTime(oCabecera.FEC_EMIS).Month.ToString());
                if (!Directory.Exists(rutaCarpetaMes))
                {
                    Directory.CreateDirectory(rutaCarpetaMes);
                }

                string rutaCarpetaDia = Path.Combine(rutaCarpetaMes, Convert.ToDateTime(oCabecera.FEC_EMIS).Day.ToString());
                if (!Directory.Exists(rutaCarpetaDia))
                {
                    Directory.CreateDirectory(rutaCarpetaDia);
                }
               
                    rutaXMLRespuesta = Path.Combine(rutaCarpetaDia, NombreArchivo + ".XML");

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
            
        }

        /// <summary>
        /// Unlike the outgoing files, the reply is always replaced, rewritten indented. The new reply
        /// is written beside the old one first, so a reply that fails to parse or write leaves the
        /// stored one in place and returns false. A null or empty reply leaves any existing file
        /// untouched and still returns true.
        /// </summary>
        public bool GuardarXMLRespuesta(FAC_CABECERA oCabecera, string rutaXMLRespuesta)
        {
            bool result = false;
            try
            {
                //Guardar XML Respuesta
                if (oCabecera.DOC_TRIB_XML_RPTA != "" && oCabecera.DOC_TRIB_XML_RPTA != null)
                {
                    if (File.Exists(rutaXMLRespuesta))
                    {
                        // The temporary file is the target name plus .tmp in the same folder. A
                        // leftover one from an earlier failed run is simply overwritten by
                        // CrearXML.
                        if (!CrearXML(oCabecera.DOC_TRIB_XML_RPTA, rutaXMLRespuesta + ".tmp", true))
                        {
                            throw new IOException("No se guardo la respuesta " + rutaXMLRespuesta);
                        }
                        // The old file is deleted first because File.Move throws when the
                        // destination already exists.
                        File.Delete(rutaXMLRespuesta);
                        File.Move(rutaXMLRespuesta + ".tmp", rutaXMLRespuesta);
                    }
                    else if (!CrearXML(oCabecera.DOC_TRIB_XML_RPTA, rutaXMLRespuesta, true))
                    {
                        throw new IOException("No se guardo la respuesta " + rutaXMLRespuesta);
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Uses the same temporary-file replacement as GuardarXMLRespuesta, applied to a guide
        /// header's DOC_TRIB_XML_RPTA.
        /// </summary>
        public bool GuardarXML_GuiaRemision_Respuesta(FAC_CABECERA_GUIA_REMISION oCabecera, string rutaXMLRespuesta)
        {
            bool result = false;
            try
            {
                //Guardar XML Respuesta
                if (oCabecera.DOC_TRIB_XML_RPTA != "" && oCabecera.DOC_TRIB_XML_RPTA != null)
                {
                    if (File.Exists(rutaXMLRespuesta))
                    {
                        if (!CrearXML(oCabecera.DOC_TRIB_XML_RPTA, rutaXMLRespuesta + ".tmp", true))
                        {
                            throw new IOException("No se guardo la respuesta " + rutaXMLRespuesta);
                        }
                        File.Delete(rutaXMLRespuesta);
                        File.Move(rutaXMLRespuesta + ".tmp", rutaXMLRespuesta);
                    }
                    else if (!CrearXML(oCabecera.DOC_TRIB_XML_RPTA, rutaXMLRespuesta, true))
                    {
                        throw new IOException("No se guardo la respuesta " + rutaXMLRespuesta);
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        #endregion

        #region "AUXILIARES"
        /// <summary>
        /// Parses the content before creating the file, so invalid XML returns false without
        /// leaving a file behind. Output is UTF-8, the encoding the documents and replies declare.
        /// </summary>
        public static bool CrearXML(string sContenidoXML, string sRutaXML, bool indentado = false)
        {
            bool bRpta = false;

            try
            {
                XmlDocument documento = new XmlDocument();
                // Keeping whitespace nodes means that, without indentado, the file reproduces the
                // spacing between elements that the input text had.
                documento.PreserveWhitespace = true;
                documento.LoadXml(sContenidoXML);
                // XmlTextWriter creates the file or truncates an existing one at sRutaXML.
                // Encoding.UTF8 places a byte-order mark at its start.
                using (XmlTextWriter writer = new XmlTextWriter(sRutaXML, Encoding.UTF8))
                {
                    //formato indentado
                    if (indentado)
                    {
                        writer.Formatting = Formatting.Indented;
                    }
                    documento.WriteTo(writer);
                    writer.Close();
                }
                bRpta = true;
            }
            catch (Exception ex)
            {
                // Parse errors, a missing folder or a locked file all end here as false. Nothing
                // is logged, unlike in CrearPDF.
                bRpta = false;
            }
            return bRpta;
        }

		/// <summary>
		/// Writes the bytes unchanged, and FileMode.Create replaces any file already at rutaPDF. A
		/// null array throws and, like any other failure, is logged through ClsLog.Debug and
		/// returns false.
		/// </summary>
		public static bool CrearPDF(byte[] documentPDF, string rutaPDF)
		{
			bool result = false;
			try
			{
				FileStream stream = new FileStream(rutaPDF, FileMode.Create);
				stream.Write(documentPDF, 0, documentPDF.Length);
				stream.Close();
				result = true;
			}
			catch (Exception e)
			{
                ClsLog.Debug(e.Message);
                result = false;
			}
			return result;
		}
        #endregion
    }
}
