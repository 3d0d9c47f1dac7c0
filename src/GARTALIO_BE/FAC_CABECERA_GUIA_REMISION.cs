/*
 * Holds one cpe_guia_remision row as strings, from sender (REM) and recipient (DEST) through the
 * transfer details to the response fields. ClsCpe_Cabecera_DA saves the response fields with the
 * same update it uses for invoices and summaries.
 */
namespace GARTALIO_BE
{
    /// <summary>
    /// Cabecera de una guia de remision.
    /// </summary>
    public class FAC_CABECERA_GUIA_REMISION
    {
        public string NUM_CPE { get; set; }
        public string COD_CLIENTE_EMIS { get; set; }
        public string NUM_RUC_REM { get; set; }
        public string NOM_RZN_SOC_REM { get; set; }
        public string COD_TIP_CPE { get; set; }
        public string TXT_SERIE { get; set; }
        public string TXT_CORRELATIVO { get; set; }
        public string FEC_EMIS { get; set; }
        public string COD_TIP_NIF_DEST { get; set; }
        public string NUM_RUC_DEST { get; set; }
        public string NOM_RZN_SOC_DEST { get; set; }
        public string COD_MTVO_TRASLADO { get; set; }
        public string FEC_INI_TRASLADO { get; set; }
        public string MNT_TOT_PESO_BRUTO { get; set; }
        public string COD_UND_PESO_BRUTO { get; set; }
        public string TXT_UBIGEO_PARTIDA { get; set; }
        public string TXT_DIR_PARTIDA { get; set; }
        public string TXT_UBIGEO_LLEGADA { get; set; }
        public string TXT_DIR_LLEGADA { get; set; }
        public string NOMBRE_ARCHIVO { get; set; }
        /// <summary>
        /// Written, with the other response fields below, by
        /// UpdateCabeceraRptaSunat_GUIAREMISION_DA; a null status keeps the stored one.
        /// </summary>
        public string COD_ESTD_SUNAT { get; set; }
        public string EST_PROCESO { get; set; }
        public string TXT_RESP { get; set; }
        public string COD_RPTA_ENV_SUNAT { get; set; }
        public string TICKET_ID_RECEP_SUNAT { get; set; }
        public string FEC_RECEP_DOC_SUNAT { get; set; }
        public string HOR_RECEP_DOC_SUNAT { get; set; }
        public string FEC_GENE_DOC_SUNAT { get; set; }
        public string HOR_GENE_DOC_SUNAT { get; set; }
        /// <summary>
        /// Series and number of a guide that this one replaces;
        /// UpdateCabeceraRptaSunat_GUIAREMISION_BAJA_DA sets the guide with that series and number
        /// of the same client to 105.
        /// </summary>
        public string TXT_SERIE_BAJA { get; set; }
        public string TXT_CORRELATIVO_BAJA { get; set; }
        public string TXT_SERIE_CORRELATIVO_BAJA { get; set; }
        public string DOC_TRIB_XML_ENVIO { get; set; }
        public string DOC_TRIB_XML_RPTA { get; set; }
        public byte[] DOC_TRIB_PDF { get; set; }
    }
}
