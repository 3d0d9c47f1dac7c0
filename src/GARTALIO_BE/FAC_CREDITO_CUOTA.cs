namespace GARTALIO_BE
{
    /// <summary>
    /// Cuota de un pago al credito.
    /// </summary>
    public class FAC_CREDITO_CUOTA
    {
        public string NUM_CUOTA { get; set; }
        public string MNT_CUOTA { get; set; }
        public string FEC_VENC_CUOTA { get; set; }
    }
}
