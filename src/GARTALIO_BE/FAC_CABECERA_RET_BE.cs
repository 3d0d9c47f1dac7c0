/*
 * Holds one cpe_retencion row: the withholding regime, rate and totals, the response fields and
 * the stored XML and PDF. ClsCpe_Cabecera_DA saves the response through the shared update.
 */
namespace GARTALIO_BE
{
    /// <summary>
    /// Cabecera de un comprobante de retencion.
    /// </summary>
    public class FAC_CABECERA_RET_BE
    {
        public string NUM_CPE { get; set; }
        public string COD_CLIENTE_EMIS { get; set; }
        public string NUM_RUC_EMIS { get; set; }
        public string NOM_RZN_SOC_EMIS { get; set; }
        public string COD_TIP_CPE { get; set; }
        public string TXT_SERIE { get; set; }
        public string TXT_CORRELATIVO { get; set; }
        public string FEC_EMIS { get; set; }
        public string COD_TIP_NIF_RECP { get; set; }
        public string NUM_IDEN_RECP { get; set; }
        public string NOM_RZN_SOC_RECP { get; set; }
        public string COD_REGIMEN_RET { get; set; }
        public string TASA_RET { get; set; }
        public string MNT_TOT_RET { get; set; }
        public string MNT_TOT_PAGADO { get; set; }
        public string TXT_TOTAL_EN_LETRAS { get; set; }
        public string NOMBRE_ARCHIVO { get; set; }
        public string COD_ESTD_SUNAT { get; set; }
        public string EST_PROCESO { get; set; }
        public string TXT_RESP { get; set; }
        /// <summary>
        /// This is the field the shared response update writes to the table.
        /// </summary>
        public string COD_RPTA_ENV_SUNAT { get; set; }
        /// <summary>
        /// The shared response update does not use this field; it writes COD_RPTA_ENV_SUNAT.
        /// </summary>
        public string COD_RPTA_ENV_SUNAT_RET { get; set; }
        public string TICKET_ID_RECEP_SUNAT { get; set; }
        public string FEC_RECEP_DOC_SUNAT { get; set; }
        public string HOR_RECEP_DOC_SUNAT { get; set; }
        public string FEC_GENE_DOC_SUNAT { get; set; }
        public string HOR_GENE_DOC_SUNAT { get; set; }
        public string DOC_TRIB_XML_ENVIO_RET { get; set; }
        public string DOC_TRIB_XML_RPTA_RET { get; set; }
        public byte[] VDOC_TRIB_PDF_RET { get; set; }
    }
}
