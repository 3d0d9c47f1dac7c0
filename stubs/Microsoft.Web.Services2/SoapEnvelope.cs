// Stand-in for Microsoft.Web.Services2 (WSE 2.0), which no package registry serves: only the
// members that SendEnvelope and WsConex_Sunat call, sending for real through HttpWebRequest.
using System.Xml;

namespace Microsoft.Web.Services2
{
    /// <summary>
    /// A SOAP 1.1 envelope. A new one already holds an empty Envelope with Header and Body.
    /// </summary>
    public class SoapEnvelope : XmlDocument
    {
        public const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        public SoapEnvelope()
        {
            LoadXml("<soap:Envelope xmlns:soap='" + SoapNamespace + "'><soap:Header /><soap:Body /></soap:Envelope>");
        }

        /// <summary>The Header element of the envelope now loaded, or null when it has none.</summary>
        public XmlElement Header
        {
            get
            {
                if (DocumentElement == null) return null;
                foreach (XmlNode hijo in DocumentElement.ChildNodes)
                {
                    if (hijo is XmlElement elemento && elemento.LocalName == "Header" && elemento.NamespaceURI == SoapNamespace)
                        return elemento;
                }
                return null;
            }
        }
    }
}
