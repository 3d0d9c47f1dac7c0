namespace GARTALIO_BE
{
    /// <summary>
    /// Linea de una guia de remision.
    /// </summary>
    public class FAC_DET_CABECERA_GUIA_REMISION
    {
        public string NUM_LIN_ITEM { get; set; }
        public string COD_ITEM { get; set; }
        public string TXT_DESC_ITEM { get; set; }
        public string COD_UNID_ITEM { get; set; }
        public string CANT_UNID_ITEM { get; set; }
    }
}
