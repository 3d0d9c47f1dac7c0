using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GARTALIO_BE;

namespace ZENDAREL
{
    /// <summary>
    /// Firma los documentos: lee &lt;VRutaTemporal&gt;&lt;nombre&gt;.XML, pone una firma XML
    /// envuelta (RSA-SHA1, con el certificado en KeyInfo) en el ExtensionContent vacio de
    /// ext:UBLExtensions y escribe &lt;VRutaTemplateFirmado&gt;&lt;nombre&gt;.XML, el archivo que
    /// ClsEnvioSunat comprime y envia.
    /// </summary>
    public class ClsFirmaDigitalv2
    {
        public const string NamespaceExtensiones = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ClsFirmaDigitalv2));

        /// <summary>
        /// Devuelve el documento firmado en sContenidoXml. Devuelve false, sin escribir el archivo
        /// firmado, cuando el certificado (VRutaCertificado, VPasswordCertificado) no se puede leer
        /// o no esta vigente, o el XML no se puede cargar.
        /// </summary>
        public bool FimaDigitalv2(FAC_PARAMETROS oParametros, string nombreArchivo, ref string sContenidoXml)
        {
            bool blOk = false;
            try
            {
                X509Certificate2 certificado = null;
                if (!new CertificateInfo().ObtenerCertificado(oParametros.VRutaCertificado, oParametros.VPasswordCertificado, ref certificado))
                {
                    throw new InvalidOperationException("No se pudo obtener un certificado vigente de " + oParametros.VRutaCertificado);
                }

                XmlDocument documento = new XmlDocument();
                documento.PreserveWhitespace = true;
                documento.XmlResolver = null;
                documento.Load(oParametros.VRutaTemporal + nombreArchivo + ".XML");

                XmlNamespaceManager espacios = new XmlNamespaceManager(documento.NameTable);
                espacios.AddNamespace("ext", NamespaceExtensiones);
                XmlNode contenido = documento.SelectSingleNode("//ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent[not(*)]", espacios);
                if (contenido == null)
                {
                    throw new InvalidOperationException("El documento no tiene un ext:ExtensionContent vacio para la firma");
                }

                SignedXml firmado = new SignedXml(documento);
                firmado.SigningKey = certificado.PrivateKey;
                firmado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                firmado.Signature.Id = "SignatureSP";
                Reference referencia = new Reference("");
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                firmado.AddReference(referencia);
                KeyInfo datosLlave = new KeyInfo();
                datosLlave.AddClause(new KeyInfoX509Data(certificado));
                firmado.KeyInfo = datosLlave;
                firmado.ComputeSignature();
                contenido.AppendChild(documento.ImportNode(firmado.GetXml(), true));

                documento.Save(oParametros.VRutaTemplateFirmado + nombreArchivo + ".XML");
                sContenidoXml = documento.OuterXml;
                blOk = true;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                blOk = false;
            }
            return blOk;
        }
    }
}
