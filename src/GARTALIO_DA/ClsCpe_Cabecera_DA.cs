/*
 * Reads and writes rows of cpe_cabecera, cpe_guia_remision and cpe_retencion. SQL is fixed text
 * with named parameters, passed as name, value pairs to ClsConexionMysql, and each statement runs
 * on its own connection. Readers return true only when a row comes back; writers return true when
 * a row matched. Summaries and cancellation orders are also cpe_cabecera rows, told apart by
 * COD_IDEN_RD and COD_IDEN_CB, and documents point to their summary through NUM_CPE_RESUMEN.
 * Status codes 101, 102, 104 and 105 move a row from pending to accepted, rejected or annulled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using GARTALIO_BE;

namespace GARTALIO_DA
{
    /// <summary>
    /// Lectura y actualizacion de cpe_cabecera (comprobantes, ordenes de baja con COD_IDEN_CB "C"
    /// y resumenes diarios con COD_IDEN_RD "RC"), cpe_guia_remision y cpe_retencion. Las listas
    /// de NUM_CPE llegan separadas por comas (ClsUtil_Class.TotalNumCpesResumen).
    /// </summary>
    public class ClsCpe_Cabecera_DA
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ClsCpe_Cabecera_DA));

        // Un documento (no una orden de baja ni un resumen) del cliente, por tipo, serie y numero.
        private const string FiltroDocumento = " COD_CLIENTE_EMIS = @cliente AND COD_TIP_CPE = @tipo AND TXT_SERIE = @serie AND TXT_CORRELATIVO = @correlativo ";
        /// <summary>
        /// COALESCE is needed because a NULL COD_IDEN_CB compared with &lt;&gt; 'C' is not true in
        /// SQL and would drop every ordinary document.
        /// </summary>
        private const string SoloDocumentos = " AND COALESCE(COD_IDEN_CB, '') <> 'C' AND COD_IDEN_RD IS NULL ";

        #region auxiliares
        /// <summary>
        /// Returns false both when nothing is found and on an exception, which is only logged;
        /// after an exception dt keeps whatever the caller passed in, usually null.
        /// </summary>
        private static bool Consultar(ref DataTable dt, string sql, params object[] parametros)
        {
            bool bln = false;
            try
            {
                dt = ClsConexionMysql.Consultar(sql, parametros);
                bln = dt.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                bln = false;
            }
            return bln;
        }

        private static object[] Documento(string cliente, string tipo, string serie, string correlativo, params object[] otros)
        {
            return new object[] { "@cliente", cliente, "@tipo", tipo, "@serie", serie, "@correlativo", correlativo }.Concat(otros).ToArray();
        }

        /// <summary>
        /// DBNull becomes null, dates become yyyy-MM-dd and decimals get two places (236.5 gives
        /// "236.50"); any other value, such as a numeric id 42, becomes invariant text "42".
        /// </summary>
        private static string Texto(object valor)
        {
            if (valor == null || valor == DBNull.Value) return null;
            if (valor is DateTime) return ((DateTime)valor).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (valor is decimal) return ((decimal)valor).ToString("0.00", CultureInfo.InvariantCulture);
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }

        /// <summary>Copia la fila en c (una cabecera nueva cuando c es null).</summary>
        private static FAC_CABECERA Cabecera(DataRow fila, FAC_CABECERA c)
        {
            // When the caller passes an object, only the columns listed here are overwritten and
            // all other fields keep their values. Every listed column must exist in the row, so it
            // suits SELECT * results; a narrower SELECT makes the DataRow indexer throw.
            c = c ?? new FAC_CABECERA();
            c.NUM_CPE = Texto(fila["NUM_CPE"]);
            c.COD_CLIENTE_EMIS = Texto(fila["COD_CLIENTE_EMIS"]);
            c.NUM_RUC_EMIS = Texto(fila["NUM_RUC_EMIS"]);
            c.COD_TIP_CPE = Texto(fila["COD_TIP_CPE"]);
            c.TXT_SERIE = Texto(fila["TXT_SERIE"]);
            c.TXT_CORRELATIVO = Texto(fila["TXT_CORRELATIVO"]);
            c.FEC_EMIS = Texto(fila["FEC_EMIS"]);
            c.MNT_TOT = Texto(fila["MNT_TOT"]);
            c.TXT_RESOLUCION = Texto(fila["TXT_RESOLUCION"]);
            c.COD_IDEN_CB = Texto(fila["COD_IDEN_CB"]);
            c.COD_IDEN_RD = Texto(fila["COD_IDEN_RD"]);
            c.COD_ESTD_SUNAT = Texto(fila["COD_ESTD_SUNAT"]);
            c.EST_PROCESO = Texto(fila["EST_PROCESO"]);
            c.COD_RPTA_ENV_SUNAT = Texto(fila["COD_RPTA_ENV_SUNAT"]);
            c.TICKET_ID_RECEP_SUNAT = Texto(fila["TICKET_ID_RECEP_SUNAT"]);
            c.FLAG_NUM_INT = Texto(fila["FLAG_NUM_INT"]);
            c.TXT_CORRELATIVO_RESUMEN = Texto(fila["TXT_CORRELATIVO_RESUMEN"]);
            c.TXT_CORRELATIVO_BAJA = Texto(fila["TXT_CORRELATIVO_BAJA"]);
            c.FEC_GENER_BAJA = Texto(fila["FEC_GENER_BAJA"]);
            c.TXT_COD_COM_BAJA = Texto(fila["TXT_COD_COM_BAJA"]);
            return c;
        }

        /// <summary>
        /// This one-argument form lets queries use the method group in Select(Cabecera).
        /// </summary>
        private static FAC_CABECERA Cabecera(DataRow fila)
        {
            return Cabecera(fila, null);
        }
        #endregion

        #region respuesta de la autoridad
        /// <summary>
        /// Guarda en la fila numcpe de la tabla el estado y los datos de la respuesta; un estado
        /// null deja el que tenia.
        /// </summary>
        private static bool GuardarRespuesta(string tabla, string estado, string proceso, string resp, string codigo, string ticket,
            string fecRecep, string horRecep, string fecGene, string horGene, string numcpe)
        {
            // The table name is joined into the SQL text and comes only from the fixed names
            // passed in this class. COALESCE keeps the stored status and process when they are
            // null, while the other fields are overwritten even with null.
            return ClsConexionMysql.Actualizar("UPDATE " + tabla + " SET COD_ESTD_SUNAT = COALESCE(@estado, COD_ESTD_SUNAT), EST_PROCESO = COALESCE(@proceso, EST_PROCESO), " +
                "TXT_RESP = @resp, COD_RPTA_ENV_SUNAT = @codigo, TICKET_ID_RECEP_SUNAT = @ticket, FEC_RECEP_DOC_SUNAT = @fecRecep, HOR_RECEP_DOC_SUNAT = @horRecep, " +
                "FEC_GENE_DOC_SUNAT = @fecGene, HOR_GENE_DOC_SUNAT = @horGene WHERE NUM_CPE = @numcpe",
                "@estado", estado, "@proceso", proceso, "@resp", resp, "@codigo", codigo, "@ticket", ticket,
                "@fecRecep", fecRecep, "@horRecep", horRecep, "@fecGene", fecGene, "@horGene", horGene, "@numcpe", numcpe);
        }

        public bool UpdateCabeceraRptaSunat_DA(ref FAC_CABECERA c, string numcpe)
        {
            // c is only read here.
            return GuardarRespuesta("cpe_cabecera", c.COD_ESTD_SUNAT, c.EST_PROCESO, c.TXT_RESP, c.COD_RPTA_ENV_SUNAT, c.TICKET_ID_RECEP_SUNAT,
                c.FEC_RECEP_DOC_SUNAT, c.HOR_RECEP_DOC_SUNAT, c.FEC_GENE_DOC_SUNAT, c.HOR_GENE_DOC_SUNAT, numcpe);
        }

        public bool UpdateCabeceraRptaSunat2_DA(ref FAC_CABECERA c, string numcpe)
        {
            // Unlike GuardarRespuesta, a null status or process overwrites the stored value with
            // NULL, and the ticket and reception fields are left as they are.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = @estado, EST_PROCESO = @proceso, TXT_RESP = @resp, COD_RPTA_ENV_SUNAT = @codigo, " +
                "FEC_GENE_DOC_SUNAT = @fecGene WHERE NUM_CPE = @numcpe",
                "@estado", c.COD_ESTD_SUNAT, "@proceso", c.EST_PROCESO, "@resp", c.TXT_RESP, "@codigo", c.COD_RPTA_ENV_SUNAT, "@fecGene", c.FEC_GENE_DOC_SUNAT, "@numcpe", numcpe);
        }

        public bool UpdateCabeceraSunatBol_ND_NC_DA(ref FAC_CABECERA c)
        {
            // The row is found through c.NUM_CPE, not through a separate argument.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = @estado, EST_PROCESO = @proceso, TXT_RESP = @resp WHERE NUM_CPE = @numcpe",
                "@estado", c.COD_ESTD_SUNAT, "@proceso", c.EST_PROCESO, "@resp", c.TXT_RESP, "@numcpe", c.NUM_CPE);
        }

        public bool UpdateCabeceraRptaSunat_GUIAREMISION_DA(ref FAC_CABECERA_GUIA_REMISION c, string numcpe)
        {
            return GuardarRespuesta("cpe_guia_remision", c.COD_ESTD_SUNAT, c.EST_PROCESO, c.TXT_RESP, c.COD_RPTA_ENV_SUNAT, c.TICKET_ID_RECEP_SUNAT,
                c.FEC_RECEP_DOC_SUNAT, c.HOR_RECEP_DOC_SUNAT, c.FEC_GENE_DOC_SUNAT, c.HOR_GENE_DOC_SUNAT, numcpe);
        }

        /// <summary>
        /// Una guia aceptada que reemplaza a otra deja anulada (105) la guia de esa serie y numero.
        /// </summary>
        public bool UpdateCabeceraRptaSunat_GUIAREMISION_BAJA_DA(string cliente, string serieBaja, string correlativoBaja)
        {
            // Every guide row of the client with that series and number is matched, whatever its
            // document type.
            return ClsConexionMysql.Actualizar("UPDATE cpe_guia_remision SET COD_ESTD_SUNAT = '105', EST_PROCESO = '01' WHERE COD_CLIENTE_EMIS = @cliente AND TXT_SERIE = @serie AND TXT_CORRELATIVO = @correlativo",
                "@cliente", cliente, "@serie", serieBaja, "@correlativo", correlativoBaja);
        }

        public bool UpdateCabeceraRptaSunat_RET_DA(ref FAC_CABECERA_RET_BE c, string numcpe)
        {
            return GuardarRespuesta("cpe_retencion", c.COD_ESTD_SUNAT, c.EST_PROCESO, c.TXT_RESP, c.COD_RPTA_ENV_SUNAT, c.TICKET_ID_RECEP_SUNAT,
                c.FEC_RECEP_DOC_SUNAT, c.HOR_RECEP_DOC_SUNAT, c.FEC_GENE_DOC_SUNAT, c.HOR_GENE_DOC_SUNAT, numcpe);
        }
        #endregion

        #region resumen diario
        /// <summary>Cuantos resumenes tiene el cliente en la fecha de generacion (columna contar).</summary>
        public static bool ObternerCorrelativoResuemnDA(ref DataTable dt, string fechaGeneracion, string cliente)
        {
            // DATE() drops the time part of fechaGeneracion. COUNT(*) always returns one row, so
            // the result is true even when the count is 0, unless the query fails.
            return Consultar(ref dt, "SELECT COUNT(*) AS contar FROM cpe_cabecera WHERE COD_IDEN_RD = 'RC' AND COD_CLIENTE_EMIS = @cliente AND FEC_EMIS = DATE(@fecha)",
                "@cliente", cliente, "@fecha", fechaGeneracion);
        }

        /// <summary>
        /// Inserta la cabecera del resumen (fecha de generacion con hora) y devuelve su NUM_CPE en
        /// la columna LAST_INSERT_ID().
        /// </summary>
        public bool InsertarCabeceraResumenDA(ref DataTable dt, string fechaGeneracion, string cliente, string correlativo, string fechaEmisionBoletas)
        {
            // SELECT LAST_INSERT_ID() runs after the insert, so the table gets one row with the
            // new NUM_CPE and the result is true when the insert succeeded. An empty
            // fechaEmisionBoletas is stored as NULL.
            return Consultar(ref dt, "INSERT INTO cpe_cabecera (COD_CLIENTE_EMIS, COD_TIP_CPE, COD_IDEN_RD, FEC_EMIS, TXT_CORRELATIVO_RESUMEN, FEC_EMIS_BOL_AFECTADAS) " +
                "VALUES (@cliente, 'RC', 'RC', DATE(@fecha), @correlativo, @fechaBoletas); SELECT LAST_INSERT_ID();",
                "@cliente", cliente, "@fecha", fechaGeneracion, "@correlativo", correlativo, "@fechaBoletas", string.IsNullOrEmpty(fechaEmisionBoletas) ? null : fechaEmisionBoletas);
        }

        public bool ActualizarResumenConCpes_DA(string numCpes, string numCpeResumen)
        {
            // FIND_IN_SET matches whole list items, so "12,15,20" matches NUM_CPE 15; an item with
            // a space, as in "12, 15", does not match 15.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET NUM_CPE_RESUMEN = @resumen WHERE FIND_IN_SET(NUM_CPE, @lista)",
                "@resumen", numCpeResumen, "@lista", numCpes);
        }

        /// <summary>
        /// Guarda el ticket, el RUC y las fechas de envio en el resumen al que pertenecen los
        /// comprobantes de numCpes, y marca esos comprobantes como enviados en un resumen.
        /// </summary>
        public bool UpdateticketSunatResumen_DA(ref FAC_CABECERA c, string numCpes)
        {
            // Updates the summary rows r that the listed documents d point to, not the documents
            // themselves. Setting 101 with process 02 puts the summary in the list of pending
            // tickets.
            bool bln = ClsConexionMysql.Actualizar("UPDATE cpe_cabecera r JOIN cpe_cabecera d ON d.NUM_CPE_RESUMEN = r.NUM_CPE " +
                "SET r.TICKET_ID_RECEP_SUNAT = @ticket, r.NUM_RUC_EMIS = @ruc, r.TXT_RESOLUCION = @resolucion, r.FEC_ENV_RESUM = @fecEnvio, r.FEC_TCKT_SUNAT = @fecTicket, " +
                "r.COD_ESTD_SUNAT = '101', r.EST_PROCESO = '02' WHERE FIND_IN_SET(d.NUM_CPE, @lista)",
                "@ticket", c.TICKET_ID_RECEP_SUNAT, "@ruc", c.NUM_RUC_EMIS, "@resolucion", c.TXT_RESOLUCION, "@fecEnvio", c.FEC_ENV_RESUM, "@fecTicket", c.FEC_TCKT_SUNAT, "@lista", numCpes);
            // The listed documents get FLAG_ENVIO_RESUMEN "1" only after the summary update
            // changed a row. The two are separate statements, so the second can fail after the
            // first has been kept.
            return bln && ActualizarFlagBoletas_DA(numCpes, "1");
        }

        /// <summary>Guarda en el resumen el estado y la CDR que respondio su ticket.</summary>
        public bool UpdateticketSunatResumen2_DA(FAC_CABECERA c, FAC_CDR cdr)
        {
            // Status and process keep their stored values when null, while the response code and
            // dates come from the CDR and overwrite even when null.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = COALESCE(@estado, COD_ESTD_SUNAT), EST_PROCESO = COALESCE(@proceso, EST_PROCESO), " +
                "COD_RPTA_ENV_SUNAT = @codigo, FEC_RECEP_DOC_SUNAT = @fecRecep, HOR_RECEP_DOC_SUNAT = @horRecep, FEC_GENE_DOC_SUNAT = @fecGene, HOR_GENE_DOC_SUNAT = @horGene " +
                "WHERE NUM_CPE = @numcpe",
                "@estado", c.COD_ESTD_SUNAT, "@proceso", c.EST_PROCESO, "@codigo", cdr.ResponseCode, "@fecRecep", cdr.IssueDate, "@horRecep", cdr.IssueTime,
                "@fecGene", cdr.ResponseDate, "@horGene", cdr.ResponseTime, "@numcpe", c.NUM_CPE);
        }

        /// <summary>El resumen vuelve a pendiente y su ticket se consultara otra vez.</summary>
        public bool UpdateticketSunatReintentable_DA(string numcpe)
        {
            // Process 02 with the ticket left in place makes ConsultarResumenesConTicketPendientes
            // return this summary again.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = '101', EST_PROCESO = '02' WHERE NUM_CPE = @numcpe", "@numcpe", numcpe);
        }

        public bool RechazarResumen(string numcpe)
        {
            // Only summary rows match, so a NUM_CPE that is not a summary changes nothing and the
            // result is false.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = '104', EST_PROCESO = '01' WHERE NUM_CPE = @numcpe AND COD_IDEN_RD = 'RC'", "@numcpe", numcpe);
        }

        /// <summary>Resumenes del cliente con ticket y sin respuesta todavia.</summary>
        public bool ConsultarResumenesConTicketPendientes(ref ICollection<FAC_CABECERA> resumenes, string cliente)
        {
            DataTable dt = null;
            // Ticket present with process 02 is exactly the state the ticket update and
            // UpdateticketSunatReintentable_DA leave. A rejected summary, with process 01, drops
            // out of this list.
            bool bln = Consultar(ref dt, "SELECT * FROM cpe_cabecera WHERE COD_IDEN_RD = 'RC' AND COD_CLIENTE_EMIS = @cliente AND TICKET_ID_RECEP_SUNAT IS NOT NULL AND EST_PROCESO = '02' ORDER BY NUM_CPE",
                "@cliente", cliente);
            // Both an error (dt null) and no rows give an empty list, so callers can loop without
            // checking.
            resumenes = dt == null ? new List<FAC_CABECERA>() : dt.AsEnumerable().Select(Cabecera).ToList();
            return bln;
        }

        /// <summary>
        /// Los comprobantes del resumen: declaraciones (ESTAD_ITEM "1") y ordenes de baja
        /// (ESTAD_ITEM "3", COD_IDEN_CB "C", NUMCPE_REGISTROBAJA la orden y NUM_CPE el documento
        /// que anula).
        /// </summary>
        public bool ObtenerCpsDelResumen(ref ICollection<FAC_DET_RESUMEN> detalles, string numCpeResumen)
        {
            DataTable dt = null;
            // For each cancellation row the subquery finds an ordinary document with the same
            // client, type, series and number; with no ORDER BY, LIMIT 1 picks any one of several
            // matches.
            bool bln = Consultar(ref dt, "SELECT d.*, (SELECT b.NUM_CPE FROM cpe_cabecera b WHERE b.COD_CLIENTE_EMIS = d.COD_CLIENTE_EMIS AND b.COD_TIP_CPE = d.COD_TIP_CPE " +
                "AND b.TXT_SERIE = d.TXT_SERIE AND b.TXT_CORRELATIVO = d.TXT_CORRELATIVO AND COALESCE(b.COD_IDEN_CB, '') <> 'C' AND b.COD_IDEN_RD IS NULL LIMIT 1) AS NUM_CPE_DOCUMENTO " +
                "FROM cpe_cabecera d WHERE d.NUM_CPE_RESUMEN = @resumen ORDER BY d.NUM_CPE", "@resumen", numCpeResumen);
            var lista = new List<FAC_DET_RESUMEN>();
            if (dt != null)
            {
                foreach (DataRow fila in dt.Rows)
                {
                    // Texto turns a NULL COD_IDEN_CB into null, which makes the row a declaration.
                    bool esBaja = Texto(fila["COD_IDEN_CB"]) == "C";
                    lista.Add(new FAC_DET_RESUMEN
                    {
                        NUM_CPE = esBaja ? Texto(fila["NUM_CPE_DOCUMENTO"]) : Texto(fila["NUM_CPE"]),
                        NUMCPE_REGISTROBAJA = esBaja ? Texto(fila["NUM_CPE"]) : null,
                        COD_IDEN_CB = Texto(fila["COD_IDEN_CB"]),
                        ESTAD_ITEM = esBaja ? "3" : "1",
                        NUM_RUC_EMIS = Texto(fila["NUM_RUC_EMIS"]),
                        COD_TIP_CPE = Texto(fila["COD_TIP_CPE"]),
                        TXT_SERIE = Texto(fila["TXT_SERIE"]),
                        TXT_CORRELATIVO = Texto(fila["TXT_CORRELATIVO"]),
                        FEC_EMIS = Texto(fila["FEC_EMIS"]),
                        MNT_TOT = Texto(fila["MNT_TOT"])
                    });
                }
            }
            detalles = lista;
            return bln;
        }

        public bool ActualizarFlagBoletas_DA(string numCpes, string flag)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET FLAG_ENVIO_RESUMEN = @flag WHERE FIND_IN_SET(NUM_CPE, @lista)", "@flag", flag, "@lista", numCpes);
        }

        public bool ActualizarFlagBoletasNumIntentos_DA(string numCpes, string flag)
        {
            // Raises the attempt counter of each listed row by one, so "3" becomes 4; in SQL a
            // NULL counter stays NULL.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET FLAG_ENVIO_RESUMEN = @flag, FLAG_NUM_INT = FLAG_NUM_INT + 1 WHERE FIND_IN_SET(NUM_CPE, @lista)",
                "@flag", flag, "@lista", numCpes);
        }

        public bool ActualizarEstadoDocSunatRsptSunat_DA(string numCpes, string estadoDocumento, string estadoSunat, string codigoError, string flag)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET EST_PROCESO = @proceso, COD_ESTD_SUNAT = @estado, COD_ERROR_SUNAT = @error, FLAG_ENVIO_RESUMEN = @flag " +
                "WHERE FIND_IN_SET(NUM_CPE, @lista)", "@proceso", estadoDocumento, "@estado", estadoSunat, "@error", codigoError, "@flag", flag, "@lista", numCpes);
        }

        /// <summary>Deja los comprobantes pendientes (101) para enviarlos en un resumen (05).</summary>
        public bool ActualizarBoletasParaResumen(string cliente, string numCpes)
        {
            // The client filter means NUM_CPE values of another client in the list are left alone.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = '101', EST_PROCESO = '05' WHERE COD_CLIENTE_EMIS = @cliente AND FIND_IN_SET(NUM_CPE, @lista)",
                "@cliente", cliente, "@lista", numCpes);
        }

        public bool ActualizarBoletasNC_ND_Resumen_DA(string numcpe, string fechaRecepcion, string fechaRespuesta, string codigo)
        {
            // Sets status 102 through the shared update.
            return EstadoConRespuesta(numcpe, "102", fechaRecepcion, fechaRespuesta, codigo);
        }

        public bool ActualizarBoletasNC_ND_Resumen_DA_Rechazado(string numcpe, string fechaRecepcion, string fechaRespuesta, string codigo)
        {
            // Sets status 104 through the shared update.
            return EstadoConRespuesta(numcpe, "104", fechaRecepcion, fechaRespuesta, codigo);
        }

        private static bool EstadoConRespuesta(string numcpe, string estado, string fechaRecepcion, string fechaRespuesta, string codigo)
        {
            // Always sets process 01 and TXT_RESP "2"; the row is found by NUM_CPE alone, with no
            // client filter.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = @estado, EST_PROCESO = '01', TXT_RESP = '2', FEC_RECEP_DOC_SUNAT = @fecRecep, " +
                "FEC_GENE_DOC_SUNAT = @fecGene, COD_RPTA_ENV_SUNAT = @codigo WHERE NUM_CPE = @numcpe",
                "@estado", estado, "@fecRecep", fechaRecepcion, "@fecGene", fechaRespuesta, "@codigo", codigo, "@numcpe", numcpe);
        }
        #endregion

        #region comunicacion de baja
        /// <summary>Cuantas comunicaciones de baja tiene el cliente en la fecha (columna cuenta).</summary>
        public bool ObternerCorrelativoComBaja_DA(ref DataTable dt, string tipoCpe, string fechaGeneracion, string cliente)
        {
            // Counts distinct correlatives, so orders sent together in one communication count
            // once: correlatives 1, 1 and 2 give 2. Orders cleared by
            // ActualizarDatosBajaParaReenvio have a NULL correlative and are not counted.
            return Consultar(ref dt, "SELECT COUNT(DISTINCT TXT_CORRELATIVO_BAJA) AS cuenta FROM cpe_cabecera WHERE COD_IDEN_CB = 'C' AND COD_CLIENTE_EMIS = @cliente " +
                "AND FEC_GENER_BAJA = DATE(@fecha) AND TXT_CORRELATIVO_BAJA IS NOT NULL", "@cliente", cliente, "@fecha", fechaGeneracion);
        }

        /// <summary>
        /// Guarda en la orden de baja su correlativo y fecha de generacion, y el codigo de la
        /// comunicacion (RA-aaaammdd-n) que tambien queda en TXT_COD_COM_BAJA.
        /// </summary>
        public bool UpdateCorrelativo_SunatBaja_DA(ref FAC_CABECERA c, string tipoCpe, string cliente, string numcpe)
        {
            // Runs before Actualizar and outside its try, so an unparsable FEC_GENER_BAJA throws
            // to the caller. The code is left in c, so the caller sees it; correlative "3" gives
            // "RA-<yyyyMMdd>-3".
            c.TXT_COD_COM_BAJA = "RA-" + Convert.ToDateTime(c.FEC_GENER_BAJA).ToString("yyyyMMdd") + "-" + c.TXT_CORRELATIVO_BAJA;
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET TXT_CORRELATIVO_BAJA = @correlativo, FEC_GENER_BAJA = DATE(@fecha), TXT_COD_COM_BAJA = @codigo " +
                "WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente AND COD_IDEN_CB = 'C'",
                "@correlativo", c.TXT_CORRELATIVO_BAJA, "@fecha", c.FEC_GENER_BAJA, "@codigo", c.TXT_COD_COM_BAJA, "@numcpe", numcpe, "@cliente", cliente);
        }

        public bool Updateticket_SunatBaja_DA(ref FAC_CABECERA c, string tipoCpe, string cliente, string numcpe)
        {
            // Process 02 marks the order as sent and waiting on its ticket.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET TICKET_ID_RECEP_SUNAT = @ticket, FEC_ENV_RESUM = @fecEnvio, FEC_TCKT_SUNAT = @fecTicket, EST_PROCESO = '02' " +
                "WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente",
                "@ticket", c.TICKET_ID_RECEP_SUNAT, "@fecEnvio", c.FEC_ENV_RESUM, "@fecTicket", c.FEC_TCKT_SUNAT, "@numcpe", numcpe, "@cliente", cliente);
        }

        /// <summary>Guarda en la orden de baja el estado y la CDR que respondio su ticket.</summary>
        public bool UpdateticketSunatBaja2_DA(ref FAC_CABECERA c, string cliente, string numcpe, ref FAC_CDR cdr)
        {
            // When the CDR has no response code, the one already in c is stored.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = COALESCE(@estado, COD_ESTD_SUNAT), EST_PROCESO = COALESCE(@proceso, EST_PROCESO), TXT_RESP = @resp, " +
                "COD_RPTA_ENV_SUNAT = @codigo, FEC_RECEP_DOC_SUNAT = @fecRecep, HOR_RECEP_DOC_SUNAT = @horRecep, FEC_GENE_DOC_SUNAT = @fecGene, HOR_GENE_DOC_SUNAT = @horGene " +
                "WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente",
                "@estado", c.COD_ESTD_SUNAT, "@proceso", c.EST_PROCESO, "@resp", c.TXT_RESP, "@codigo", cdr.ResponseCode ?? c.COD_RPTA_ENV_SUNAT, "@fecRecep", cdr.IssueDate,
                "@horRecep", cdr.IssueTime, "@fecGene", cdr.ResponseDate, "@horGene", cdr.ResponseTime, "@numcpe", numcpe, "@cliente", cliente);
        }

        /// <summary>
        /// Las ordenes de baja del cliente con ese ticket y NUM_CPE entre minimo y maximo; la
        /// cabecera de la comunicacion se toma de la primera.
        /// </summary>
        public bool ConsultaTicket_Baja_DA(ref List<FAC_CABECERA> ordenes, ref FAC_CABECERA cabecera, string cliente, string numCpeMinimo, string numCpeMaximo, string ticket)
        {
            DataTable dt = null;
            // ORDER BY NUM_CPE makes the first row, which becomes the communication's header, the
            // order with the lowest NUM_CPE.
            bool bln = Consultar(ref dt, "SELECT * FROM cpe_cabecera WHERE COD_IDEN_CB = 'C' AND COD_CLIENTE_EMIS = @cliente AND TICKET_ID_RECEP_SUNAT = @ticket " +
                "AND NUM_CPE BETWEEN @minimo AND @maximo ORDER BY NUM_CPE", "@cliente", cliente, "@ticket", ticket, "@minimo", numCpeMinimo, "@maximo", numCpeMaximo);
            // When nothing is found, ordenes and cabecera keep the caller's values.
            if (bln)
            {
                ordenes = dt.AsEnumerable().Select(Cabecera).ToList();
                cabecera = Cabecera(dt.Rows[0]);
            }
            return bln;
        }

        /// <summary>Los documentos (no las ordenes) del cliente con ese tipo, serie y numero.</summary>
        public bool Consulta_DocumentosAfect_Bajas_DA(ref DataTable dt, string tipoCpe, string serie, string correlativo, string cliente)
        {
            // FiltroDocumento starts and ends with a space, so it can be joined directly after
            // WHERE or AND.
            return Consultar(ref dt, "SELECT NUM_CPE, COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO, COD_CLIENTE_EMIS FROM cpe_cabecera WHERE" + FiltroDocumento + SoloDocumentos,
                Documento(cliente, tipoCpe, serie, correlativo));
        }

        public bool ActualizarEstadoDocumentoAfect_Baja_DA(string numcpe, string tipoCpe, string serie, string correlativo, string cliente, string estadoProceso, string estadoSunat, string flagAnulacion)
        {
            // The row must match both NUM_CPE and the four document keys; a NUM_CPE that belongs
            // to another series or client changes nothing.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET EST_PROCESO = @proceso, COD_ESTD_SUNAT = @estado, FLAG_ENVIO_ANUL = @flag WHERE NUM_CPE = @numcpe AND" + FiltroDocumento,
                Documento(cliente, tipoCpe, serie, correlativo, "@proceso", estadoProceso, "@estado", estadoSunat, "@flag", flagAnulacion, "@numcpe", numcpe));
        }

        /// <summary>La orden de baja vuelve a pendiente, sin ticket ni correlativo, para enviarse otra vez.</summary>
        public bool ActualizarDatosBajaParaReenvio(string numcpe)
        {
            // Clearing the ticket and correlative lets the order get a new communication number,
            // because ObternerCorrelativoComBaja_DA skips NULL correlatives.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET TICKET_ID_RECEP_SUNAT = NULL, TXT_CORRELATIVO_BAJA = NULL, TXT_COD_COM_BAJA = NULL, " +
                "COD_ESTD_SUNAT = '101', EST_PROCESO = '02' WHERE NUM_CPE = @numcpe AND COD_IDEN_CB = 'C'", "@numcpe", numcpe);
        }

        public bool ActualizarDatosBajaRechazado(string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = '104', EST_PROCESO = '01' WHERE NUM_CPE = @numcpe AND COD_IDEN_CB = 'C'", "@numcpe", numcpe);
        }

        /// <summary>Anula (105) los comprobantes de la lista.</summary>
        public bool ActualizarBolNotasToAnulacion(string numCpes)
        {
            // FLAG_ENVIO_ANUL "2" goes with status 105 on each listed document.
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ESTD_SUNAT = '105', EST_PROCESO = '01', FLAG_ENVIO_ANUL = '2' WHERE FIND_IN_SET(NUM_CPE, @lista)",
                "@lista", numCpes);
        }

        /// <summary>La orden de baja queda aceptada con las fechas y el codigo de la respuesta.</summary>
        public bool UpdateDataSunatRegistroBaja(string numcpe, string fechaRecepcion, string fechaRespuesta, string codigo)
        {
            return EstadoConRespuesta(numcpe, "102", fechaRecepcion, fechaRespuesta, codigo);
        }

        public bool UpdateDataSunatRegistroRechazado(string numcpe, string fechaRecepcion, string fechaRespuesta, string codigo)
        {
            return EstadoConRespuesta(numcpe, "104", fechaRecepcion, fechaRespuesta, codigo);
        }
        #endregion

        #region consultas
        public static bool ObternerNumIntentosCabeceraDA(ref DataTable dt, string numcpe, string cliente)
        {
            // The column is aliased numIntentos; the result is false when NUM_CPE does not belong
            // to the client.
            return Consultar(ref dt, "SELECT FLAG_NUM_INT AS numIntentos FROM cpe_cabecera WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente",
                "@numcpe", numcpe, "@cliente", cliente);
        }

        /// <summary>
        /// El correlativo del resumen (TXT_CORRELATIVO_RESUMEN) en que se declaro el documento y el
        /// de la comunicacion de baja (TXT_CORRELATIVO_BAJA) de su orden de baja; con esAnulacion
        /// se busca la orden de baja en lugar del documento.
        /// </summary>
        public bool ObtenerCorrelativoDA(ref DataTable dt, string tipoCpe, string serie, string correlativo, string cliente, bool esAnulacion, bool esBoleta)
        {
            // The LEFT JOIN keeps a document that is in no summary, with TXT_CORRELATIVO_RESUMEN
            // NULL. The subquery takes the newest order by NUM_CPE, and comparing the (... = 'C')
            // test with @esAnulacion picks either orders or ordinary documents.
            return Consultar(ref dt, "SELECT r.TXT_CORRELATIVO_RESUMEN, (SELECT b.TXT_CORRELATIVO_BAJA FROM cpe_cabecera b WHERE b.COD_IDEN_CB = 'C' AND b.COD_CLIENTE_EMIS = d.COD_CLIENTE_EMIS " +
                "AND b.COD_TIP_CPE = d.COD_TIP_CPE AND b.TXT_SERIE = d.TXT_SERIE AND b.TXT_CORRELATIVO = d.TXT_CORRELATIVO ORDER BY b.NUM_CPE DESC LIMIT 1) AS TXT_CORRELATIVO_BAJA " +
                "FROM cpe_cabecera d LEFT JOIN cpe_cabecera r ON r.NUM_CPE = d.NUM_CPE_RESUMEN WHERE d.COD_CLIENTE_EMIS = @cliente AND d.COD_TIP_CPE = @tipo " +
                "AND d.TXT_SERIE = @serie AND d.TXT_CORRELATIVO = @correlativo AND (COALESCE(d.COD_IDEN_CB, '') = 'C') = @esAnulacion ORDER BY d.NUM_CPE DESC LIMIT 1",
                Documento(cliente, tipoCpe, serie, correlativo, "@esAnulacion", esAnulacion));
        }

        /// <summary>Los NUM_CPE, separados por comas, de los documentos con ese tipo, serie y numero.</summary>
        public bool consultaNumcpesBoletasDA(ref string numCpes, FAC_DET_RESUMEN detalle, string tipoCpe, string serie, string correlativo, string cliente)
        {
            DataTable dt = null;
            bool bln = Consultar(ref dt, "SELECT NUM_CPE FROM cpe_cabecera WHERE" + FiltroDocumento + SoloDocumentos, Documento(cliente, tipoCpe, serie, correlativo));
            // The NUM_CPE values are joined with bare commas, the form FIND_IN_SET expects; both
            // an error and no match give "".
            numCpes = dt == null ? string.Empty : string.Join(",", dt.AsEnumerable().Select(f => Texto(f["NUM_CPE"])));
            return bln;
        }

        /// <summary>
        /// Los datos que pide la consulta integrada del documento con ese tipo, serie y numero;
        /// sus NUM_CPE quedan en numCpes.
        /// </summary>
        public DataTable consultaNumcpesBoletasDAIntegracion(ref string numCpes, string tipoCpe, string serie, string correlativo, string cliente)
        {
            // Unlike the other readers this has no try, so a database error reaches the caller.
            DataTable dt = ClsConexionMysql.Consultar("SELECT NUM_CPE, NUM_RUC_EMIS, COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO, FEC_EMIS, MNT_TOT FROM cpe_cabecera WHERE" +
                FiltroDocumento + SoloDocumentos, Documento(cliente, tipoCpe, serie, correlativo));
            numCpes = string.Join(",", dt.AsEnumerable().Select(f => Texto(f["NUM_CPE"])));
            return dt;
        }

        /// <summary>El NUM_CPE de la orden de baja del documento con ese tipo, serie y numero.</summary>
        public bool consultaNumcpesOrdenDeAnulacionDA(ref string numCpeOrden, string tipoCpe, string serie, string correlativo, string cliente)
        {
            DataTable dt = null;
            // ORDER BY NUM_CPE DESC picks the newest order; when there is none, numCpeOrden keeps
            // its previous value.
            bool bln = Consultar(ref dt, "SELECT NUM_CPE FROM cpe_cabecera WHERE" + FiltroDocumento + " AND COD_IDEN_CB = 'C' ORDER BY NUM_CPE DESC LIMIT 1",
                Documento(cliente, tipoCpe, serie, correlativo));
            if (bln) numCpeOrden = Texto(dt.Rows[0]["NUM_CPE"]);
            return bln;
        }

        /// <summary>Llena referenciado con el documento de ese tipo, serie y numero.</summary>
        public bool consultaNumcpesBoletasRef_For_CI_DA(FAC_CABECERA referenciado, string tipoCpe, string serie, string correlativo, string cliente)
        {
            DataTable dt = null;
            // LIMIT 1 after ORDER BY NUM_CPE takes the oldest matching document.
            bool bln = Consultar(ref dt, "SELECT * FROM cpe_cabecera WHERE" + FiltroDocumento + SoloDocumentos + " ORDER BY NUM_CPE LIMIT 1",
                Documento(cliente, tipoCpe, serie, correlativo));
            // Fills the caller's object in place; only the columns Cabecera copies change.
            if (bln) Cabecera(dt.Rows[0], referenciado);
            return bln;
        }
        #endregion
    }
}
