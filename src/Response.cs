/*
 * Holds a service reply's fault code and text, the application response bytes and a ticket, all
 * starting as null.
 */
namespace ZENDAREL
{
    public class Response
    {
        public string faultcode { get; set; }
        public string faultstring { get; set; }
        public byte[] applicationResponse { get; set; }
        public string ticket { get; set; }

        public Response()
        {
            faultcode = null;
            faultstring = null;
            applicationResponse = null;
            ticket = null;
        }
    }
}
