/*
 * Exercises standalone helpers one call at a time: amount to words, text and decimal clean-up,
 * saving the response XML, running the PDF converter process, issue-date windows, certificate
 * lookup by file and by store, and the ClsVelocyty steps that set header flags and totals. The
 * tests share no state. Files go under Carpeta with a Numero() value in their names, and
 * certificates come from Datos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using GARTALIO_BE;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>The helpers that need no server or database.</summary>
    public class AyudantesTests
    {
        [Fact]
        public void MontoEnLetras_ConCentimos_SinCentimos_YNoNumerico()
        {
            // Cents are always written as two digits over 100, so a whole amount ends in "CON
            // 00/100" and 0.07 reads "CERO CON 07/100". Input that does not parse yields an empty
            // string rather than an exception.
            Assert.Equal("MIL DOSCIENTOS TREINTA Y CUATRO CON 50/100", ConveterNumberText.enletras("1234.50"));
            Assert.Equal("UN MILLON CON 00/100", ConveterNumberText.enletras("1000000"));
            Assert.Equal("CERO CON 07/100", ConveterNumberText.enletras("0.07"));
            Assert.Equal("", ConveterNumberText.enletras("abc"));
        }

        [Fact]
        public void LimpiezaDeTexto_YDeDecimales()
        {
            // Letters, including accented ones, digits, '@', '.' and '-' survive. Spaces,
            // parentheses, '&' and commas are dropped.
            Assert.Equal("SeñorPérezhijos@mail.com-1", Cls_Formatear_Archivos_Planos.RemoveSpecialCharacters("Señor (Pérez) & hijos, @mail.com-1"));
            // The currency prefix and the thousands comma are removed, the minus sign stays, and
            // null becomes "0.00".
            Assert.Equal("1234.50", Cls_Formatear_Archivos_Planos.RemoveSpecialCharactersForDecimal("S/ 1,234.50"));
            Assert.Equal("-1234.50", Cls_Formatear_Archivos_Planos.RemoveSpecialCharactersForDecimal("S/ -1,234.50"));
            Assert.Equal("0.00", Cls_Formatear_Archivos_Planos.RemoveSpecialCharactersForDecimal(null));
        }

        [Fact]
        public void RespuestaGuardada_OtraQueNoEsXmlNoLaReemplaza()
        {
            string ruta = Path.Combine(Carpeta, "respuesta-" + Numero() + ".XML");
            var archivos = new Cls_GuardarXML_PDF();

            // The first response is saved and the call returns true. The second carries a bare
            // '&', so it is not well-formed XML; the call returns false, and the file keeps the
            // first content, as the last assert reads back.
            Assert.True(archivos.GuardarXMLRespuesta(new FAC_CABECERA { DOC_TRIB_XML_RPTA = "<response><code>0</code></response>" }, ruta));
            Assert.False(archivos.GuardarXMLRespuesta(new FAC_CABECERA { DOC_TRIB_XML_RPTA = "<response><error code='1'>0109-Usuario & clave</error></response>" }, ruta));
            Assert.Contains("<code>0</code>", File.ReadAllText(ruta));
        }

        [Fact]
        public async Task Convertidor_ConMuchaSalidaDeErrores_TerminaYDevuelveSuSalida()
        {
            // The shell writes 300000 bytes to standard error before printing "listo" to standard
            // output. A child whose error pipe is never read blocks once the pipe fills, so the
            // 30-second race fails rather than hangs in that case. Only the standard output bytes
            // may come back.
            Task<byte[]> conversion = Task.Run(() => Cls_CrearPdf.PrintPdf("/bin/sh", Carpeta, "-c \"head -c 300000 /dev/zero >&2; printf listo\""));

            Assert.Same(conversion, await Task.WhenAny(conversion, Task.Delay(30000)));
            Assert.Equal("listo", Encoding.ASCII.GetString(await conversion));
        }

        [Fact]
        public void DiasDeEmision_YFechaDeResumen()
        {
            var validacion = new Cls_Validacion_Dias_Emision();
            // With a limit of 7, a date seven days back, even late in that day, gives true, and
            // one six days back gives false. For the summary check, a time today gives true and
            // tomorrow gives false.
            Assert.True(validacion.ValidaDiasEmisionCPES(DateTime.Today.AddDays(-7).AddHours(23), 7));
            Assert.False(validacion.ValidaDiasEmisionCPES(DateTime.Today.AddDays(-6), 7));
            Assert.True(validacion.ValidaDiasEmisionResumen(DateTime.Today.AddHours(20)));
            Assert.False(validacion.ValidaDiasEmisionResumen(DateTime.Today.AddDays(1)));
        }

        [Fact]
        public void CertificadoDeArchivo_VigenteVencidoClaveErradaYSinArchivo()
        {
            var info = new CertificateInfo();
            X509Certificate2 certificado = null;

            // One certificate variable is reused across the calls. Only the valid file with its
            // password returns true and yields a private key; an expired file, a wrong password
            // and a missing path each return false.
            Assert.True(info.ObtenerCertificado(Datos("certificado.pfx"), "clave123", ref certificado));
            Assert.True(certificado.HasPrivateKey);
            Assert.False(info.ObtenerCertificado(Datos("vencido.pfx"), "clave123", ref certificado));
            Assert.False(info.ObtenerCertificado(Datos("certificado.pfx"), "otra", ref certificado));
            Assert.False(info.ObtenerCertificado(Datos("no-existe.pfx"), "clave123", ref certificado));
            Assert.Contains("EMISOR DE PRUEBA", info.ReadSignatureByFile(Datos("certificado.pfx"), "clave123").Subject);
        }

        [Fact]
        public void CertificadoDeAlmacen_SinCertificadoValidoDaNull_SinUbicacionFalla()
        {
            var info = new CertificateInfo();
            X509Certificate2 certificado = new X509Certificate2();

            // A thumbprint that matches nothing still returns true but sets the certificate to
            // null. A null store location returns false.
            Assert.True(info.ObtenerCertificado("My", "CurrentUser", "00FF00FF", ref certificado));
            Assert.Null(certificado);
            Assert.False(info.ObtenerCertificado("My", null, "00FF00FF", ref certificado));
            Assert.Null(CertificateInfo.GetCertificatesList(null));
        }

        [Fact]
        public void FormaDePago_AnticipoPrimeroLuegoDescuento_SinNingunoTotalDeTributos()
        {
            var velocity = new ClsVelocyty();
            // The branch follows the amount's text, not its value. "0" counts as a prepayment and
            // wins over the discount, "0.00" falls through to the global discount, and with
            // neither present the tax-total flag is set. Each header ends up with exactly one of
            // the three flags.
            var anticipo = new FAC_CABECERA { MNT_ANTICIPO = "0", MNT_TOT_DESC_GLOBAL = "5.00" };
            var descuento = new FAC_CABECERA { MNT_ANTICIPO = "0.00", MNT_TOT_DESC_GLOBAL = "5.00" };
            var ninguno = new FAC_CABECERA { MNT_ANTICIPO = "", MNT_TOT_DESC_GLOBAL = "0.00" };

            velocity.PaymentTerms(anticipo);
            velocity.PaymentTerms(descuento);
            velocity.PaymentTerms(ninguno);

            Assert.True(anticipo.prepaidpayment && !anticipo.AllowanceCharge && !anticipo.taxtotal);
            Assert.True(!descuento.prepaidpayment && descuento.AllowanceCharge && !descuento.taxtotal);
            Assert.True(!ninguno.prepaidpayment && !ninguno.AllowanceCharge && ninguno.taxtotal);
        }

        [Fact]
        public void IgvDeGratuitas_SumaSoloPositivos_YMarcaIvapConAfectacion17()
        {
            var velocity = new ClsVelocyty();
            // The header's 9.99 is replaced, not added to: 1.80 + 0.00 + 3.60 gives 5.40. esivap
            // stays false while the affectation-17 line is zero. Once that line carries 0.40, the
            // total is 5.80 and esivap turns true.
            var cabecera = new FAC_CABECERA { MNT_TOT_TRIB_IGV_GRATUITAS = "9.99" };
            var lineas = new List<FAC_DET_CABECERA>
            {
                new FAC_DET_CABECERA { VAL_CALCULO_IGV_GRATUITAS = "1.80", COD_TIP_AFECT_IGV_ITEM = "11" },
                new FAC_DET_CABECERA { VAL_CALCULO_IGV_GRATUITAS = "0.00", COD_TIP_AFECT_IGV_ITEM = "17" },
                new FAC_DET_CABECERA { VAL_CALCULO_IGV_GRATUITAS = "3.60", COD_TIP_AFECT_IGV_ITEM = "12" }
            };

            velocity.CalculoIGVGratuitas(cabecera, lineas);
            Assert.Equal("5.40", cabecera.MNT_TOT_TRIB_IGV_GRATUITAS);
            Assert.False(cabecera.esivap);

            lineas[1].VAL_CALCULO_IGV_GRATUITAS = "0.40";
            velocity.CalculoIGVGratuitas(cabecera, lineas);
            Assert.Equal("5.80", cabecera.MNT_TOT_TRIB_IGV_GRATUITAS);
            Assert.True(cabecera.esivap);
        }

        [Fact]
        public void GuiasDeRemision_SeparaPorPuntoYComaSinVacios()
        {
            // Splitting on ';' drops the empty segment and the lone "." so two guides remain. An
            // empty field gives an empty list.
            var guias = new ClsVelocyty().GuiasRemision(new FAC_CABECERA { GUIA_REMISION = "T001-1;;T001-2;." });

            Assert.Equal(new[] { "T001-1", "T001-2" }, guias.ConvertAll(g => g.SERIECORRELATIVO));
            Assert.Empty(new ClsVelocyty().GuiasRemision(new FAC_CABECERA { GUIA_REMISION = "" }));
        }
    }
}
