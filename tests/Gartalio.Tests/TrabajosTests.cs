using System.Collections.Generic;
using System.IO;
using GARTALIO_BE;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>Each job from its public call, checked in the database and on disk.</summary>
    public class TrabajosTests
    {
        [Fact]
        public void Factura_SeEnviaYSeGuardaAceptada_YSuReenvioVaPorLaConsultaDeCdr()
        {
            FAC_CABECERA cabecera = NuevoComprobante("FAC" + Numero(), "01", "F001");
            var generador = new ClsGeneracionXML();

            Assert.True(generador.GeneracionXml(cabecera, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), Parametros()));

            var fila = Documento(cabecera.NUM_CPE);
            Assert.Equal("102", fila["COD_ESTD_SUNAT"]);
            Assert.Equal("01", fila["EST_PROCESO"]);
            Assert.Equal("0", fila["COD_RPTA_ENV_SUNAT"]);
            string carpeta = CarpetaDelDia(cabecera.FEC_EMIS);
            Assert.True(File.Exists(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + ".XML")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + ".PDF")));
            Assert.Contains("ha sido aceptada", File.ReadAllText(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + "-R.XML")));

            Assert.True(generador.GeneracionXml(cabecera, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), Parametros()));
            fila = Documento(cabecera.NUM_CPE);
            Assert.Equal("1033", fila["COD_ERROR_SUNAT"]);
            Assert.Equal("102", fila["COD_ESTD_SUNAT"]);
        }
    }
}
