namespace GARTALIO_BE
{
    /// <summary>
    /// Datos leidos de la constancia de recepcion (CDR).
    /// </summary>
    public class FAC_CDR
    {
        public string ID { get; set; }
        public string IssueDate { get; set; }
        public string IssueTime { get; set; }
        public string ResponseDate { get; set; }
        public string ResponseTime { get; set; }
        public string ResponseCode { get; set; }
        public string Description { get; set; }
        public string XMLCDR { get; set; }
    }
}
