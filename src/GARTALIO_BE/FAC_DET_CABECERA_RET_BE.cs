/*
 * Holds one related document of a withholding as strings: its identity and total, the payment, the
 * amount withheld and the net paid.
 */
namespace GARTALIO_BE
{
    /// <summary>
    /// Documento relacionado de un comprobante de retencion.
    /// </summary>
    public class FAC_DET_CABECERA_RET_BE
    {
        public string COD_TIP_DOC_REL { get; set; }
        public string TXT_SERIE_REL { get; set; }
        public string TXT_CORRELATIVO_REL { get; set; }
        public string FEC_EMIS_REL { get; set; }
        public string MNT_TOT_REL { get; set; }
        public string FEC_PAGO { get; set; }
        public string MNT_PAGO { get; set; }
        /// <summary>
        /// Amount withheld on this payment; MNT_NETO_PAGADO is what remains of it.
        /// </summary>
        public string MNT_RET { get; set; }
        public string FEC_RET { get; set; }
        public string MNT_NETO_PAGADO { get; set; }
    }
}
