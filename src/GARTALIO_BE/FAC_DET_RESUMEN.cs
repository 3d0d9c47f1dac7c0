/*
 * Holds one summary line, built by ClsCpe_Cabecera_DA.ObtenerCpsDelResumen from a cpe_cabecera
 * row. The key fields depend on whether the row declares a document or cancels one.
 */
namespace GARTALIO_BE
{
    /// <summary>
    /// Linea de un resumen diario: declaracion (ESTAD_ITEM "1") o anulacion (ESTAD_ITEM "3", COD_IDEN_CB "C").
    /// </summary>
    public class FAC_DET_RESUMEN
    {
        /// <summary>
        /// On a cancellation line this is the annulled document's NUM_CPE, and it is null when no
        /// such document is found.
        /// </summary>
        public string NUM_CPE { get; set; }
        /// <summary>
        /// Null on a declaration line.
        /// </summary>
        public string NUMCPE_REGISTROBAJA { get; set; }
        public string COD_IDEN_CB { get; set; }
        public string ESTAD_ITEM { get; set; }
        public string NUM_RUC_EMIS { get; set; }
        public string COD_TIP_CPE { get; set; }
        public string TXT_SERIE { get; set; }
        public string TXT_CORRELATIVO { get; set; }
        public string FEC_EMIS { get; set; }
        public string COD_MND { get; set; }
        public string COD_TIP_NIF_RECP { get; set; }
        public string NUM_IDEN_RECP { get; set; }
        public string MNT_TOT_GRAVADO { get; set; }
        public string MNT_TOT_TRIB_IGV { get; set; }
        public string MNT_TOT { get; set; }
    }
}
