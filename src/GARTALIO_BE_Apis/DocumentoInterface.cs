namespace GARTALIO_BE_Apis
{
    /// <summary>
    /// Comprobante por el que se pregunta a la consulta de estado en linea; fechaEmision va como
    /// dd/MM/yyyy.
    /// </summary>
    public class DocumentoInterface
    {
        public string numRuc { get; set; }
        public string codComp { get; set; }
        public string numeroSerie { get; set; }
        public string numero { get; set; }
        public string fechaEmision { get; set; }
        public decimal monto { get; set; }
    }
}
