namespace GARTALIO_BE
{
    /// <summary>
    /// Serie y numero de una guia de remision citada en un comprobante.
    /// </summary>
    public class Cls_GUIA_REMISION
    {
        public string SERIECORRELATIVO { get; set; }
    }
}
