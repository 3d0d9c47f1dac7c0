/*
 * Checks ClsUtil_Class, plus one send through ClsGeneracionXML, against the real database. Each
 * test creates its documents with NuevoComprobante or Insertar under a fresh "DA"+Numero() client
 * code, calls the method, then reads the row back with Documento and compares column values. The
 * fresh client codes keep per-client counts, such as the daily correlativos, apart from other
 * tests' rows. The response tests build an authority reply in XML and check how its code, note and
 * timestamp map onto state columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GARTALIO_BE;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>The ClsUtil_Class rules that rest on the data access, checked in the database.</summary>
    public class DatosTests
    {
        /// <summary>
        /// Builds a minimal ApplicationResponse with the UBL namespaces; only ResponseCode,
        /// Description and the presence of a Note vary. ResponseDate and ResponseTime differ from
        /// IssueDate and IssueTime, so the stored timestamp shows which pair was read.
        /// </summary>
        private static string Cdr(string codigo, string descripcion, bool conNota)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ar:ApplicationResponse xmlns:ar=\"urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2\" " +
                "xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
                "<cbc:ID>123</cbc:ID><cbc:IssueDate>2026-12-01</cbc:IssueDate><cbc:IssueTime>10:11:12</cbc:IssueTime><cbc:ResponseDate>2026-12-02</cbc:ResponseDate>" +
                "<cbc:ResponseTime>13:14:15</cbc:ResponseTime>" + (conNota ? "<cbc:Note>4252 - El dato ingresado no cumple con el formato</cbc:Note>" : "") +
                "<cac:DocumentResponse><cac:Response><cbc:ReferenceID>F001-1</cbc:ReferenceID><cbc:ResponseCode>" + codigo + "</cbc:ResponseCode>" +
                "<cbc:Description>" + descripcion + "</cbc:Description></cac:Response></cac:DocumentResponse></ar:ApplicationResponse>";
        }

        /// <summary>
        /// Stores the reply on a new document and runs the update, which must return true. Returns
        /// COD_ESTD_SUNAT, EST_PROCESO, COD_RPTA_ENV_SUNAT and FEC_GENE_DOC_SUNAT from the row, in
        /// that order.
        /// </summary>
        private static string[] Respuesta(string codigo, string descripcion, bool conNota)
        {
            FAC_CABECERA cabecera = NuevoComprobante("DA" + Numero(), "01", "F001");
            cabecera.DOC_TRIB_XML_RPTA = Cdr(codigo, descripcion, conNota);
            Assert.True(new ClsUtil_Class().UpdateCabeceraRptaSunat_BL(ref cabecera));
            var fila = Documento(cabecera.NUM_CPE);
            return new[] { fila["COD_ESTD_SUNAT"].ToString(), fila["EST_PROCESO"].ToString(), fila["COD_RPTA_ENV_SUNAT"].ToString(), fila["FEC_GENE_DOC_SUNAT"].ToString() };
        }

        [Fact]
        public void RespuestaDeLaAutoridad_AceptadoConObservacionesRechazadoYPendiente()
        {
            // Code 0 maps to state 102 without a note and 103 with one, both with EST_PROCESO
            // "01". The stored time is ResponseDate and ResponseTime joined by 'T'. Code 2335 maps
            // to 104, while 1500 leaves 101 with process "02". A header without a reply makes the
            // update return false.
            Assert.Equal(new[] { "102", "01", "0", "2026-12-02T13:14:15" }, Respuesta("0", "La Factura numero F001-1, ha sido aceptada", false));
            Assert.Equal(new[] { "103", "01", "0", "2026-12-02T13:14:15" }, Respuesta("0", "La Factura numero F001-1, ha sido aceptada", true));
            Assert.Equal("104", Respuesta("2335", "El documento electronico ingresado ha sido alterado", false)[0]);
            string[] pendiente = Respuesta("1500", "Error de recepcion, vuelva a enviar", false);
            Assert.Equal("101", pendiente[0]);
            Assert.Equal("02", pendiente[1]);
            var sinRespuesta = new FAC_CABECERA();
            Assert.False(new ClsUtil_Class().UpdateCabeceraRptaSunat_BL(ref sinRespuesta));
        }

        [Fact]
        public void FallaDelServidorAlEnviar_RegistraElCodigoYDejaPendienteConUnIntentoMas()
        {
            FAC_CABECERA cabecera = NuevoComprobante("DA" + Numero(), "01", "F001");
            cabecera.NOMBRE_ARCHIVO = cabecera.NUM_RUC_EMIS + "-01-F001-1" + cabecera.TXT_CORRELATIVO;

            // GeneracionXml returns true even though the send fails. The failure shows only in the
            // row: error code 0151, one attempt counted, state 101 and process "02".
            Assert.True(new ClsGeneracionXML().GeneracionXml(cabecera, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), Parametros()));

            var fila = Documento(cabecera.NUM_CPE);
            Assert.Equal("0151", fila["COD_ERROR_SUNAT"]);
            Assert.Equal(1, Convert.ToInt32(fila["FLAG_NUM_INT"]));
            Assert.Equal("101", fila["COD_ESTD_SUNAT"]);
            Assert.Equal("02", fila["EST_PROCESO"]);
        }

        [Fact]
        public void Correlativos_DeResumenYDeBaja_SonLaCuentaDelDiaMasUno()
        {
            string cliente = "DA" + Numero();
            var cabecera = new FAC_CABECERA();
            var util = new ClsUtil_Class();

            // With no rows for this client, both correlativos start at "1".
            Assert.True(util.ObtenerCorrelativoResumenDiario(ref cabecera, Hoy, cliente));
            Assert.Equal("1", cabecera.TXT_CORRELATIVO_RESUMEN);
            Assert.True(util.ObtenerCorrelativoComBaja_BL(cabecera, "01", Hoy, cliente));
            Assert.Equal("1", cabecera.TXT_CORRELATIVO_BAJA);

            // Two summaries (COD_IDEN_RD "RC") and two cancellation records (COD_IDEN_CB "C") are
            // dated today, plus one summary from yesterday. Only today's rows count, so both next
            // values are 2 + 1 = 3.
            for (int i = 1; i <= 2; i++)
            {
                Insertar("cpe_cabecera", new Dictionary<string, object> { { "COD_CLIENTE_EMIS", cliente }, { "COD_IDEN_RD", "RC" }, { "FEC_EMIS", Hoy } });
                Insertar("cpe_cabecera", new Dictionary<string, object> { { "COD_CLIENTE_EMIS", cliente }, { "COD_IDEN_CB", "C" }, { "FEC_GENER_BAJA", Hoy }, { "TXT_CORRELATIVO_BAJA", i.ToString() } });
            }
            Insertar("cpe_cabecera", new Dictionary<string, object> { { "COD_CLIENTE_EMIS", cliente }, { "COD_IDEN_RD", "RC" }, { "FEC_EMIS", DateTime.Today.AddDays(-1) } });

            Assert.True(util.ObtenerCorrelativoResumenDiario(ref cabecera, Hoy, cliente));
            Assert.Equal("3", cabecera.TXT_CORRELATIVO_RESUMEN);
            Assert.True(util.ObtenerCorrelativoComBaja_BL(cabecera, "01", Hoy, cliente));
            Assert.Equal("3", cabecera.TXT_CORRELATIVO_BAJA);
        }

        [Fact]
        public void InsertarResumen_EnlazaSusComprobantes_YVerificarRaRcReusaElCorrelativo()
        {
            string cliente = "DA" + Numero();
            FAC_CABECERA declarada = NuevoComprobante(cliente, "03", "B001");
            FAC_CABECERA anulada = NuevoComprobante(cliente, "03", "B001");
            // This row is the cancellation order for the voided receipt. It has the same type,
            // series and correlativo, is marked "C", and has cancellation correlativo 4, which the
            // RA check later returns.
            string orden = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "COD_TIP_CPE", "03" }, { "TXT_SERIE", "B001" }, { "TXT_CORRELATIVO", anulada.TXT_CORRELATIVO }, { "COD_IDEN_CB", "C" }, { "TXT_CORRELATIVO_BAJA", "4" }
            });
            var detalles = new List<FAC_DET_RESUMEN>
            {
                new FAC_DET_RESUMEN { NUM_CPE = declarada.NUM_CPE, ESTAD_ITEM = "1" },
                new FAC_DET_RESUMEN { NUM_CPE = anulada.NUM_CPE, NUMCPE_REGISTROBAJA = orden, ESTAD_ITEM = "3", COD_IDEN_CB = "C" }
            };
            string resumen = "", lista = "";

            // The returned list holds the linked rows in detail order. For the voided item, the
            // order row named in NUMCPE_REGISTROBAJA is listed and linked to the summary, while
            // the voided receipt keeps a null NUM_CPE_RESUMEN. The summary row stores the
            // correlativo "7" that was passed in.
            Assert.True(new ClsUtil_Class().InsertarResumenDiarioYActualizacionDetalles(Hoy + "T10:00:00", detalles, cliente, "7", Hoy, ref resumen, ref lista));

            Assert.Equal(declarada.NUM_CPE + "," + orden, lista);
            Assert.Equal("7", Documento(resumen)["TXT_CORRELATIVO_RESUMEN"]);
            Assert.Equal(resumen, Documento(declarada.NUM_CPE)["NUM_CPE_RESUMEN"].ToString());
            Assert.Equal(resumen, Documento(orden)["NUM_CPE_RESUMEN"].ToString());
            Assert.Equal(DBNull.Value, Documento(anulada.NUM_CPE)["NUM_CPE_RESUMEN"]);

            string carpeta = Path.Combine(Carpeta, "rarc" + Numero());
            Directory.CreateDirectory(carpeta);
            // Names follow RUC-type-date without dashes-correlativo. With the RC file for 7
            // present, the incoming "1" becomes the summary's 7. For RA with no matching file the
            // value is left alone. Once the RA file for 4 exists, it becomes the order's
            // cancellation correlativo 4.
            File.WriteAllText(Path.Combine(carpeta, declarada.NUM_RUC_EMIS + "-RC-" + Hoy.Replace("-", "") + "-7.xml"), "<x/>");
            string correlativo = "1";
            new ClsUtil_Class().VerificarExistenciaDeRARC(cliente, declarada.NUM_RUC_EMIS, carpeta, "03", "B001", declarada.TXT_CORRELATIVO, "RC", ref correlativo, false, true);
            Assert.Equal("7", correlativo);
            new ClsUtil_Class().VerificarExistenciaDeRARC(cliente, declarada.NUM_RUC_EMIS, carpeta, "03", "B001", anulada.TXT_CORRELATIVO, "RA", ref correlativo, true, true);
            Assert.Equal("7", correlativo);
            File.WriteAllText(Path.Combine(carpeta, declarada.NUM_RUC_EMIS + "-RA-" + Hoy.Replace("-", "") + "-4.xml"), "<x/>");
            new ClsUtil_Class().VerificarExistenciaDeRARC(cliente, declarada.NUM_RUC_EMIS, carpeta, "03", "B001", anulada.TXT_CORRELATIVO, "RA", ref correlativo, true, true);
            Assert.Equal("4", correlativo);
        }

        [Fact]
        public void Intentos_Flags_YEstadosPorLista()
        {
            string cliente = "DA" + Numero();
            FAC_CABECERA primera = NuevoComprobante(cliente, "03", "B001");
            FAC_CABECERA segunda = NuevoComprobante(cliente, "03", "B001");
            // A stored count of 2 reaches the header as "3", the stored value plus one. Another
            // client code finds nothing and returns false.
            Ejecutar("UPDATE cpe_cabecera SET FLAG_NUM_INT = 2 WHERE NUM_CPE = @n", "@n", primera.NUM_CPE);
            string lista = primera.NUM_CPE + "," + segunda.NUM_CPE;
            var util = new ClsUtil_Class();

            Assert.True(util.ObtenerNumIntentosCabecera(ref primera, primera.NUM_CPE, cliente));
            Assert.Equal("3", primera.FLAG_NUM_INT);
            Assert.False(util.ObtenerNumIntentosCabecera(ref primera, primera.NUM_CPE, "otro" + cliente));

            // Lists are comma-separated NUM_CPE values. After these calls the first row's stored
            // count reads 3, and the second row gets FLAG_ENVIO_RESUMEN "1".
            Assert.True(util.ActualizarFlagBoletasNumIntentosConResumen_BL(lista, "1"));
            Assert.Equal(3, Convert.ToInt32(Documento(primera.NUM_CPE)["FLAG_NUM_INT"]));
            Assert.Equal("1", Documento(segunda.NUM_CPE)["FLAG_ENVIO_RESUMEN"]);

            // Writes process state, authority state, error code and summary flag on every document
            // in the list.
            Assert.True(util.ActualizarEstadoDocSunatRsptSunat_BL(lista, "01", "104", "2800", "2"));
            foreach (string numcpe in new[] { primera.NUM_CPE, segunda.NUM_CPE })
            {
                var fila = Documento(numcpe);
                Assert.Equal(new object[] { "01", "104", "2800", "2" }, new[] { fila["EST_PROCESO"], fila["COD_ESTD_SUNAT"], fila["COD_ERROR_SUNAT"], fila["FLAG_ENVIO_RESUMEN"] });
            }
            // The list "0" matches no document, and the call returns false.
            Assert.False(util.ActualizarFlagBoletasConResumen_BL("0", "1"));
        }

        [Fact]
        public void ResumenReintentable_VuelveAPendiente_YRechazarLoCierra()
        {
            string resumen = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", "DA" + Numero() }, { "COD_IDEN_RD", "RC" }, { "FEC_EMIS", Hoy }, { "COD_ESTD_SUNAT", "104" }, { "EST_PROCESO", "01" }
            });
            var util = new ClsUtil_Class();

            // A rejected summary (104, "01") goes back to 101 with process "02". RechazarResumen
            // then restores 104 and "01".
            Assert.True(util.ActualizarResumenReintentable(resumen));
            Assert.Equal(new object[] { "101", "02" }, new[] { Documento(resumen)["COD_ESTD_SUNAT"], Documento(resumen)["EST_PROCESO"] });
            Assert.True(util.RechazarResumen(resumen));
            Assert.Equal(new object[] { "104", "01" }, new[] { Documento(resumen)["COD_ESTD_SUNAT"], Documento(resumen)["EST_PROCESO"] });
        }

        [Fact]
        public void CpesReferenciados_LaOrdenDeBajaLlevaSuRegistro_SinDocumentoNoHayNinguno()
        {
            string cliente = "DA" + Numero();
            FAC_CABECERA boleta = NuevoComprobante(cliente, "03", "B001");
            // The detail names the receipt by type, series and correlativo rather than by NUM_CPE,
            // with mark "C" and registration 55. The match returns its own NUM_CPE and RUC plus
            // the detail's NUM_CPE_REGISTROBAJA. Correlativo "0" matches nothing and yields an
            // empty list, not null.
            var detalle = new FAC_CABECERA { COD_TIP_CPE = "03", TXT_SERIE = "B001", TXT_CORRELATIVO = boleta.TXT_CORRELATIVO, COD_IDEN_CB = "C", NUM_CPE_REGISTROBAJA = "55" };

            List<FAC_CABECERA> referenciados = new ClsUtil_Class().ObtenerListaDeTodosLosCpesReferenciados(detalle, cliente);

            Assert.Single(referenciados);
            Assert.Equal(boleta.NUM_CPE, referenciados[0].NUM_CPE);
            Assert.Equal(boleta.NUM_RUC_EMIS, referenciados[0].NUM_RUC_EMIS);
            Assert.Equal("55", referenciados[0].NUM_CPE_REGISTROBAJA);
            detalle.TXT_CORRELATIVO = "0";
            Assert.Empty(new ClsUtil_Class().ObtenerListaDeTodosLosCpesReferenciados(detalle, cliente));
        }
    }
}
