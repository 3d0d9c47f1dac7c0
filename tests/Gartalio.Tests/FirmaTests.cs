/*
 * Builds an invoice XML with ClsGeneracionXML, signs it with ClsFirmaDigitalv2 and checks the
 * result with SignedXml against the test certificate. DocumentoTemporal writes the unsigned file
 * where the signer reads it by name. The signer writes the signed copy to VRutaTemplateFirmado and
 * returns its text by reference.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GARTALIO_BE;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>ClsFirmaDigitalv2 on a document written as GeneracionXml writes it.</summary>
    public class FirmaTests
    {
        /// <summary>Writes the temporary XML of a new invoice and returns its file name.</summary>
        public static string DocumentoTemporal(FAC_PARAMETROS parametros, FAC_CABECERA cabecera)
        {
            var generador = new ClsGeneracionXML();
            string xml = "";
            Assert.True(generador.GenerarContenidoXml(cabecera, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), parametros, ref xml));
            // The path joins VRutaTemporal, which ends in a separator, the header's NOMBRE_ARCHIVO
            // and .XML; FimaDigitalv2 later receives only the name.
            Assert.True(generador.CrearXML(xml, parametros.VRutaTemporal + cabecera.NOMBRE_ARCHIVO + ".XML"));
            return cabecera.NOMBRE_ARCHIVO;
        }

        private static bool Verifica(XmlDocument documento)
        {
            var firmado = new SignedXml(documento);
            firmado.LoadXml((XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // The true argument makes CheckSignature test only the signature value and its
            // references, not the certificate's validity or chain. With no Signature element,
            // LoadXml receives null and throws.
            return firmado.CheckSignature(new X509Certificate2(Datos("certificado.pfx"), "clave123"), true);
        }

        [Fact]
        public void FirmaEnvuelta_EnExtensionContent_VerificaYSeRompeAlCambiarUnByte()
        {
            FAC_PARAMETROS parametros = Parametros();
            string nombre = DocumentoTemporal(parametros, NuevoComprobante("FIR" + Numero(), "01", "F001"));
            string firmado = "";

            Assert.True(new ClsFirmaDigitalv2().FimaDigitalv2(parametros, nombre, ref firmado));

            // Whitespace is preserved on load because reformatting would change the signed bytes,
            // and OuterXml would no longer equal the returned text.
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.Load(parametros.VRutaTemplateFirmado + nombre + ".XML");
            Assert.Equal(documento.OuterXml, firmado);
            Assert.Equal("ExtensionContent", documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0].ParentNode.LocalName);
            Assert.True(Verifica(documento));

            var alterado = new XmlDocument { PreserveWhitespace = true };
            // Replace changes every >118.00< text node, including the payable amount. That breaks
            // the digest, so the signature no longer verifies.
            alterado.LoadXml(firmado.Replace(">118.00<", ">118.01<"));
            Assert.False(Verifica(alterado));
        }

        [Fact]
        public void ClaveErrada_CertificadoVencido_OXmlIlegible_NoFirman()
        {
            FAC_PARAMETROS parametros = Parametros();
            string nombre = DocumentoTemporal(parametros, NuevoComprobante("FIR" + Numero(), "01", "F001"));
            string firmado = "";

            // Each failing case reuses the same unsigned file: a wrong password first, then an
            // expired certificate with a fresh parameter set.
            parametros.VPasswordCertificado = "otra";
            Assert.False(new ClsFirmaDigitalv2().FimaDigitalv2(parametros, nombre, ref firmado));
            parametros = Parametros();
            parametros.VRutaCertificado = Datos("vencido.pfx");
            Assert.False(new ClsFirmaDigitalv2().FimaDigitalv2(parametros, nombre, ref firmado));
            // Checked after both attempts, so it shows that neither one left a signed file behind.
            Assert.False(File.Exists(parametros.VRutaTemplateFirmado + nombre + ".XML"));

            // An unclosed root element makes the file malformed XML; the signer returns false and
            // firmado stays empty.
            File.WriteAllText(Parametros().VRutaTemporal + nombre + ".XML", "<Invoice>");
            Assert.False(new ClsFirmaDigitalv2().FimaDigitalv2(Parametros(), nombre, ref firmado));
            Assert.Equal("", firmado);
        }
    }
}
