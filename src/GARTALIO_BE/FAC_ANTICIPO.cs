namespace GARTALIO_BE
{
    /// <summary>
    /// Anticipo aplicado a un comprobante.
    /// </summary>
    public class FAC_ANTICIPO
    {
        public string COD_TIP_DOC_ANTICIPO { get; set; }
        public string NUM_DOC_ANTICIPO { get; set; }
        public string MNT_ANTICIPO { get; set; }
    }
}
