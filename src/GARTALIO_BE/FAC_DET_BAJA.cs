namespace GARTALIO_BE
{
    /// <summary>
    /// Documento que una comunicacion de baja anula.
    /// </summary>
    public class FAC_DET_BAJA
    {
        public string COD_TIP_CPE { get; set; }
        public string TXT_SERIE { get; set; }
        public string TXT_CORRELATIVO { get; set; }
        public string TXT_DESC_MTVO_BAJA { get; set; }
    }
}
