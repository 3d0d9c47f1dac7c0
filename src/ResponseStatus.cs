/*
 * Holds the fields of a service outcome: status code, content bytes, fault code and text, XML and
 * a description. The constructor nulls every field except description.
 */
using ZENDAREL;

namespace ZENDAREL
{
    public class ResponseStatus
    {
        public string statusCode { get; set; }
        public byte[] content { get; set; }
        public string faultcode { get; set; }
        public string faultstring { get; set; }
        public string xml { get; set; }
        public string description { get; set; }

        public ResponseStatus()
        {    
            this.content = null;
            this.statusCode = null;
            this.faultcode = null;   
            this.faultstring = null;
            this.xml = null;
        }
    }
}
