/*
 * Turns response documents stored on document headers into status codes and saves them, and
 * follows up daily summaries and cancellation (baja) tickets. The three UpdateCabeceraRptaSunat
 * methods parse the response XML into a DataSet, copy identifiers and timestamps, map the numeric
 * response code onto COD_ESTD_SUNAT, EST_PROCESO and TXT_RESP, and hand the header to a
 * GARTALIO_DA.ClsCpe_Cabecera_DA update. When a code or ticket leaves the outcome open, the code
 * asks Cls_Consultas_Api.ObtenerEstadoComprobante for the document's current state and sets states
 * from its estadoCp answer. Summary work runs in order: a summary header is inserted and linked to
 * its detail numbers, and CosultarTicket_Resum_Util later queries pending tickets and updates each
 * detail. Most public methods catch their own exceptions and report success only as a bool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using GARTALIO_BE;
using System.Security.Cryptography;
using System.IO.Compression;
using log4net;
using GARTALIO_APIs;
using System.Linq;
using GARTALIO_BE_Apis;
using System.Globalization;

namespace ZENDAREL
{
    /// <summary>
    /// Holds no state apart from one data-access instance, and most methods create their own
    /// ClsCpe_Cabecera_DA per call. An instance can therefore be created freely, as
    /// CosultarTicket_Resum_Util does for each summary it processes.
    /// </summary>
    public class ClsUtil_Class
    {
        /// <summary>
        /// Used only by UpdateCabeceraRptaSunat_BL. InsertarResumenDiarioYActualizacionDetalles
        /// declares a local with the same name, so it does not touch this field.
        /// </summary>
        private GARTALIO_DA.ClsCpe_Cabecera_DA _dataRegistro;
        public ClsUtil_Class()
        {
            _dataRegistro = new GARTALIO_DA.ClsCpe_Cabecera_DA();
        }

        #region return boolean
        /// <summary>
        /// Reads the response XML in ocabecera.DOC_TRIB_XML_RPTA, fills the header's ticket, dates
        /// and response code, derives the three state fields and writes the header through
        /// _dataRegistro keyed by NUM_CPE. Returns false when ocabecera is null, when the XML field
        /// is null, or when anything outside the inner parse block throws, such as a null
        /// COD_RPTA_ENV_SUNAT or a failing update. In those cases the update call is either never
        /// reached or is the step that threw. Parse errors inside the inner block are swallowed,
        /// and classification goes on with whatever code the header already holds.
        /// </summary>
        public bool UpdateCabeceraRptaSunat_BL(ref GARTALIO_BE.FAC_CABECERA ocabecera)
        {
            bool bln = false;
            // Set when the response carries notes, and it chooses 103 over 102 for a zero code.
            // Several rules below touch it in turn, so its final value comes from the last rule
            // that applies.
            bool flagNote = false;

            try
            {
                if (ocabecera != null)
                {
                    if (ocabecera.DOC_TRIB_XML_RPTA != null)
                    {
                        System.Data.DataSet ods = new System.Data.DataSet();
                        try
                        {
                            // Namespaces that InferXmlSchema excludes from schema inference: the
                            // UBL ApplicationResponse, aggregate, basic and extension component
                            // namespaces, plus XML digital signature.
                            System.String[] namespacesIgnorados = { "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" ,
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                                "http://www.w3.org/2000/09/xmldsig#",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"
                            };
                            // Two passes over the same string. InferXmlSchema builds the schema
                            // with the listed namespaces excluded, then ReadXml in InferSchema
                            // mode loads the rows and extends that schema from the data. The
                            // lookups that follow address tables by element name, so
                            // ApplicationResponse and Response must come out as tables. A missing
                            // or empty table throws and lands in the empty catch below.
                            ods.InferXmlSchema(new System.IO.StringReader(ocabecera.DOC_TRIB_XML_RPTA), namespacesIgnorados);
                            ods.ReadXml(new System.IO.StringReader(ocabecera.DOC_TRIB_XML_RPTA), XmlReadMode.InferSchema);
                            if (ods != null)
                            {
                                // Only row 0 of each table is read, so a second response element
                                // would be ignored.
                                ocabecera.TICKET_ID_RECEP_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ID"].ToString();
                                // Only the letter Z is removed, so a date with a Z suffix keeps
                                // just its date part. Any other offset text would stay in the
                                // stored value.
                                ocabecera.FEC_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString().Replace("Z", "");
                                // Keeps the first eight characters (hh:mm:ss), so 10:15:30.5
                                // becomes 10:15:30. A shorter value makes Substring throw, which
                                // skips the rest of this block and leaves the response code as it
                                // was.
                                ocabecera.HOR_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString().Substring(0, 8);

                                //cadena 2021-11-30Z 06:00:26

                                ocabecera.FEC_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseDate"].ToString().Substring(0, 10) + "T" + ods.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                                // The generation stamp above joins the first ten characters of
                                // ResponseDate and the first eight of ResponseTime with a T,
                                // giving yyyy-MM-ddThh:mm:ss. This time field repeats the same
                                // eight characters on their own.
                                ocabecera.HOR_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);

                                // Description is cut to its last 17 characters because both texts
                                // compared later are exactly 17 long: CON OBSERVACIONES, and " ha
                                // sido ACEPTADA" with its leading space. Math.Max leaves a shorter
                                // text whole, and a DBNull description becomes an empty string.
                                string mensajeRespuesta = ods.Tables["Response"].Rows[0]["Description"].ToString();
                                if (mensajeRespuesta != null && mensajeRespuesta != "")
                                    mensajeRespuesta = mensajeRespuesta.Substring(Math.Max(0, mensajeRespuesta.Length - 17));

                                try
                                {
                                    // A header that already holds 666 keeps that code, so the XML
                                    // code is not read and the 666 branch below applies. Otherwise
                                    // ResponseCode is preferred and Response_Id is the fallback
                                    // column. If neither column exists, the previous code stays.
                                    // Errors here are swallowed so that the note handling still
                                    // runs.
                                    if (ocabecera.COD_RPTA_ENV_SUNAT != "666") //cuando viajo el zip, el metodo devuelve cod 666 -> comprometido 
                                    {
                                        if (ods.Tables["Response"].Columns.Contains("ResponseCode"))
                                        {
                                            ocabecera.COD_RPTA_ENV_SUNAT = ods.Tables["Response"].Rows[0]["ResponseCode"].ToString();
                                        }
                                        else if (ods.Tables["Response"].Columns.Contains("Response_Id"))
                                        {
                                            ocabecera.COD_RPTA_ENV_SUNAT = ods.Tables["Response"].Rows[0]["Response_Id"].ToString();
                                        }
                                    }
                                }
                                catch (Exception) { }


                                // Any row in a Note table marks observations. The one exception is
                                // exactly two note rows where a row's first column equals the
                                // fixed demo text, which clears the flag again. With one or three
                                // rows, that text has no effect.
                                if (ods.Tables.Contains("Note"))
                                {
                                    if (ods.Tables["Note"].Rows.Count > 0)
                                        flagNote = true;   //error 2324 devolviendo siempre observaciones 

                                    if (ods.Tables["Note"].Rows.Count == 2)
                                    {
                                        foreach (DataRow item in ods.Tables["Note"].Rows)
                                        {
                                            if (item[0].ToString() == "Nubefact DEMO")
                                            {
                                                flagNote = false;
                                                break;
                                            }
                                        }
                                    }

                                }

                                // A Note column on ApplicationResponse itself sets the flag,
                                // regardless of the demo exception above.
                                if (ods.Tables["ApplicationResponse"].Columns.Contains("Note"))
                                {
                                    flagNote = true;
                                }

                                // For code 0 the description suffix has the last word. CON
                                // OBSERVACIONES forces the flag on, the accepted text forces it
                                // off, and any other suffix keeps the note-based value.
                                if (ocabecera.COD_RPTA_ENV_SUNAT == "0")
                                {
                                    if (mensajeRespuesta == "CON OBSERVACIONES")
                                    {
                                        flagNote = true;
                                    }
                                    else if (mensajeRespuesta == " ha sido ACEPTADA") { flagNote = false; }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        //error cyp
                        ocabecera.COD_RPTA_ENV_SUNAT = ocabecera.COD_RPTA_ENV_SUNAT.Replace("soap-env:Server.", "");

                        //si es mayor a 2,000 el CPE es "Rechazado".
                        //En caso contrario, es un estado pendiente intentable 

                        int num = 0;
                        // The Replace just above strips a soap-env:Server. prefix, so
                        // soap-env:Server.0100 becomes 0100 and parses as 100. A null code makes
                        // Replace throw, and the method returns false. The ladder below tests the
                        // string 0 first, so a code such as 00 parses to 0 but fails that test and
                        // falls into the pending range below 2000.
                        if (int.TryParse(ocabecera.COD_RPTA_ENV_SUNAT, out num))
                        {
                            // The flag built above picks 103 over 102 for this code.
                            if (ocabecera.COD_RPTA_ENV_SUNAT == "0")
                            {
                                if (flagNote)
                                {
                                    ocabecera.COD_ESTD_SUNAT = "103";  //aceptado con observaciones
                                }
                                else
                                {
                                    ocabecera.COD_ESTD_SUNAT = "102"; //aceptado   
                                }
                                ocabecera.EST_PROCESO = "01"; //Finalizado
                                ocabecera.TXT_RESP = "2"; //devuelto correctamente 

                            }
                            else if (num == 666 || num == 1)  // anteriormente era 666, pero se habilito la opcion 1 para este caso
                            {
                                // 666 and 1 are checked before the general range below 2000, which
                                // would otherwise leave them pending. Here they end final with
                                // 104.
                                ocabecera.COD_ESTD_SUNAT = "104"; //rechazado                            
                                ocabecera.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabecera.TXT_RESP = "2"; //devuelto correctamente 
                            }
                            else if (num < 2000)
                            {
                                // Remaining codes below 2000, including negatives and forms such
                                // as 00, stay pending for another attempt. For example, 98 gives
                                // 101, 02 and 1. The two special codes handled next are the
                                // exceptions.
                                ocabecera.COD_ESTD_SUNAT = "101"; //Pediente de Enviar 
                                ocabecera.EST_PROCESO = "02"; //Pendiente
                                ocabecera.TXT_RESP = "1";  //Obsoleto: RESULTADO DE DEVOLUCION CORRECTO DE LA BATERIA 
                                                           //Nota: Se usa para el caso que el mensaje se envio correctamente a SUNAT pero no existe respuesta de BD.
                                                           //Comprobante en estado rechazado por error 1032 repreentar directamente
                                if (num == 1032)
                                {
                                    // 1032 overwrites the pending values just set with a final
                                    // 104, 01 and 2.
                                    ocabecera.COD_ESTD_SUNAT = "104"; //rechazado                            
                                    ocabecera.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                    ocabecera.TXT_RESP = "2"; //devuelto correctamente 
                                }
                                if (num == 1033)
                                {
                                    // For 1033 the pending values stay unless the integrated query
                                    // answers with a known state. ConsultaIntegradaSunat then
                                    // overwrites the state fields on the same object before the
                                    // single update call below writes them. If the query throws,
                                    // the outer catch returns false and nothing is written.
                                    ConsultaIntegradaSunat(ocabecera);
                                }
                            }
                            else if (num >= 2000 && num <= 3999)
                            {
                                // 2000 to 3999 inclusive is final. For example, 2800 gives 104, 01
                                // and 2.
                                ocabecera.COD_ESTD_SUNAT = "104"; //rechazado                            
                                ocabecera.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabecera.TXT_RESP = "2"; //devuelto correctamente 
                            }
                            else
                            {
                                // 4000 and above land here. For example, 4252 gives 103, 01 and 2.
                                ocabecera.COD_ESTD_SUNAT = "103"; //Aceptado con errores                            
                                ocabecera.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabecera.TXT_RESP = "2"; //devuelto correctamente 
                            }

                            // One update call covers every numeric branch, keyed by the header's
                            // own NUM_CPE. The header is passed by ref, so whatever the data layer
                            // does to it is what the caller sees.
                            _dataRegistro.UpdateCabeceraRptaSunat_DA(ref ocabecera, ocabecera.NUM_CPE);
                        }
                        else if (ocabecera.COD_RPTA_ENV_SUNAT == "1033")//error cpe repetido, enviado ya aceptado
                        {
                            ocabecera.COD_ESTD_SUNAT = "102"; //aceptado 
                            ocabecera.EST_PROCESO = "01"; //Finalizado
                            ocabecera.TXT_RESP = "2"; //devuelto correctamente
                            ocabecera.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                            _dataRegistro.UpdateCabeceraRptaSunat2_DA(ref ocabecera, ocabecera.NUM_CPE);  //metodo agregado para actualizar estados 102

                        }
                        else
                        {
                            //Ocurrió un error, o se trata de una Baja a enviar, o de una anulacion de Factura                            
                            ocabecera.EST_PROCESO = "02"; //Pendiente
                            // Any code that is not a plain integer after the prefix is removed,
                            // including an empty one, leaves the document pending with 101, 02 and
                            // 1. That state is still written.
                            ocabecera.COD_ESTD_SUNAT = "101"; ////Pediente de Enviar 
                            ocabecera.TXT_RESP = "1";  //Obsoleto: RESULTADO DE DEVOLUCION CORRECTO DE LA BATERIA 
                                                       //Nota: Se usa para el caso que el mensaje se envio correctamente a SUNAT pero no existe respuesta de BD.

                            _dataRegistro.UpdateCabeceraRptaSunat_DA(ref ocabecera, ocabecera.NUM_CPE);
                        }

                        // True means a branch ran and its update call returned without throwing;
                        // the update's own boolean is not consulted.
                        bln = true;
                    }
                    else
                    {
                        // Thrown only to reach the catch below, so a header without response XML
                        // reports false.
                        throw new InvalidOperationException("Error en captura de respuesta");
                    }
                }
            }
            catch (Exception)
            {
                bln = false;
            }

            return bln;

        }

        #endregion

        #region consulta integrada 

        /// <summary>
        /// Queries the document's current state through Cls_Consultas_Api using NUM_RUC_EMIS,
        /// COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO, the issue date and the total, then maps
        /// estadoCp onto the header in memory. It writes nothing to the database and leaves that to
        /// the caller. estadoCp 0 gives 104 and response code 1033, 1 gives 102, and 2 gives 105.
        /// Any other value, a null data part or a failed call leaves the header untouched. A
        /// FEC_EMIS that cannot be converted throws to the caller.
        /// </summary>
        public void ConsultaIntegradaSunat(GARTALIO_BE.FAC_CABECERA ocabecera)
        {

            // Uses the current culture to parse FEC_EMIS, and the query needs dd/MM/yyyy, for
            // example "30/11/2021", whatever the culture's date separator.
            DateTime dateEmis = Convert.ToDateTime(ocabecera.FEC_EMIS);
            String fechaEmis = dateEmis.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            // The total comes from MNT_TOT_decimal, while the summary follow-up converts MNT_TOT
            // itself; both feed the same monto field.
            var response = Cls_Consultas_Api.ObtenerEstadoComprobante(new DocumentoInterface
            {
                numRuc = ocabecera.NUM_RUC_EMIS, //numero de ruc de emisor
                codComp = ocabecera.COD_TIP_CPE, //cod tipo cpe
                numeroSerie = ocabecera.TXT_SERIE, //serie cpe
                numero = ocabecera.TXT_CORRELATIVO, //correlativo cpe
                fechaEmision = fechaEmis,
                monto = ocabecera.MNT_TOT_decimal //cpe mnt total
            });

            if (response.success)
            {
                if (response.data != null)
                {
                    // Each recognised state sets the three state fields and stamps
                    // FEC_GENE_DOC_SUNAT from the local clock as yyyy-MM-dd HH:mm:ss. This stamp
                    // has a space where the one built from the response XML has a T.
                    if (response.data.estadoCp == "0")//el comprobante no existe en sunat 
                    {
                        ocabecera.COD_ESTD_SUNAT = "104"; //rechazado                            
                        ocabecera.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                        ocabecera.TXT_RESP = "2"; //devuelto correctamente 
                        ocabecera.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // The caller has already chosen its branch, so this new code only changes
                        // what the caller's update stores, not which branch ran.
                        ocabecera.COD_RPTA_ENV_SUNAT = "1033"; //agregar este codigo para que coja de forma generica 
                        return;
                    }
                    else if (response.data.estadoCp == "1")//el comprobante existe y esta aceptado 
                    {
                        ocabecera.COD_ESTD_SUNAT = "102"; //aceptado 
                        ocabecera.EST_PROCESO = "01"; //Finalizado
                        ocabecera.TXT_RESP = "2"; //devuelto correctamente
                        ocabecera.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;

                    }
                    else if (response.data.estadoCp == "2")//el comprobante existe y esta anulado 
                    {
                        // State 2 maps to 105, the same value the cancellation follow-up writes
                        // for affected documents.
                        ocabecera.COD_ESTD_SUNAT = "105"; //Anulado por nota de credito  
                        ocabecera.EST_PROCESO = "01"; //Finalizado
                        ocabecera.TXT_RESP = "2"; //devuelto correctamente
                        ocabecera.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return;

                    }
                }
            }
            else
            {
                // A failed query is only logged, and the header keeps the pending values the
                // caller set for code 1033.
                ClsLog.Debug("Ocurrio un problema al consulta integrada Sunat " + response.message);
            }
        }
        #endregion

        #region guia de remision
        /// <summary>
        /// Same response handling for guía headers, with these differences: the reception date
        /// joins date and time with a T, the XML code always replaces the previous one, there is no
        /// demo-note exception and no description check, and there is no special handling for 666,
        /// 1 or 1032. Code 1033 ends as accepted, and pnumcpe rather than a header field keys the
        /// updates. Returns false under the same conditions as UpdateCabeceraRptaSunat_BL.
        /// </summary>
        public bool UpdateCabeceraRptaSunat_GUIAREMISION_BL(ref GARTALIO_BE.FAC_CABECERA_GUIA_REMISION ocabeceraGR, string pnumcpe)
        {
            bool bln = false;
            bool flagNote = false;
            // A data-access object created for this call; the class field is not used here.
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabeceraGR != null)
                {
                    if (ocabeceraGR.DOC_TRIB_XML_RPTA != null)
                    {
                        System.Data.DataSet ods = new System.Data.DataSet();
                        try
                        {
                            System.String[] namespacesIgnorados = { "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" ,
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                                "http://www.w3.org/2000/09/xmldsig#",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"
                            };
                            ods.InferXmlSchema(new System.IO.StringReader(ocabeceraGR.DOC_TRIB_XML_RPTA), namespacesIgnorados);
                            ods.ReadXml(new System.IO.StringReader(ocabeceraGR.DOC_TRIB_XML_RPTA), XmlReadMode.InferSchema);
                            if (ods != null)
                            {
                                ocabeceraGR.TICKET_ID_RECEP_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ID"].ToString();
                                // Reception date and time are combined, so the stored value has
                                // the form yyyy-MM-ddThh:mm:ss once Z is removed.
                                ocabeceraGR.FEC_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString().Replace("Z", "") + "T" + ods.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString().Substring(0, 8);
                                ocabeceraGR.HOR_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString().Substring(0, 8);
                                ocabeceraGR.FEC_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseDate"].ToString().Substring(0, 10) + "T" + ods.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);
                                ocabeceraGR.HOR_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString().Substring(0, 8);

                                // With no 666 guard, any ResponseCode or Response_Id in the XML
                                // replaces the header's previous code.
                                if (ods.Tables["Response"].Columns.Contains("ResponseCode"))
                                {
                                    ocabeceraGR.COD_RPTA_ENV_SUNAT = ods.Tables["Response"].Rows[0]["ResponseCode"].ToString();
                                }
                                else if (ods.Tables["Response"].Columns.Contains("Response_Id"))
                                {
                                    ocabeceraGR.COD_RPTA_ENV_SUNAT = ods.Tables["Response"].Rows[0]["Response_Id"].ToString();
                                }

                                if (ods.Tables.Contains("Note"))
                                {
                                    if (ods.Tables["Note"].Rows.Count > 0)
                                        flagNote = true;   //error 2324 devolviendo siempre observaciones 
                                }
                                if (ods.Tables["ApplicationResponse"].Columns.Contains("Note"))
                                {
                                    flagNote = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        //error cyp
                        ocabeceraGR.COD_RPTA_ENV_SUNAT = ocabeceraGR.COD_RPTA_ENV_SUNAT.Replace("soap-env:Server.", "");

                        //si es mayor a 2,000 el CPE es "Rechazado".
                        //En caso contrario, es un estado pendiente intentable 

                        int num = 0;
                        // The ladder works as follows. The string 0 is accepted, codes below 2000
                        // are pending, 2000 to 3999 are rejected, and codes above 3999 are
                        // accepted with errors. Code 1033 is then checked separately and replaces
                        // whatever the ladder set.
                        if (int.TryParse(ocabeceraGR.COD_RPTA_ENV_SUNAT, out num))
                        {
                            if (ocabeceraGR.COD_RPTA_ENV_SUNAT == "0")
                            {
                                if (flagNote)
                                {
                                    ocabeceraGR.COD_ESTD_SUNAT = "103";  //aceptado con observaciones
                                }
                                else
                                {
                                    ocabeceraGR.COD_ESTD_SUNAT = "102"; //aceptado   
                                }
                                ocabeceraGR.EST_PROCESO = "01"; //Finalizado
                                ocabeceraGR.TXT_RESP = "2"; //devuelto correctamente 

                            }
                            else if (num < 2000)
                            {
                                ocabeceraGR.COD_ESTD_SUNAT = "101"; //Pediente de Enviar 
                                ocabeceraGR.EST_PROCESO = "02"; //Pendiente
                                ocabeceraGR.TXT_RESP = "1";  //Obsoleto: RESULTADO DE DEVOLUCION CORRECTO DE LA BATERIA 
                                                             //Nota: Se usa para el caso que el mensaje se envio correctamente a SUNAT pero no existe respuesta de BD.
                            }
                            else if (num >= 2000 && num <= 3999)
                            {
                                ocabeceraGR.COD_ESTD_SUNAT = "104"; //rechazado                            
                                ocabeceraGR.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabeceraGR.TXT_RESP = "2"; //devuelto correctamente 
                            }
                            else
                            {
                                ocabeceraGR.COD_ESTD_SUNAT = "103"; //Aceptado con errores                            
                                ocabeceraGR.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabeceraGR.TXT_RESP = "2"; //devuelto correctamente 
                            }

                            // 1033 first falls in the pending range below 2000, then is rewritten
                            // here to 102 with a local timestamp before the update, so it is
                            // stored as accepted.
                            if (num == 1033)//error cpe repetido, ya había sido rechazado anteriormente, es necesario chancar a aceptado
                            {
                                ocabeceraGR.COD_ESTD_SUNAT = "102"; //aceptado 
                                ocabeceraGR.EST_PROCESO = "01"; //Finalizado
                                ocabeceraGR.TXT_RESP = "2"; //devuelto correctamente
                                ocabeceraGR.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                objdata.UpdateCabeceraRptaSunat_GUIAREMISION_DA(ref ocabeceraGR, pnumcpe);
                            }
                            else
                            {
                                // For every other numeric code the header is written first. Only
                                // after that, and only when the code is exactly 0, the
                                // cancellation correlative is updated for COD_CLIENTE_EMIS with
                                // TXT_SERIE_BAJA and TXT_CORRELATIVO_BAJA.
                                objdata.UpdateCabeceraRptaSunat_GUIAREMISION_DA(ref ocabeceraGR, pnumcpe);
                                //CORRELATIVO
                                if (ocabeceraGR.COD_RPTA_ENV_SUNAT == "0")    //si aceptado y estamos en baja, actualizamos el correlativo. 
                                {
                                    objdata.UpdateCabeceraRptaSunat_GUIAREMISION_BAJA_DA(
                                        ocabeceraGR.COD_CLIENTE_EMIS,
                                        ocabeceraGR.TXT_SERIE_BAJA,
                                        ocabeceraGR.TXT_CORRELATIVO_BAJA
                                        );
                                }
                            }


                        }
                        else if (ocabeceraGR.COD_RPTA_ENV_SUNAT == "1033")//error cpe repetido, enviado ya aceptado
                        {
                            ocabeceraGR.COD_ESTD_SUNAT = "102"; //aceptado 
                            ocabeceraGR.EST_PROCESO = "01"; //Finalizado
                            ocabeceraGR.TXT_RESP = "2"; //devuelto correctamente
                            ocabeceraGR.FEC_GENE_DOC_SUNAT = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            objdata.UpdateCabeceraRptaSunat_GUIAREMISION_DA(ref ocabeceraGR, pnumcpe);
                        }
                        else
                        {
                            //Ocurrió un error, o se trata de una Baja a enviar, o de una anulacion de Factura                            
                            ocabeceraGR.EST_PROCESO = "02"; //Pendiente
                            // Non-numeric codes leave the guía pending with 101, 02 and 1, and the
                            // header is still written.
                            ocabeceraGR.COD_ESTD_SUNAT = "101"; ////Pediente de Enviar 
                            ocabeceraGR.TXT_RESP = "1";  //Obsoleto: RESULTADO DE DEVOLUCION CORRECTO DE LA BATERIA 
                                                         //Nota: Se usa para el caso que el mensaje se envio correctamente a SUNAT pero no existe respuesta de BD.

                            objdata.UpdateCabeceraRptaSunat_GUIAREMISION_DA(ref ocabeceraGR, pnumcpe);
                        }

                        bln = true;
                    }
                    else
                    {
                        throw new InvalidOperationException("Error en captura de respuesta");
                    }
                }
            }
            catch (Exception)
            {
                bln = false;
            }

            return bln;
        }

        #endregion

        #region retenciones
        /// <summary>
        /// Retention variant. Timestamps are copied as the XML gives them, and only the
        /// ResponseCode column is read; if it is missing, the exception is swallowed and the
        /// previous code stays. Code 0 gives 102 or 103 by the note flag, and 2000 or above gives
        /// 104. Any other number leaves COD_ESTD_SUNAT, EST_PROCESO and TXT_RESP as they were, yet
        /// the header is still written. A non-numeric code sets EST_PROCESO to 02 and TXT_RESP to 1
        /// but leaves COD_ESTD_SUNAT unchanged.
        /// </summary>
        public bool UpdateCabeceraRptaSunat_RET_BL(ref FAC_CABECERA_RET_BE ocabeceraRET, string pnumcpe)
        {
            bool bln = false;
            bool flagNote = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabeceraRET != null)
                {
                    if (ocabeceraRET.DOC_TRIB_XML_RPTA_RET != null)
                    {
                        System.Data.DataSet ods = new System.Data.DataSet();
                        try
                        {
                            System.String[] namespacesIgnorados = { "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" ,
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                                "http://www.w3.org/2000/09/xmldsig#",
                                "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"
                            };
                            ods.InferXmlSchema(new System.IO.StringReader(ocabeceraRET.DOC_TRIB_XML_RPTA_RET), namespacesIgnorados);
                            ods.ReadXml(new System.IO.StringReader(ocabeceraRET.DOC_TRIB_XML_RPTA_RET), XmlReadMode.InferSchema);
                            if (ods != null)
                            {
                                ocabeceraRET.TICKET_ID_RECEP_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ID"].ToString();
                                // Values are stored raw, so a date with a Z suffix or a time with
                                // fractions reaches the data layer unchanged.
                                ocabeceraRET.FEC_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueDate"].ToString();
                                ocabeceraRET.HOR_RECEP_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["IssueTime"].ToString();
                                ocabeceraRET.FEC_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseDate"].ToString();
                                ocabeceraRET.HOR_GENE_DOC_SUNAT = ods.Tables["ApplicationResponse"].Rows[0]["ResponseTime"].ToString();
                                ocabeceraRET.COD_RPTA_ENV_SUNAT = ods.Tables["Response"].Rows[0]["ResponseCode"].ToString();

                                if (ods.Tables.Contains("Note"))
                                {
                                    if (ods.Tables["Note"].Rows.Count > 0)
                                        flagNote = true;   //error 2324 devolviendo siempre observaciones 
                                }
                                if (ods.Tables["ApplicationResponse"].Columns.Contains("Note"))
                                {
                                    flagNote = true;
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }

                        //error cyp
                        ocabeceraRET.COD_RPTA_ENV_SUNAT = ocabeceraRET.COD_RPTA_ENV_SUNAT.Replace("soap-env:Server.", "");

                        //si es mayor a 2,000 el CPE es "Rechazado".
                        //En caso contrario, es un estado pendiente intentable 

                        int num = 0;
                        if (int.TryParse(ocabeceraRET.COD_RPTA_ENV_SUNAT, out num))
                        {
                            if (ocabeceraRET.COD_RPTA_ENV_SUNAT == "0")
                            {
                                if (flagNote)
                                {
                                    ocabeceraRET.COD_ESTD_SUNAT = "103";  //aceptado con observaciones
                                }
                                else
                                {
                                    ocabeceraRET.COD_ESTD_SUNAT = "102"; //aceptado   
                                }
                                ocabeceraRET.EST_PROCESO = "01"; //Finalizado
                                ocabeceraRET.TXT_RESP = "2"; //devuelto correctamente 

                            }
                            else if (num >= 2000)
                            {
                                ocabeceraRET.COD_ESTD_SUNAT = "104"; //rechazado                            
                                ocabeceraRET.EST_PROCESO = "01"; //Finalizado - ya no hay nada mas que hacer en esta transaccion
                                ocabeceraRET.TXT_RESP = "2"; //devuelto correctamente 
                            }


                            // Written for every numeric code, including codes from 1 to 1999 that
                            // changed no state field above.
                            objdata.UpdateCabeceraRptaSunat_RET_DA(ref ocabeceraRET, pnumcpe);
                        }
                        else
                        {
                            //Ocurrió un error, o se trata de una Baja a enviar, o de una anulacion de Factura                            
                            ocabeceraRET.EST_PROCESO = "02"; //Pendiente                          
                            ocabeceraRET.TXT_RESP = "1";  //Obsoleto: RESULTADO DE DEVOLUCION CORRECTO DE LA BATERIA 
                                                          //Nota: Se usa para el caso que el mensaje se envio correctamente a SUNAT pero no existe respuesta de BD.

                            objdata.UpdateCabeceraRptaSunat_RET_DA(ref ocabeceraRET, pnumcpe);
                        }

                        bln = true;
                    }
                    else
                    {
                        throw new InvalidOperationException("Error en captura de respuesta");
                    }
                }
            }
            catch (Exception ex)
            {
                bln = false;
                ex.ToString();
            }

            return bln;
        }

        #endregion

        #region Bajas --> Resumenes


        /// <summary>
        /// Passes the header and numcpe straight to UpdateticketSunatResumen_DA and returns its
        /// result; a null header or an exception gives false.
        /// </summary>
        public bool ActualizarTicketRespuestaSunat_BL(ref GARTALIO_BE.FAC_CABECERA ocabecera, string numcpe)
        {
            bool bln = false;

            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabecera != null)
                {
                    bln = objdata.UpdateticketSunatResumen_DA(ref ocabecera, numcpe);
                }
            }
            catch (Exception ex)
            {
                bln = false;
                ex.ToString();
            }
            return bln;
        }

        /// <summary>
        /// con la funcion de abajo, pasamos a crear los deatalles y actualizarlos con el insert del cpe resumen 
        /// </summary>
        /// <param name="FEC_EMIS"></param>
        /// <param name="oDetCabeceraResum"></param>
        /// <param name="cliente"></param>
        /// <param name="correlativoresumen"></param>
        /// <param name="fechaemisionbolafectadas"></param>
        /// <param name="numCpeResumen"></param>        
        /// <param name="numCpesDetAnidados"></param>
        /// <returns></returns>
        public bool InsertarResumenDiarioYActualizacionDetalles(string FEC_EMIS, IEnumerable<FAC_DET_RESUMEN> oDetCabeceraResum, string cliente, string correlativoresumen, string fechaemisionbolafectadas, ref string numCpeResumen, ref string numCpesDetAnidados)
        {
            // Inserts the summary header, then links the detail documents to the new id. The
            // result is true whenever no exception occurs, even if the insert returned no row or
            // either data call returned false. When no row comes back, numCpeResumen and
            // numCpesDetAnidados keep the values the caller passed in.
            bool flag = false;
            try
            {
                DataTable dt = new DataTable();
                GARTALIO_DA.ClsCpe_Cabecera_DA _dataRegistro = new GARTALIO_DA.ClsCpe_Cabecera_DA();
                // The data layer fills dt with the insert result, and the new id is read from a
                // column literally named after the LAST_INSERT_ID() select expression.
                flag = _dataRegistro.InsertarCabeceraResumenDA(ref dt, FEC_EMIS, cliente, correlativoresumen, fechaemisionbolafectadas);
                if (dt.Rows.Count > 0)
                {
                    numCpeResumen = dt.Rows[0]["LAST_INSERT_ID()"].ToString();//obtenemos el id del resumen diario
                    ClsLog.Debug(string.Format("el num_cpe_del_resumen es {0}", numCpeResumen));
                    //una vez obtenido el id del resumen diario - necesitamos actualizar el campo de los num_cpe de los detalles con dicho id generado
                    numCpesDetAnidados = TotalNumCpesResumen(oDetCabeceraResum);  //varios numeros, uno para aceptados y otro para rechazados            
                    // The comma-joined list built by TotalNumCpesResumen is handed to the data
                    // layer together with the new id. It is also returned through the ref
                    // parameter so the caller can reuse it.
                    flag = _dataRegistro.ActualizarResumenConCpes_DA(numCpesDetAnidados, numCpeResumen);
                    ClsLog.Debug(string.Format("se logro actualizar el resumen con los detalles{0}", flag));
                }
                flag = true;
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        // genera un numero de cpe que todos sus detalles
        public string TotalNumCpesResumen(IEnumerable<FAC_DET_RESUMEN> oDetCabeceraResum)
        {
            //Aceptados - Anulacion Comunicada   
            var num_Aceptado = oDetCabeceraResum.Where(r => r.ESTAD_ITEM == "1").Select(r => r.NUM_CPE);

            //bajas negadas    
            var num_Rechazado = oDetCabeceraResum.Where(r => r.ESTAD_ITEM == "3").Select(r => r.NUMCPE_REGISTROBAJA);//cpes que vamos a cambiar su estado a aceptado tmbien integrarlos en este mismo caso.

            // Items with ESTAD_ITEM 1 contribute NUM_CPE, items with ESTAD_ITEM 3 contribute
            // NUMCPE_REGISTROBAJA, and items in any other state are left out. The 1 items come
            // first, so items (1, 10), (3, 77), (2, 50), (1, 12) give 10,12,77. Both queries are
            // deferred and run once, inside Join. An empty input gives an empty string, and
            // duplicates are kept.
            var numCpes = num_Aceptado.Concat(num_Rechazado); //concatenamos a aceptados
            return string.Join<string>(",", numCpes);
        }

        /// <summary>
        /// Derives the next daily-summary correlative for fechaGener and cliente from the count in
        /// column contar, so a count of 4 gives 5. Equals compares the boxed cell with the string
        /// 0, so a numeric column never matches and takes the parse path, which still gives 1 for
        /// zero. With no returned row, TXT_CORRELATIVO_RESUMEN is untouched and the data-layer
        /// result is returned. A non-numeric count returns false.
        /// </summary>
        public bool ObtenerCorrelativoResumenDiario(ref FAC_CABECERA oCabecera, string fechaGener, string cliente)
        {
            bool flag = false;
            try
            {
                DataTable dt = new DataTable();
                flag = GARTALIO_DA.ClsCpe_Cabecera_DA.ObternerCorrelativoResuemnDA(ref dt, fechaGener, cliente);
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["contar"].Equals("0"))
                    {
                        oCabecera.TXT_CORRELATIVO_RESUMEN = "1";
                    }
                    else
                    {
                        string correlativo = dt.Rows[0]["contar"].ToString();
                        oCabecera.TXT_CORRELATIVO_RESUMEN = (int.Parse(correlativo) + 1).ToString();
                    }
                    flag = true;
                }
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Same scheme for the attempt counter: numIntentos 2 becomes FLAG_NUM_INT 3, zero becomes
        /// 1, and no row leaves the field as it was.
        /// </summary>
        public bool ObtenerNumIntentosCabecera(ref FAC_CABECERA oCabecera, string numCpe, string cliente)
        {
            bool flag = false;
            try
            {
                DataTable dt = new DataTable();
                flag = GARTALIO_DA.ClsCpe_Cabecera_DA.ObternerNumIntentosCabeceraDA(ref dt, numCpe, cliente);
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["numIntentos"].Equals("0"))
                    {
                        oCabecera.FLAG_NUM_INT = "1";
                    }
                    else
                    {
                        string numIntento = dt.Rows[0]["numIntentos"].ToString();
                        oCabecera.FLAG_NUM_INT = (int.Parse(numIntento) + 1).ToString();
                    }
                    flag = true;
                }
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Next cancellation correlative for the type, date and client, so cuenta 7 gives 8. Unlike
        /// the two methods above, no row also gives 1, and a non-numeric count parses as 0 through
        /// TryParse, giving 1 instead of failing. Only an exception returns false.
        /// </summary>
        public bool ObtenerCorrelativoComBaja_BL(GARTALIO_BE.FAC_CABECERA oCabecera, string ptipocpe, string fec_gener_baja, string codCli)
        {
            DataTable dt = new DataTable();
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            bool flag = false;
            int intValor = 0;

            try
            {
                flag = objdata.ObternerCorrelativoComBaja_DA(ref dt, ptipocpe, fec_gener_baja, codCli);

                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["cuenta"].ToString() == "0")
                    {
                        oCabecera.TXT_CORRELATIVO_BAJA = "1";
                        flag = true;
                    }
                    else
                    {
                        int.TryParse(dt.Rows[0]["cuenta"].ToString(), out intValor);

                        oCabecera.TXT_CORRELATIVO_BAJA = (intValor + 1).ToString();
                        flag = true;
                    }
                }
                else
                {
                    oCabecera.TXT_CORRELATIVO_BAJA = "1";
                    flag = true;
                }

            }
            catch (Exception)
            {
                flag = false;
            }

            return flag;
        }


        /// <summary>
        /// Looks in rutaDirecto for files named after the RUC and key, for example 20123-RC-1.xml
        /// for pruc 20123 and llave RC. When one exists, it copies the stored summary or
        /// cancellation correlative into correlativoResumen. The directory must exist, because
        /// GetFiles throws otherwise and nothing here catches the exception.
        /// </summary>
        public void VerificarExistenciaDeRARC(string pcodcliente, string pruc, string rutaDirecto, string pcodigocpe, string pserie, string pcorrelativo, string llave, ref string correlativoResumen, bool esAnulacion, bool esBoleta)
        {
            string[] Files = Directory.GetFiles(rutaDirecto, pruc + "-" + llave + "?*.xml");

            // For RC and RA the first pass always leaves the loop, so at most one lookup happens,
            // and correlativoResumen changes only if the column is not DBNull. With any other key,
            // every matching file triggers a lookup and nothing is copied.
            for (int i = 0; i < Files.Length; i++)
            {
                DataTable pdts = null;
                GARTALIO_DA.ClsCpe_Cabecera_DA _obtenerCabecera = new GARTALIO_DA.ClsCpe_Cabecera_DA();
                _obtenerCabecera.ObtenerCorrelativoDA(ref pdts, pcodigocpe, pserie, pcorrelativo, pcodcliente, esAnulacion, esBoleta);

                if (llave == "RC")
                {
                    //Boleta con declaración anterior del resumen (cod_est_sunat: 12 o 13)
                    if (pdts.Rows[0]["TXT_CORRELATIVO_RESUMEN"] != DBNull.Value)
                        correlativoResumen = pdts.Rows[0]["TXT_CORRELATIVO_RESUMEN"].ToString();
                    else
                        break;

                    break;
                }
                else if (llave == "RA")
                {
                    //Orden de anulación con declaración anterior del resumen (cod_est_sunat: 12 o 13)
                    if (pdts.Rows[0]["TXT_CORRELATIVO_BAJA"] != DBNull.Value)
                        correlativoResumen = pdts.Rows[0]["TXT_CORRELATIVO_BAJA"].ToString();
                    else
                        break;

                    break;
                }
            }
        }

        #endregion

        #region baja
        /// <summary>
        /// Pass-through to Updateticket_SunatBaja_DA; a null header or an exception gives false.
        /// </summary>
        public bool UpdateTicket_SUNAT_BL(GARTALIO_BE.FAC_CABECERA ocabecera, string TipoCpe, string codCli, string numCpe)
        {
            bool bln = false;

            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabecera != null)
                {
                    bln = objdata.Updateticket_SunatBaja_DA(ref ocabecera, TipoCpe, codCli, numCpe);
                }
            }
            catch (Exception)
            {
                bln = false;
            }
            return bln;
        }

        /// <summary>
        /// Sets the fixed values 101, 05 and 2 on the header before the data layer writes it, so
        /// those values stay on the caller's object even if the write fails.
        /// </summary>
        public bool UpdateCabeceraBol_ND_NC_BL(ref FAC_CABECERA ocabecera)
        {
            bool bln = false;

            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabecera != null)
                {

                    ocabecera.COD_ESTD_SUNAT = "101"; //aceptado 
                    ocabecera.EST_PROCESO = "05"; //Finalizado
                    ocabecera.TXT_RESP = "2"; //devuelto correctamente

                    bln = objdata.UpdateCabeceraSunatBol_ND_NC_DA(ref ocabecera);
                }
            }
            catch (Exception)
            {
                bln = false;
            }
            return bln;
        }
        /// <summary>
        /// Pass-through to UpdateCorrelativo_SunatBaja_DA with the same null and exception handling
        /// as the method above.
        /// </summary>
        public bool UpdateCorrelativo_SunatBaja_BL(GARTALIO_BE.FAC_CABECERA ocabecera, string TipoCpe, string codCli, string numCpe)
        {
            bool bln = false;

            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                if (ocabecera != null)
                {
                    bln = objdata.UpdateCorrelativo_SunatBaja_DA(ref ocabecera, TipoCpe, codCli, numCpe);
                }
            }
            catch (Exception)
            {
                bln = false;
            }
            return bln;
        }
        #endregion

        #region Resumenes

        /// <summary>
        /// Settles each detail of a summary whose ticket was not accepted, using the integrated
        /// status query for each document. Rejection codes come from the setting
        /// cod_error_ticket_resumen_a_rechazado split on semicolons, with two built-in codes when
        /// it is absent. For each item, a matching ocdr code first marks a rejection; the status
        /// query then runs anyway and may move the same documents to cancelled, accepted or back to
        /// the resend flag. Returns true unless an exception escapes the per-item code, which also
        /// skips the remaining items.
        /// </summary>
        public bool CambiarEstadosCpsDelResumenSegunIntegracion(ICollection<FAC_DET_RESUMEN> oDetCabeceraResum, string cliente, FAC_CDR ocdr)
        {
            string[] codigos_error = null;
            try
            {
                // A missing key makes AppSettings return null and Split throw, which switches to
                // the defaults. An empty value gives a single empty code instead.
                codigos_error = ConfigurationManager.AppSettings["cod_error_ticket_resumen_a_rechazado"].Split(';');
            }
            catch (Exception)
            {
                codigos_error = new string[] { "2957", "2989" };
            }
            bool flag = false;
            string numcpesBoletas = string.Empty;
            string numCpeAnulacion = string.Empty;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            DataTable dt = new DataTable();
            try
            {
                //Actualizar estados Boletas
                ClsLog.Debug("Ingresamos a la consulta integrada");
                // ocdr is shared by all iterations and is changed inside the loop. Once an item
                // resolves as cancelled below, ResponseCode is 0 for every later item, so the
                // rejection check no longer matches for those items.
                foreach (var item in oDetCabeceraResum)
                {
                    try
                    {
                        // On the 666 ticket path ocdr holds no code, so nothing matches here and
                        // the query below runs for the item.
                        if (codigos_error.Contains(ocdr.ResponseCode))
                        {
                            ClsLog.Debug("El codigo por parte de sunat en 2957 - El comprobante no puede ser dado de baja por exceder el plazo desde su fecha de emision, pasa a rechazado directamente");
                            // C items reject the cancellation record itself, using the CDR dates
                            // and code. Other items reject the declared documents with today's
                            // date and code 0.
                            if (item.COD_IDEN_CB == "C") //si es una declaración, hay que obtener las boletas 
                            {
                                bool flag_update = objdata.UpdateDataSunatRegistroRechazado(item.NUMCPE_REGISTROBAJA, ocdr.IssueDate, ocdr.ResponseDate, ocdr.ResponseCode);
                                ClsLog.Debug("en este caso la orden de anulacion pasa a rechazado " + flag_update.ToString());
                            }
                            else
                            {
                                bool flag_update = objdata.ActualizarBoletasNC_ND_Resumen_DA_Rechazado(item.NUM_CPE, DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"), "0");
                                ClsLog.Debug("en este caso la declaracion pasa a rechazado " + flag_update.ToString());
                            }

                        }
                    }
                    catch (Exception) { }

                    // For C items the referenced documents are looked up first, and the query uses
                    // row 0 of that table. An empty table throws, which ends the whole loop
                    // through the outer catch. The referenced numbers also come back in
                    // numcpesBoletas for the annulment update.
                    if (item.COD_IDEN_CB == "C")// si es un resumen diario
                    {
                        //Las boletas dadas de baja, o las NC y ND anuladas se comparan ahora directamente en Sunat.
                        DataTable dt_nums_cpes_boletas = objdata.consultaNumcpesBoletasDAIntegracion(ref numcpesBoletas, item.COD_TIP_CPE, item.TXT_SERIE, item.TXT_CORRELATIVO, cliente);

                        //Enviar consulta integrada para verificar si sigue anulado o no.
                        var _statusConsol = Cls_Consultas_Api.ObtenerEstadoComprobante(new DocumentoInterface
                        {
                            numRuc = dt_nums_cpes_boletas.Rows[0]["NUM_RUC_EMIS"].ToString(), //numero de ruc de emisor
                            codComp = dt_nums_cpes_boletas.Rows[0]["COD_TIP_CPE"].ToString(), //tipo cpe
                            numeroSerie = dt_nums_cpes_boletas.Rows[0]["TXT_SERIE"].ToString(), //serie cpe
                            numero = dt_nums_cpes_boletas.Rows[0]["TXT_CORRELATIVO"].ToString(), //correlativo cpe
                            fechaEmision = Convert.ToDateTime(dt_nums_cpes_boletas.Rows[0]["FEC_EMIS"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                            monto = Convert.ToDecimal(dt_nums_cpes_boletas.Rows[0]["MNT_TOT"]) //cpe mnt total
                        });
                        ClsLog.Debug("Se hizo la consulta en Sunat y la respuesta fue " + _statusConsol.success);
                        if (_statusConsol.success)
                        {
                            if (_statusConsol.data != null)
                            {
                                // estadoCp 2 annuls the referenced documents and accepts the
                                // cancellation record with today's date and code 0, writing those
                                // values into ocdr as well. estadoCp 1 or 0 sets the flag of
                                // NUMCPE_REGISTROBAJA back to 0, so the normal summary flow picks
                                // it up again. Failures inside the annulment step are only logged.
                                if (_statusConsol.data.estadoCp == "2")  //anulado, y es baja
                                {
                                    ClsLog.Debug("Se identifico que es una anulacion por consulta integrada ");
                                    try
                                    {
                                        //Cambiar Boletas a anuladas
                                        objdata.ActualizarBolNotasToAnulacion(numcpesBoletas);
                                        ocdr.IssueDate = DateTime.Now.ToString("yyyy-MM-dd");
                                        ocdr.ResponseDate = DateTime.Now.ToString("yyyy-MM-dd");
                                        ocdr.ResponseCode = "0";
                                        objdata.UpdateDataSunatRegistroBaja(item.NUMCPE_REGISTROBAJA, ocdr.IssueDate, ocdr.ResponseDate, ocdr.ResponseCode);
                                    }
                                    catch (Exception)
                                    {
                                        ClsLog.Debug("Error al tratar de Anular el documento referenciado o al aceptar la orden de Anulacion.....");
                                    }

                                }
                                else if (_statusConsol.data.estadoCp == "1" || _statusConsol.data.estadoCp == "0") //aceptado, re-lanzar resumiendo.  
                                {
                                    //error 2849 la anulacion ya se vencio.                           
                                    //No esta anulado es decir puede ser el anterior codigo o relanzar resumen.                                     
                                    ClsLog.Debug("Se identifico que no esta anulado, o no existe, se procedio a relanzar resumen ");
                                    //1. Actualizar flag de las boletas a '0' para que re-vuelva a todo le proceso normal.    
                                    ActualizarFlagBoletasConResumen_BL(item.NUMCPE_REGISTROBAJA, "0"); //en esta columna guardaremos los num_cpe - esto deberian ser los num_cpe de resumen de baja
                                }
                            }
                        }
                        else
                            ClsLog.Debug("Ocurrio un problema  al consulta Integracion" + _statusConsol.message);
                    }
                    else
                    {
                        // Non-C items are queried with their own data. FEC_EMIS and MNT_TOT are
                        // converted here, so a value that cannot be converted throws and ends the
                        // loop.
                        var _statusConsol = Cls_Consultas_Api.ObtenerEstadoComprobante(new DocumentoInterface
                        {
                            numRuc = item.NUM_RUC_EMIS,
                            codComp = item.COD_TIP_CPE,
                            numeroSerie = item.TXT_SERIE,
                            numero = item.TXT_CORRELATIVO,
                            fechaEmision = Convert.ToDateTime(item.FEC_EMIS).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                            monto = Convert.ToDecimal(item.MNT_TOT)
                        });
                        if (_statusConsol.success)
                        {
                            if (_statusConsol.data != null)
                            {
                                // 1 accepts the declared documents with today's date and code 0, 0
                                // resets their flag for a resend, and 2 annuls the referenced
                                // documents and then accepts the matching cancellation order.
                                if (_statusConsol.data.estadoCp == "1")// Igual debe aceptarse, pues Sunat estaria retornando condiciones anteriores de la integraicón y de declaracion. Criterios nuevos
                                {
                                    ClsLog.Debug("es una declaracion se procede a actualizar a aceptado");
                                    flag = objdata.ActualizarBoletasNC_ND_Resumen_DA(item.NUM_CPE, DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"), "0");
                                }
                                else if (_statusConsol.data.estadoCp == "0")
                                {
                                    ClsLog.Debug("no existe se procede a relanzar el resumen");
                                    ActualizarFlagBoletasConResumen_BL(item.NUM_CPE, "0");
                                }
                                else if (_statusConsol.data.estadoCp == "2")//por el lado de la declaracion esta anulado, y por el otro se buscara que esta tambien anulado sea aceptado
                                {
                                    ClsLog.Debug("Esta anulado, se busca registro de declaracion para anularlo, y la orden de anulacion para aceptarlo");
                                    //buscamos la boleta para ADMITIRLA como anulada 
                                    objdata.consultaNumcpesBoletasDAIntegracion(ref numcpesBoletas, item.COD_TIP_CPE, item.TXT_SERIE, item.TXT_CORRELATIVO, cliente);
                                    // Each step of this chain runs only if the previous one
                                    // returned true. flag is overwritten along the way and set to
                                    // true after the loop, so these results do not reach the
                                    // return value.
                                    flag = objdata.ActualizarBolNotasToAnulacion(numcpesBoletas);
                                    try
                                    {
                                        //obtenemos la orden de anulacion para actualizar a aceptado el cpe_registro_baja 
                                        if (flag)
                                        {
                                            flag = objdata.consultaNumcpesOrdenDeAnulacionDA(ref numCpeAnulacion, item.COD_TIP_CPE, item.TXT_SERIE, item.TXT_CORRELATIVO, cliente);
                                        }
                                        //actualizamos el estado utilizando una faulstring vacia que corresponde qa la integración.
                                        if (flag)
                                        {
                                            flag = objdata.UpdateDataSunatRegistroBaja(numCpeAnulacion, DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"), "0");
                                        }
                                    }
                                    catch (Exception) { }
                                }

                            }
                        }
                        else
                            ClsLog.Debug("Ocurrio un problema al consulta Integracion" + _statusConsol.message);
                    }
                    dt.Clear();
                }
                flag = true;  // si llego hasta aqui, es porque no hay errores de consulta individual de cada CPE de detalle

            }
            catch (Exception)
            {
                flag = false;  // si cayo en este catch, es porque hay un error con el proceso de resumen de baja                
            }
            return flag;
        }

        /// <summary>
        /// Applies an accepted ticket, with response code 0, to the summary's details without
        /// querying document states. C items look up their referenced documents, annul them and
        /// then accept the cancellation record with the CDR values, each step only after the
        /// previous one succeeded. Other items are accepted with the CDR values. Intermediate
        /// results are discarded, and the method returns true unless something throws, which also
        /// stops the remaining items.
        /// </summary>
        public bool CambiarEstadosCpsDelResumen(ICollection<FAC_DET_RESUMEN> oDetCabeceraResum, string cliente, FAC_CDR ocdr)
        {
            bool flag = false;
            string numcpesBoletas = string.Empty;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            DataTable dt = new DataTable();
            try
            {
                //Actualizar estados Boletas
                foreach (var item in oDetCabeceraResum)
                {
                    if (item.COD_IDEN_CB == "C")// si es un resumen diario
                    {
                        flag = objdata.consultaNumcpesBoletasDA(ref numcpesBoletas, item, item.COD_TIP_CPE, item.TXT_SERIE, item.TXT_CORRELATIVO, cliente);
                        if (flag)
                        {
                            flag = objdata.ActualizarBolNotasToAnulacion(numcpesBoletas); //aqui cambiamos el estado de la boleta referenciada a anuladas 
                            if (flag)
                            {
                                flag = objdata.UpdateDataSunatRegistroBaja(item.NUMCPE_REGISTROBAJA, ocdr.IssueDate, ocdr.ResponseDate, ocdr.ResponseCode);
                            }
                        }
                    }
                    else//actualizar a aceptados las declaraciones
                        flag = objdata.ActualizarBoletasNC_ND_Resumen_DA(item.NUM_CPE, ocdr.IssueDate, ocdr.ResponseDate, ocdr.ResponseCode);
                    dt.Clear();
                }

                flag = true; // si llego hasta aqui, es porque no hay errores de consulta individual de cada CPE de detalle

            }
            catch
            {
                flag = false; // si cayo en este catch, es porque hay un error con el proceso de resumen de baja                
            }
            return flag;
        }


        /// <summary>
        /// Looks up the document referenced by oDetCabeceraResum and returns it in a list of at
        /// most one entry, copying NUM_CPE_REGISTROBAJA onto it for C items. An empty list means
        /// the lookup returned false. Exceptions are rethrown unchanged.
        /// </summary>
        public List<FAC_CABECERA> ObtenerListaDeTodosLosCpesReferenciados(FAC_CABECERA oDetCabeceraResum, string cliente)
        {
            List<FAC_CABECERA> lstCabeceraReferenciados = new List<FAC_CABECERA>();
            FAC_CABECERA oFacReferenciado = new FAC_CABECERA();
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                if (objdata.consultaNumcpesBoletasRef_For_CI_DA(oFacReferenciado, oDetCabeceraResum.COD_TIP_CPE, oDetCabeceraResum.TXT_SERIE, oDetCabeceraResum.TXT_CORRELATIVO, cliente))
                {
                    if (oDetCabeceraResum.COD_IDEN_CB == "C")
                    {
                        oFacReferenciado.NUM_CPE_REGISTROBAJA = oDetCabeceraResum.NUM_CPE_REGISTROBAJA;
                    }
                    lstCabeceraReferenciados.Add(oFacReferenciado);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return lstCabeceraReferenciados;
        }

        /// <summary>
        /// Consulta tickets de Resumenes Diarios previamente enviados.
        /// </summary>
        /// <returns></returns>
        public bool CosultarTicket_Resum_Util(GARTALIO_BE.FAC_PARAMETROS parametros, string codCliente)
        {
            // flg ends up holding the result of the last step of the last summary processed, or
            // the data-layer result when no summary is pending.
            bool flg = false;
            ICollection<FAC_CABECERA> oCabecera = new List<FAC_CABECERA>();
            ICollection<FAC_DET_RESUMEN> plstDetReSumentemp = new List<FAC_DET_RESUMEN>();
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();

            try
            {
                // Loads every summary with a pending ticket for codCliente into oCabecera.
                flg = objdata.ConsultarResumenesConTicketPendientes(ref oCabecera, codCliente);

                ClsLog.Debug(String.Format("Consulta ticket resumes pendientes: {0}", oCabecera.Count));

                ClsEnvioSunat ClsEnvSunat = new ClsEnvioSunat();

                foreach (var temp in oCabecera)
                {
                    // A fresh CDR for each summary, so codes from one ticket do not carry over
                    // into the next.
                    FAC_CDR oCdr = new FAC_CDR();
                    try
                    {//comparar cada cpe en Sunat.
                        ClsUtil_Class _cls = new ClsUtil_Class();

                        // A 666 ticket is never sent to the service. The summary is rejected at
                        // once, and its documents are checked one by one with an empty oCdr.
                        if (temp.TICKET_ID_RECEP_SUNAT == "666")//API DEVUELVE 666 CUANDO EL TICKET QUE GENERA ES ERRONEO.
                        {
                            ClsLog.Debug(String.Format("ticket_id_recp_sunat = 666, cuando el icket por parte de sunat fue vacio o null, para el num_cpe_resumen {0}", temp.NUM_CPE));
                            // The summary is rejected before its details are loaded, so the detail
                            // states come only from the integration check, which receives this
                            // untouched CDR.
                            flg = RechazarResumen(temp.NUM_CPE);
                            flg = objdata.ObtenerCpsDelResumen(ref plstDetReSumentemp, temp.NUM_CPE);
                            flg = _cls.CambiarEstadosCpsDelResumenSegunIntegracion(plstDetReSumentemp, codCliente, oCdr);
                            /*
                            aqui en este caso consultaremos boleta pro boleta y o nc o nd si esta anulada para
                            pasarlo directamente a aceptado, y la creación del resumen será rechazada.
                            */
                        }
                        else
                        {
                            ClsLog.Debug(String.Format("Consulta ticket de num_cpe_resumen si es anulacion {0} - si es declaracion {1}", temp.NUM_CPE_REGISTROBAJA, temp.NUM_CPE));
                            // ConsultarTicketResumen fills oCdr through ref. A false result sends
                            // the summary down the rejection path below.
                            flg = ClsEnvSunat.ConsultarTicketResumen(temp, parametros, ref oCdr);
                            ClsLog.Debug(String.Format("Consulta ticket de resumen ante Sunat, resultado: {0} cdr de respuesta: {1} - cdr description {2}", flg, oCdr.ResponseCode, oCdr.Description));
                            if (flg)
                            {
                                ClsLog.Debug("update de los datos del resumen con los que consulto a sunat.");
                                // On a successful ticket query, the CDR is stored on the summary
                                // and the details are loaded. Code 0 then applies the CDR
                                // directly, while any other code goes through the integration
                                // check. If the details cannot be loaded, the summary is marked
                                // for another attempt instead.
                                flg = this.ActualizarResumenConCDR(temp, oCdr);
                                flg = objdata.ObtenerCpsDelResumen(ref plstDetReSumentemp, temp.NUM_CPE);
                                ClsLog.Debug(String.Format("Consulta boletas afectadas del resume: {0}", flg));
                                if (flg)
                                {
                                    if (oCdr.ResponseCode == "0")
                                    {
                                        flg = _cls.CambiarEstadosCpsDelResumen(plstDetReSumentemp, codCliente, oCdr);
                                        ClsLog.Debug(String.Format("Actualizacion de boletas / n.c, responsecode en 0, resultado: {0}", flg));
                                    }
                                    else
                                    {
                                        flg = _cls.CambiarEstadosCpsDelResumenSegunIntegracion(plstDetReSumentemp, codCliente, oCdr);
                                        ClsLog.Debug(String.Format("Actualizacion de boletas / n.c, en caso de que el responsecode fue {0} resultado: {1}", oCdr.ResponseCode, flg));
                                    }
                                }
                                else
                                    this.ActualizarResumenReintentable(temp.NUM_CPE);

                                plstDetReSumentemp.Clear();
                            }
                            else
                            {
                                // A failed ticket query is handled like a 666 ticket: the summary
                                // is rejected, its details are loaded, and each detail is checked
                                // by integration with whatever oCdr holds.
                                flg = RechazarResumen(temp.NUM_CPE);
                                ClsLog.Debug(String.Format("rechazamos el resumen {0}", flg));
                                flg = objdata.ObtenerCpsDelResumen(ref plstDetReSumentemp, temp.NUM_CPE);
                                ClsLog.Debug(String.Format("obtenemos los detalles del resumen {0} con una cantidad de ello {1} ", temp.NUM_CPE, plstDetReSumentemp.Count));
                                flg = _cls.CambiarEstadosCpsDelResumenSegunIntegracion(plstDetReSumentemp, codCliente, oCdr);
                                ClsLog.Debug(String.Format("cambiaremos los estados de los comprobantes segun integracion {0}", flg));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An error on one summary is logged and the loop goes on with the next
                        // one. The list is emptied so the next summary starts without this one's
                        // details.
                        plstDetReSumentemp.Clear();
                        ClsLog.Debug(String.Format("1 - Error en proceso: {0}", e.ToString()));
                        ClsLog.Debug(String.Format("2 - Error en proceso: {0}", e.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                ClsLog.Debug(String.Format("1 - Error en segunda fase: {0}", ex.ToString()));
                ClsLog.Debug(String.Format("2 - Error en segunda fase: {0}", ex.Message));
                flg = false;
            }

            return flg;
        }

        /// <summary>
        /// Stores the CDR fields on the summary through UpdateticketSunatResumen2_DA; a null header
        /// or an exception gives false.
        /// </summary>
        public bool ActualizarResumenConCDR(FAC_CABECERA ocabecera, FAC_CDR oCdr)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                if (ocabecera != null)
                {
                    blnRpta = objdata.UpdateticketSunatResumen2_DA(ocabecera, oCdr);
                }
            }
            catch
            {
                blnRpta = false;
            }

            return blnRpta;
        }

        /// <summary>
        /// Marks the summary for another ticket attempt; called when its details could not be
        /// loaded.
        /// </summary>
        public bool ActualizarResumenReintentable(string num_cpe)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                blnRpta = objdata.UpdateticketSunatReintentable_DA(num_cpe);
            }
            catch
            {
                blnRpta = false;
            }

            return blnRpta;
        }

        /// <summary>
        /// Rejects the summary; called for 666 tickets and for failed ticket queries.
        /// </summary>
        public bool RechazarResumen(string numcpe)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                blnRpta = objdata.RechazarResumen(numcpe);
            }
            catch
            {
                blnRpta = false;
            }

            return blnRpta;
        }
        #endregion

        #region comunicacion de baja

        /// <summary>
        /// Follows up a cancellation ticket. It loads the orders for the ticket and number range,
        /// queries the ticket, and stores the result on each order. Then, depending on the
        /// resulting state, it marks the order rejected, annuls the affected documents and rebuilds
        /// the PDF, or sends the order back for resending. Returns false if loading or the ticket
        /// query fails or anything throws; otherwise it returns the result of the last update step.
        /// </summary>
        public bool CosultarTicket_Baja_Util(Tuple<FAC_CABECERA, ICollection<FAC_DET_CABECERA>> tuplaParaPdf, GARTALIO_BE.FAC_PARAMETROS oParam, GARTALIO_BE.FAC_CDR ocdr, string codCliente, string num_cpe_min, string num_cpe_max, string ticket)
        {
            bool flg = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            List<FAC_CABECERA> oCabecera = new List<FAC_CABECERA>();
            FAC_CABECERA oCab = new FAC_CABECERA();
            DataTable dt = new DataTable();

            bool flag_enviar_de_procesar_a_enviar = false;
            // Defaults used when the settings are missing. Codes in this list count as accepted
            // cancellations only when aceptar_reenviado is true.
            string[] codigos_error_anulacion_aceptado = { "2323", "2125" };
            try
            {
                // Both settings share one try. A missing aceptar_reenviado gives false, because
                // Convert.ToBoolean of a null string is false. Text such as yes throws and skips
                // reading STB_Codigo_Infor_Anul, so the default codes stay. A missing code list
                // makes Split throw, and the defaults stay as well.
                flag_enviar_de_procesar_a_enviar = Convert.ToBoolean(ConfigurationManager.AppSettings["aceptar_reenviado"]);
                codigos_error_anulacion_aceptado = ConfigurationManager.AppSettings["STB_Codigo_Infor_Anul"].Split(';');

            }
            catch { }


            try
            {
                // Fills oCabecera with the orders and oCab with the header used for the ticket
                // query.
                flg = objdata.ConsultaTicket_Baja_DA(ref oCabecera, ref oCab, codCliente, num_cpe_min, num_cpe_max, ticket);
                if (!flg)
                {
                    throw new InvalidOperationException("Fallo al consultar ticket de bajas");
                }

                ClsEnvioSunat ClsEnvSunat = new ClsEnvioSunat();

                // oCab, the order list, oParam and ocdr all come back by ref, and the checks below
                // read their updated values.
                flg = ClsEnvSunat.ConsultarTicketComunicacion_Baja_Automatico(ref oCab, ref oCabecera, ref oParam, ref ocdr);
                if (flg)
                {
                    for (int i = 0; i < oCabecera.Count; i++)
                    {
                        // Stores the ticket result for this order. oCab is passed by ref, so its
                        // state fields after this call decide the branches below.
                        flg = UpdateTicket_BajaSUNAT_Util(ref oCab, codCliente, oCabecera[i].NUM_CPE, ref ocdr);

                        // Loads the documents affected by this order into dt for the annulment
                        // loop below.
                        objdata.Consulta_DocumentosAfect_Bajas_DA(ref dt, oCabecera[i].COD_TIP_CPE.ToString(), oCabecera[i].TXT_SERIE.ToString(), oCabecera[i].TXT_CORRELATIVO.ToString(), codCliente);

                        //sunat ha eliminado el ticket en su cola, hay que relanzar la orden.
                        if (oCab.COD_ESTD_SUNAT == "104" && oCab.EST_PROCESO == "01")
                        {
                            this.ActualizarDatosBajaRechazado(oCabecera[i].NUM_CPE);
                        }
                        else
                        {
                            // Accepted means code 0, or a code from the configured list when
                            // aceptar_reenviado is true; & evaluates both sides, which gives the
                            // same result here because neither side has side effects. For example,
                            // code 2323 with the setting false skips annulment and may fall
                            // through to the resend check.
                            if (ocdr.ResponseCode == "0" || ((codigos_error_anulacion_aceptado.Contains(ocdr.ResponseCode)) & flag_enviar_de_procesar_a_enviar))
                            {
                                foreach (DataRow itemRow in dt.AsEnumerable())
                                {
                                    string NUM_CPE = itemRow["NUM_CPE"].ToString();
                                    string COD_TIP_CPE = itemRow["COD_TIP_CPE"].ToString();
                                    string TXT_SERIE = itemRow["TXT_SERIE"].ToString();
                                    string TXT_CORRELATIVO = itemRow["TXT_CORRELATIVO"].ToString();
                                    string COD_CLIENTE_EMIS = itemRow["COD_CLIENTE_EMIS"].ToString();
                                    string FLAG_ENVIO_ANUL = "2";
                                    string EST_PROCESO_ANUL = "01";
                                    // Fixed values written to each affected document: 105 as
                                    // state, 01 as process and 2 as send flag.
                                    string COD_ESTD_SUNAT_ANUL = "105";
                                    //Cambiar estado de documento afectado luego de respuesta de sunat                        
                                    flg = objdata.ActualizarEstadoDocumentoAfect_Baja_DA(NUM_CPE, COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO, COD_CLIENTE_EMIS, EST_PROCESO_ANUL, COD_ESTD_SUNAT_ANUL, FLAG_ENVIO_ANUL);
                                    // The PDF rebuilt here is always the one from tuplaParaPdf,
                                    // once for each affected row, not a PDF of that row's own
                                    // document.
                                    this.RecreacionPdfAnulado(tuplaParaPdf.Item1, tuplaParaPdf.Item2, null, oParam);
                                }
                            }
                            else if (oCab.COD_ESTD_SUNAT == "101" && oCab.EST_PROCESO == "02")
                            {

                                // Only state 101 with process 02 sends the order back. Any other
                                // state leaves the order as the update above stored it.
                                this.ActualizarDatosBajaParaReenvio(oCabecera[i].NUM_CPE);
                            }
                        }
                    }
                }
            }
            catch
            {
                flg = false;
            }

            return flg;
        }
        /// <summary>
        /// Passes numcpe to the data layer's resend update; false on exception.
        /// </summary>
        public bool ActualizarDatosBajaParaReenvio(string numcpe)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                blnRpta = objdata.ActualizarDatosBajaParaReenvio(numcpe);
            }
            catch (Exception)
            {
                blnRpta = false;
            }
            return blnRpta;
        }
        /// <summary>
        /// Passes numcpe to the data layer's rejection update; false on exception.
        /// </summary>
        public bool ActualizarDatosBajaRechazado(string numcpe)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                blnRpta = objdata.ActualizarDatosBajaRechazado(numcpe);
            }
            catch (Exception)
            {
                blnRpta = false;
            }
            return blnRpta;
        }
        /// <summary>
        /// Rebuilds the document's PDF with the annulled mark, overwrites both stored copies and
        /// then deletes the temporary files. Returns false for null or empty details or for any
        /// exception. A failed rebuild is only logged, and whatever DOC_TRIB_PDF holds is still
        /// written.
        /// </summary>
        public bool RecreacionPdfAnulado(FAC_CABECERA oCabecera, ICollection<FAC_DET_CABECERA> detalles, List<FAC_CREDITO_CUOTA> credito, FAC_PARAMETROS oParam)
        {
            if (detalles == null || detalles.Count == 0)
            {
                return false;
            }
            try
            {
                string rutaCompletaXML = string.Empty;
                string rutaCompletaPDF = string.Empty;
                // Base name for all the files: NUM_RUC_EMIS, COD_TIP_CPE, TXT_SERIE and
                // TXT_CORRELATIVO joined by dashes, for example 20123-01-F001-45.
                string nombreArchivo = String.Format("{0}-{1}-{2}-{3}", oCabecera.NUM_RUC_EMIS, oCabecera.COD_TIP_CPE, oCabecera.TXT_SERIE, oCabecera.TXT_CORRELATIVO);
                Cls_CrearPdf objCrearPDF = new Cls_CrearPdf();
                Cls_GuardarXML_PDF objGuardarPDF = new Cls_GuardarXML_PDF();
                ClsGeneracionXML clsGenerarXML = new ClsGeneracionXML();
                //recrear PDF PARA ADIJUNTAR CON TITULO 
                if (!objCrearPDF.CreartPdf_BL(ref oCabecera, detalles, credito, oParam, true)) // no actualiza el pdf, al concidir plantilla_pdf1 con plantilla_pdf - dto
                {
                    ClsLog.Debug("Fallo al re-crear pdf con marca de agua para cpe anulado.");
                }

                objGuardarPDF.GenerarRutaXMLEnvio_PDF(oCabecera, nombreArchivo, ref rutaCompletaXML, ref rutaCompletaPDF);
                // The copy path swaps .PDF for -F.PDF, so X.PDF gives X-F.PDF. Replace is
                // case-sensitive, so a route ending in .pdf comes back unchanged. The delete below
                // then removes the main file before both writes go to that same path.
                string rutacopia = rutaCompletaPDF.Replace(".PDF", "-F.PDF");
                clsGenerarXML.BorrarArchivo(rutacopia);
                ClsLog.Debug("Remplazaran los pdfs existentes (-f.pdf, .pdf)");
                // Both copies receive the same bytes from DOC_TRIB_PDF.
                Cls_GuardarXML_PDF.CrearPDF(oCabecera.DOC_TRIB_PDF, rutacopia);
                Cls_GuardarXML_PDF.CrearPDF(oCabecera.DOC_TRIB_PDF, rutaCompletaPDF);
                ClsLog.Debug("Fin remplazo (-f.pdf, .pdf)");
                // VRutaTemporal is joined by plain concatenation, so it must end with a directory
                // separator for these four temporary files to be found.
                clsGenerarXML.BorrarArchivo(oParam.VRutaTemporal + nombreArchivo + ".xml");
                clsGenerarXML.BorrarArchivo(oParam.VRutaTemporal + nombreArchivo + ".jpg");
                clsGenerarXML.BorrarArchivo(oParam.VRutaTemporal + nombreArchivo + ".html");
                clsGenerarXML.BorrarArchivo(oParam.VRutaTemporal + nombreArchivo + ".pdf");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pass-through to UpdateticketSunatBaja2_DA with the header and CDR by ref; a null header
        /// or an exception gives false.
        /// </summary>
        public bool UpdateTicket_BajaSUNAT_Util(ref GARTALIO_BE.FAC_CABECERA ocabecera, string codCli, string pnumcpe, ref FAC_CDR oCdr)
        {
            bool flg = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                if (ocabecera != null)
                {
                    flg = objdata.UpdateticketSunatBaja2_DA(ref ocabecera, codCli, pnumcpe, ref oCdr);
                }
            }
            catch (Exception)
            {
                flg = false;
            }
            return flg;
        }

        #endregion

        #region cpe volido / subsanacion 
        /// <summary>
        /// Sets the flag for the given document numbers. The default 1 applies when no flag is
        /// passed, while the summary follow-up passes 0 to put documents back into the normal flow.
        /// </summary>
        public bool ActualizarFlagBoletasConResumen_BL(string numCpesDetAnidados, string flag = "1")
        {

            bool bln = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                bln = objdata.ActualizarFlagBoletas_DA(numCpesDetAnidados, flag);
            }
            catch
            {
                bln = false;
            }
            return bln;
        }

        /// <summary>
        /// Passes the numbers, document state, state code, error code and flag to
        /// ActualizarEstadoDocSunatRsptSunat_DA and returns its result; false on exception.
        /// </summary>
        public bool ActualizarEstadoDocSunatRsptSunat_BL(string numCpesDetAnidados, string codEstadoDoc, string codEstadoSunat, string codError, string flag = "1")
        {

            bool bln = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                bln = objdata.ActualizarEstadoDocSunatRsptSunat_DA(numCpesDetAnidados, codEstadoDoc, codEstadoSunat, codError, flag);
            }
            catch
            {
                bln = false;
            }
            return bln;
        }

        /// <summary>
        /// Same pass-through pattern for the attempt-count flag, with 1 as the default flag.
        /// </summary>
        public bool ActualizarFlagBoletasNumIntentosConResumen_BL(string numCpesDetAnidados, string flag = "1")
        {

            bool bln = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                bln = objdata.ActualizarFlagBoletasNumIntentos_DA(numCpesDetAnidados, flag);
            }
            catch
            {
                bln = false;
            }
            return bln;
        }
        /// <summary>
        /// Passes cliente and numcpes to ActualizarBoletasParaResumen and returns its result; false
        /// on exception.
        /// </summary>
        public bool CambioEstadoParaEnviarResumenes(string cliente, string numcpes)
        {
            bool blnRpta = false;
            GARTALIO_DA.ClsCpe_Cabecera_DA objdata = new GARTALIO_DA.ClsCpe_Cabecera_DA();
            try
            {
                blnRpta = objdata.ActualizarBoletasParaResumen(cliente, numcpes);
            }
            catch
            {
                blnRpta = false;
            }
            return blnRpta;
        }
        #endregion
    }

}
