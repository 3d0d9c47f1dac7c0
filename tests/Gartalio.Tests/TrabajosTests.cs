/*
 * Integration tests that run each document job through its public call and then check the stored
 * row and the files written to the day's folder. The jobs covered are invoices, receipts, notes,
 * remission guides, retentions, daily summaries, voiding communications and ticket queries. Rows
 * and parameters come from the Entorno helpers, and each test builds its own client code as a
 * prefix plus Numero(). Several tests chain jobs: a voiding order needs an invoice generated
 * first, and a ticket query needs a summary or voiding sent first, so the call order inside each
 * test is part of what is tested. Failure cases replace one service address on the parameters with
 * the value returned by SinServicio.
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
    /// <summary>Each job from its public call, checked in the database and on disk.</summary>
    public class TrabajosTests
    {
        /// <summary>
        /// Runs the full generation job for one header with the shared detail lines and empty
        /// installment and advance lists. It uses the default parameters unless the caller passes
        /// its own, which is how tests change a single flag such as VFlagHomologacion.
        /// </summary>
        private static bool Generar(FAC_CABECERA cabecera, FAC_PARAMETROS parametros = null)
        {
            // The null check lets callers omit the parameters, since a default argument cannot
            // call Parametros() itself.
            return new ClsGeneracionXML().GeneracionXml(cabecera, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), parametros ?? Parametros());
        }

        /// <summary>
        /// Checks the two state columns of a document row. Both are compared as objects against the
        /// expected strings, so a column stored with any type other than string fails the assertion
        /// even when the digits match.
        /// </summary>
        private static void Estado(string numcpe, string estadoSunat, string proceso)
        {
            var fila = Documento(numcpe);
            Assert.Equal(estadoSunat, fila["COD_ESTD_SUNAT"]);
            Assert.Equal(proceso, fila["EST_PROCESO"]);
        }

        /// <summary>An invoice sent and accepted, and its voiding order (a row with COD_IDEN_CB "C").</summary>
        private static FAC_CABECERA OrdenDeBaja(string cliente, out FAC_CABECERA factura)
        {
            // The invoice is generated before the order is built, because the order reuses its
            // series, correlative and issue date and later tests void a document that already
            // exists on disk.
            factura = NuevoComprobante(cliente, "01", "F002");
            Assert.True(Generar(factura));
            // The in-memory order copies the invoice's series, correlative and date, so the detail
            // line built in EnviarBaja points back at that invoice. COD_IDEN_CB "C" is what marks
            // the row as a voiding order.
            var orden = new FAC_CABECERA
            {
                COD_CLIENTE_EMIS = cliente, NUM_RUC_EMIS = RucDe(cliente), NOM_RZN_SOC_EMIS = "EMPRESA DE PRUEBA S.A.C.", COD_TIP_CPE = "01", TXT_SERIE = factura.TXT_SERIE,
                TXT_CORRELATIVO = factura.TXT_CORRELATIVO, FEC_EMIS = factura.FEC_EMIS, FEC_GENER_BAJA = Hoy, COD_IDEN_CB = "C", TXT_RESOLUCION = ""
            };
            // The same order is also stored as a row. The key returned by Insertar becomes
            // NUM_CPE, which the voiding job and the ticket query use to find and update it.
            orden.NUM_CPE = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "NUM_RUC_EMIS", RucDe(cliente) }, { "COD_TIP_CPE", "01" }, { "TXT_SERIE", factura.TXT_SERIE },
                { "TXT_CORRELATIVO", factura.TXT_CORRELATIVO }, { "FEC_EMIS", factura.FEC_EMIS }, { "COD_IDEN_CB", "C" }
            });
            return orden;
        }

        private static bool EnviarBaja(FAC_CABECERA orden, FAC_PARAMETROS parametros = null)
        {
            // The order carries exactly one detail line, built from the order's own type, series
            // and correlative, so it names the invoice being voided.
            var detalle = new FAC_DET_BAJA { COD_TIP_CPE = orden.COD_TIP_CPE, TXT_SERIE = orden.TXT_SERIE, TXT_CORRELATIVO = orden.TXT_CORRELATIVO, TXT_DESC_MTVO_BAJA = "ERROR EN EL RUC" };
            // The order is passed both as the header and as the only item of the header list. The
            // remaining arguments are the document type "01", today's date and the order's client
            // code.
            return new ClsGeneracionXML().GeneracionXmlbaja(orden, new List<FAC_DET_BAJA> { detalle }, new List<FAC_CABECERA> { orden }, parametros ?? Parametros(), "01", Hoy, orden.COD_CLIENTE_EMIS);
        }

        private static bool ConsultarBaja(FAC_CABECERA orden, FAC_CABECERA factura)
        {
            // Pairs the voided invoice with the shared detail lines. The query reads the order's
            // TICKET_ID_RECEP_SUNAT, which only holds a ticket after EnviarBaja has run on the
            // same object.
            var tupla = Tuple.Create(factura, (ICollection<FAC_DET_CABECERA>)Detalles());
            return new ClsUtil_Class().CosultarTicket_Baja_Util(tupla, Parametros(), new FAC_CDR(), orden.COD_CLIENTE_EMIS, orden.NUM_CPE, orden.NUM_CPE, orden.TICKET_ID_RECEP_SUNAT);
        }

        [Fact]
        public void Factura_SeEnviaYSeGuardaAceptada_YSuReenvioVaPorLaConsultaDeCdr()
        {
            FAC_CABECERA cabecera = NuevoComprobante("FAC" + Numero(), "01", "F001");

            // The first send of a new invoice is expected to succeed and store the state pair
            // 102/01 with response code "0".
            Assert.True(Generar(cabecera));

            Estado(cabecera.NUM_CPE, "102", "01");
            Assert.Equal("0", Documento(cabecera.NUM_CPE)["COD_RPTA_ENV_SUNAT"]);
            // The job writes the XML, the PDF and a "-R.XML" response file into the day's folder
            // for the issuer's RUC and issue date. The PDF check only looks at its leading "%PDF"
            // header.
            string carpeta = CarpetaDelDia(cabecera.NUM_RUC_EMIS, cabecera.FEC_EMIS);
            Assert.True(File.Exists(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + ".XML")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + ".PDF")));
            Assert.Contains("ha sido aceptada", File.ReadAllText(Path.Combine(carpeta, cabecera.NOMBRE_ARCHIVO + "-R.XML")));

            // Generating the same header a second time still returns true. Afterwards the row
            // holds error code 1033 while the state pair stays 102/01.
            Assert.True(Generar(cabecera));
            Assert.Equal("1033", Documento(cabecera.NUM_CPE)["COD_ERROR_SUNAT"]);
            Estado(cabecera.NUM_CPE, "102", "01");

            FAC_CABECERA sinCopia = NuevoComprobante("FAC" + Numero(), "01", "F001");
            // A directory is created at the exact path of the XML file, so writing the file fails.
            // The job then returns false and leaves COD_RPTA_ENV_SUNAT as DBNull.
            Directory.CreateDirectory(Path.Combine(CarpetaDelDia(sinCopia.NUM_RUC_EMIS, sinCopia.FEC_EMIS), sinCopia.NOMBRE_ARCHIVO + ".XML"));
            Assert.False(Generar(sinCopia));
            Assert.Equal(DBNull.Value, Documento(sinCopia.NUM_CPE)["COD_RPTA_ENV_SUNAT"]);
        }

        [Fact]
        public void Boleta_SinHomologacionYAntiguaQuedanParaResumen_RecienteSeEnvia()
        {
            string cliente = "BOL" + Numero();
            FAC_CABECERA sinHomologacion = NuevoComprobante(cliente, "03", "B001");
            FAC_CABECERA reciente = NuevoComprobante(cliente, "03", "B001");
            // This receipt is dated ten days back; the other two carry the helper's default date.
            FAC_CABECERA antigua = NuevoComprobante(cliente, "03", "B001", DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"));
            FAC_PARAMETROS parametros = Parametros();
            // The homologation flag is set to "0" only for the first receipt; the other two use
            // fresh default parameters.
            parametros.VFlagHomologacion = "0";

            Assert.True(Generar(sinHomologacion, parametros));
            Assert.True(Generar(reciente));
            Assert.True(Generar(antigua));

            // The receipt generated with flag "0" and the ten-day-old one both end at 101/05. The
            // recent receipt ends at 102/01, and FLAG_ENVIO_RESUMEN tells the recent one ("1")
            // from the old one ("0").
            Estado(sinHomologacion.NUM_CPE, "101", "05");
            Estado(reciente.NUM_CPE, "102", "01");
            Assert.Equal("1", Documento(reciente.NUM_CPE)["FLAG_ENVIO_RESUMEN"]);
            Estado(antigua.NUM_CPE, "101", "05");
            Assert.Equal("0", Documento(antigua.NUM_CPE)["FLAG_ENVIO_RESUMEN"]);
        }

        [Fact]
        public void Notas_DeFacturaSeEnvian_DeBoletaSiguenSusReglas_OtraReferenciaFalla()
        {
            string cliente = "NOT" + Numero();
            FAC_CABECERA credito = NuevoComprobante(cliente, "07", "F001");
            FAC_CABECERA debito = NuevoComprobante(cliente, "08", "B001");
            FAC_CABECERA otra = NuevoComprobante(cliente, "07", "F001");
            // All three notes share the same reference series, correlative, note type and reason,
            // so only COD_CPE_REF decides the outcome.
            foreach (var nota in new[] { credito, debito, otra })
            {
                nota.TXT_SERIE_REF = nota.TXT_SERIE;
                nota.TXT_CORRELATIVO_REF = "1";
                nota.COD_TIP_NOTA = "01";
                nota.TXT_DESC_MTVO = "ANULACION DE LA OPERACION";
            }
            // The reference types are "01" for the credit note, "03" for the debit note and "09"
            // for the last note.
            credito.COD_CPE_REF = "01";
            debito.COD_CPE_REF = "03";
            otra.COD_CPE_REF = "09";
            FAC_PARAMETROS sinHomologacion = Parametros();
            sinHomologacion.VFlagHomologacion = "0";

            Assert.True(Generar(credito));
            // The debit note on a B series is generated with the homologation flag at "0" and ends
            // at 101/05, the same pair as the receipt case.
            Assert.True(Generar(debito, sinHomologacion));
            // A note referring to type "09" makes the job return false, and its row is left at
            // 101/02.
            Assert.False(Generar(otra));

            Estado(credito.NUM_CPE, "102", "01");
            Estado(debito.NUM_CPE, "101", "05");
            Estado(otra.NUM_CPE, "101", "02");
        }

        [Fact]
        public void GuiaDeRemision_SeEnviaYQuedaAceptada()
        {
            string cliente = "GR" + Numero(), Ruc = RucDe(cliente);
            var guia = new FAC_CABECERA_GUIA_REMISION
            {
                COD_CLIENTE_EMIS = cliente, NUM_RUC_REM = Ruc, NOM_RZN_SOC_REM = "EMPRESA DE PRUEBA S.A.C.", COD_TIP_CPE = "09", TXT_SERIE = "T001",
                TXT_CORRELATIVO = Numero(), FEC_EMIS = Hoy, COD_TIP_NIF_DEST = "6", NUM_RUC_DEST = "20512345678", NOM_RZN_SOC_DEST = "CLIENTE S.A.",
                COD_MTVO_TRASLADO = "01", FEC_INI_TRASLADO = Hoy, MNT_TOT_PESO_BRUTO = "12.50", COD_UND_PESO_BRUTO = "KGM",
                TXT_UBIGEO_PARTIDA = "150101", TXT_DIR_PARTIDA = "AV. LIMA 123", TXT_UBIGEO_LLEGADA = "040101", TXT_DIR_LLEGADA = "CALLE AREQUIPA 456"
            };
            // The file name is built as RUC-09-T001-correlative. The "-R.XML" check below looks
            // for that name, so it must match the name the job writes.
            guia.NOMBRE_ARCHIVO = Ruc + "-09-T001-" + guia.TXT_CORRELATIVO;
            // The guide row is inserted on its own table, and its key is handed to the job as the
            // last argument, not set on the guide object.
            string numcpe = Insertar("cpe_guia_remision", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", guia.COD_CLIENTE_EMIS }, { "NUM_RUC_REM", Ruc }, { "TXT_SERIE", "T001" }, { "TXT_CORRELATIVO", guia.TXT_CORRELATIVO }, { "FEC_EMIS", Hoy }
            });
            var lineas = new List<FAC_DET_CABECERA_GUIA_REMISION>
            {
                new FAC_DET_CABECERA_GUIA_REMISION { NUM_LIN_ITEM = "1", COD_ITEM = "P001", TXT_DESC_ITEM = "Cajas", COD_UNID_ITEM = "NIU", CANT_UNID_ITEM = "5" }
            };

            Assert.True(new ClsGeneracionXML().GeneracionXmlGuiaRemision(guia, lineas, Parametros(), numcpe));

            // Guide results are read with Fila from cpe_guia_remision, because Documento is only
            // used against cpe_cabecera.
            var fila = Fila("cpe_guia_remision", numcpe);
            Assert.Equal("102", fila["COD_ESTD_SUNAT"]);
            Assert.Equal("0", fila["COD_RPTA_ENV_SUNAT"]);
            Assert.True(File.Exists(Path.Combine(CarpetaDelDia(Ruc, Hoy), guia.NOMBRE_ARCHIVO + "-R.XML")));

            // The steps are then run by hand on the already accepted guide: build the content,
            // write it to the temporary path, sign it and send it. Each step up to the signature
            // returns true, but the direct send is expected to return false.
            FAC_PARAMETROS parametros = Parametros();
            string xml = "";
            Assert.True(new ClsGeneracionXML().GenerarContenidoXmlGuiaRemision(guia, lineas, parametros, ref xml, "09"));
            Assert.True(new ClsGeneracionXML().CrearXML(xml, parametros.VRutaTemporal + guia.NOMBRE_ARCHIVO + ".XML"));
            Assert.True(new ClsFirmaDigitalv2().FimaDigitalv2(parametros, guia.NOMBRE_ARCHIVO, ref xml));
            Assert.False(new ClsEnvioSunat().EnvioSunatGuiaRemision(ref guia, ref parametros, guia.NOMBRE_ARCHIVO, numcpe));
        }

        /// <summary>
        /// Builds a retention header and stores its row. The amounts agree: 3.00 percent of the
        /// 1000.00 related payment is 30.00 retained, leaving 970.00 paid, and the single related
        /// document repeats those figures.
        /// </summary>
        private static FAC_CABECERA_RET_BE NuevaRetencion(out List<FAC_DET_CABECERA_RET_BE> relacionados)
        {
            string cliente = "RET" + Numero(), Ruc = RucDe(cliente);
            var retencion = new FAC_CABECERA_RET_BE
            {
                COD_CLIENTE_EMIS = cliente, NUM_RUC_EMIS = Ruc, NOM_RZN_SOC_EMIS = "EMPRESA DE PRUEBA S.A.C.", COD_TIP_CPE = "20", TXT_SERIE = "R001",
                TXT_CORRELATIVO = Numero(), FEC_EMIS = Hoy, COD_TIP_NIF_RECP = "6", NUM_IDEN_RECP = "20512345678", NOM_RZN_SOC_RECP = "PROVEEDOR S.A.",
                COD_REGIMEN_RET = "01", TASA_RET = "3.00", MNT_TOT_RET = "30.00", MNT_TOT_PAGADO = "970.00", TXT_TOTAL_EN_LETRAS = "TREINTA CON 00/100 SOLES"
            };
            // The file name follows the RUC-20-R001-correlative shape, the same pattern as the
            // guide.
            retencion.NOMBRE_ARCHIVO = Ruc + "-20-R001-" + retencion.TXT_CORRELATIVO;
            retencion.NUM_CPE = Insertar("cpe_retencion", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", retencion.COD_CLIENTE_EMIS }, { "NUM_RUC_EMIS", Ruc }, { "TXT_SERIE", "R001" }, { "TXT_CORRELATIVO", retencion.TXT_CORRELATIVO }, { "FEC_EMIS", Hoy }
            });
            relacionados = new List<FAC_DET_CABECERA_RET_BE>
            {
                new FAC_DET_CABECERA_RET_BE { COD_TIP_DOC_REL = "01", TXT_SERIE_REL = "F001", TXT_CORRELATIVO_REL = "10", FEC_EMIS_REL = Hoy,
                    MNT_TOT_REL = "1000.00", FEC_PAGO = Hoy, MNT_PAGO = "1000.00", MNT_RET = "30.00", FEC_RET = Hoy, MNT_NETO_PAGADO = "970.00" }
            };
            return retencion;
        }

        [Fact]
        public void Retencion_SeEnviaYQuedaAceptada_SuReenvioSumaUnIntento_SinServicioFalla()
        {
            List<FAC_DET_CABECERA_RET_BE> relacionados;
            FAC_CABECERA_RET_BE retencion = NuevaRetencion(out relacionados);
            FAC_PARAMETROS parametros = Parametros();
            string mensaje = "", contenido = "";

            // The job's message is passed as the assertion message, so a failed send reports the
            // text the job returned through mensaje.
            Assert.True(new ClsGeneracionXML().GeneracionXmlRET(retencion, relacionados, ref parametros, ref mensaje, ref contenido, "20", retencion.NUM_CPE), mensaje);

            var fila = Fila("cpe_retencion", retencion.NUM_CPE);
            Assert.Equal("102", fila["COD_ESTD_SUNAT"]);
            Assert.Equal("01", fila["EST_PROCESO"]);
            Assert.Equal("0", fila["COD_ERROR_SUNAT"]);
            // The generated PDF is returned on the header in VDOC_TRIB_PDF_RET, so its first four
            // bytes are checked for the "%PDF" header instead of a file on disk.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(retencion.VDOC_TRIB_PDF_RET, 0, 4));

            // The resend's return value is ignored. What counts is that the stored error code ends
            // in 1033 and FLAG_NUM_INT reads 1.
            new ClsGeneracionXML().GeneracionXmlRET(retencion, relacionados, ref parametros, ref mensaje, ref contenido, "20", retencion.NUM_CPE);
            fila = Fila("cpe_retencion", retencion.NUM_CPE);
            Assert.EndsWith("1033", fila["COD_ERROR_SUNAT"].ToString());
            Assert.Equal(1, Convert.ToInt32(fila["FLAG_NUM_INT"]));

            FAC_CABECERA_RET_BE sinServicio = NuevaRetencion(out relacionados);
            // The parameters object from the earlier calls is reused, and only the retention
            // service address is replaced before the send that is meant to fail.
            parametros.WsUrlServiceBillRet1 = SinServicio("/otroscpe/billService");
            Assert.False(new ClsGeneracionXML().GeneracionXmlRET(sinServicio, relacionados, ref parametros, ref mensaje, ref contenido, "20", sinServicio.NUM_CPE));
            // The failed send also leaves FLAG_NUM_INT at 1 on its own new row.
            Assert.Equal(1, Convert.ToInt32(Fila("cpe_retencion", sinServicio.NUM_CPE)["FLAG_NUM_INT"]));
        }

        /// <summary>Two receipts left for a summary and the voiding order of a third.</summary>
        private static List<FAC_DET_RESUMEN> DetallesDeResumen(string cliente, out FAC_CABECERA anulada, out string orden)
        {
            string Ruc = RucDe(cliente);
            // The two receipts in the loop are plain entries with ESTAD_ITEM "1" and amounts of
            // 100.00 taxed plus 18.00 tax, giving 118.00.
            var detalles = new List<FAC_DET_RESUMEN>();
            for (int i = 0; i < 2; i++)
            {
                FAC_CABECERA boleta = NuevoComprobante(cliente, "03", "B002");
                detalles.Add(new FAC_DET_RESUMEN { NUM_CPE = boleta.NUM_CPE, ESTAD_ITEM = "1", NUM_RUC_EMIS = Ruc, COD_TIP_CPE = "03", TXT_SERIE = "B002",
                    TXT_CORRELATIVO = boleta.TXT_CORRELATIVO, FEC_EMIS = Hoy, MNT_TOT = "118.00", MNT_TOT_GRAVADO = "100.00", MNT_TOT_TRIB_IGV = "18.00",
                    COD_TIP_NIF_RECP = "1", NUM_IDEN_RECP = "45678912" });
            }
            anulada = NuevoComprobante(cliente, "03", "B002");
            // The voiding order for the third receipt is stored as its own row with COD_IDEN_CB
            // "C" and the same series and correlative as that receipt.
            orden = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "NUM_RUC_EMIS", Ruc }, { "COD_TIP_CPE", "03" }, { "TXT_SERIE", "B002" },
                { "TXT_CORRELATIVO", anulada.TXT_CORRELATIVO }, { "FEC_EMIS", Hoy }, { "MNT_TOT", "118.00" }, { "COD_IDEN_CB", "C" }
            });
            // The third entry has ESTAD_ITEM "3" and links to the order row through
            // NUMCPE_REGISTROBAJA; the ticket test later expects that order row to carry the
            // summary number.
            detalles.Add(new FAC_DET_RESUMEN { NUM_CPE = anulada.NUM_CPE, NUMCPE_REGISTROBAJA = orden, COD_IDEN_CB = "C", ESTAD_ITEM = "3", NUM_RUC_EMIS = Ruc,
                COD_TIP_CPE = "03", TXT_SERIE = "B002", TXT_CORRELATIVO = anulada.TXT_CORRELATIVO, FEC_EMIS = Hoy, MNT_TOT = "118.00" });
            return detalles;
        }

        private static FAC_CABECERA CabeceraDeResumen(string cliente)
        {
            // The header has no summary correlative; the summary job assigns
            // TXT_CORRELATIVO_RESUMEN on this object.
            return new FAC_CABECERA { COD_CLIENTE_EMIS = cliente, NUM_RUC_EMIS = RucDe(cliente), NOM_RZN_SOC_EMIS = "EMPRESA DE PRUEBA S.A.C.", FEC_EMIS = Hoy, TXT_RESOLUCION = "" };
        }

        [Fact]
        public void ResumenDiario_SeNumeraGuardaYEnvia_PasadoElLimiteSoloMarcaLasBoletas()
        {
            string cliente = "RC" + Numero();
            FAC_CABECERA anulada;
            string orden;
            List<FAC_DET_RESUMEN> detalles = DetallesDeResumen(cliente, out anulada, out orden);
            FAC_CABECERA cabecera = CabeceraDeResumen(cliente);

            Assert.True(new ClsGeneracionXML().GeneracionXmlResumenBoletas(cabecera, detalles, Parametros(), Hoy, cliente, Hoy));

            // This client's first summary of the day gets correlative "1", so the file is named
            // RUC-RC-date-1.XML, with the dashes removed from Hoy.
            Assert.Equal("1", cabecera.TXT_CORRELATIVO_RESUMEN);
            // The summary's own row key is read from the first receipt's NUM_CPE_RESUMEN. The
            // order row must carry the same key, and the summary row must store the ticket that
            // the job set on the header.
            string resumen = Documento(detalles[0].NUM_CPE)["NUM_CPE_RESUMEN"].ToString();
            Assert.Equal(resumen, Documento(orden)["NUM_CPE_RESUMEN"].ToString());
            Assert.Equal(cabecera.TICKET_ID_RECEP_SUNAT, Documento(resumen)["TICKET_ID_RECEP_SUNAT"]);
            Assert.Equal("1", Documento(detalles[1].NUM_CPE)["FLAG_ENVIO_RESUMEN"]);
            Assert.True(File.Exists(Path.Combine(CarpetaDelDia(RucDe(cliente), Hoy), RucDe(cliente) + "-RC-" + Hoy.Replace("-", "") + "-1.XML")));

            string otroCliente = "RC" + Numero();
            // Fourteen summary rows are stored for another client on the same day.
            for (int i = 0; i < 14; i++)
                Insertar("cpe_cabecera", new Dictionary<string, object> { { "COD_CLIENTE_EMIS", otroCliente }, { "COD_IDEN_RD", "RC" }, { "FEC_EMIS", Hoy } });
            FAC_CABECERA boleta = NuevoComprobante(otroCliente, "03", "B003");
            var pasado = new List<FAC_DET_RESUMEN> { new FAC_DET_RESUMEN { NUM_CPE = boleta.NUM_CPE, ESTAD_ITEM = "1" } };

            // With those rows in place the job returns false. The receipt is still marked with
            // FLAG_ENVIO_RESUMEN "1" but gets no NUM_CPE_RESUMEN.
            Assert.False(new ClsGeneracionXML().GeneracionXmlResumenBoletas(CabeceraDeResumen(otroCliente), pasado, Parametros(), Hoy, otroCliente, Hoy));
            Assert.Equal("1", Documento(boleta.NUM_CPE)["FLAG_ENVIO_RESUMEN"]);
            Assert.Equal(DBNull.Value, Documento(boleta.NUM_CPE)["NUM_CPE_RESUMEN"]);
        }

        [Fact]
        public void TicketDeResumen_AceptaLasDeclaradasYAnulaLasDadasDeBaja_El666SeRechazaYSeConsultaCadaBoleta()
        {
            string cliente = "TRC" + Numero();
            FAC_CABECERA anulada;
            string orden;
            List<FAC_DET_RESUMEN> detalles = DetallesDeResumen(cliente, out anulada, out orden);
            Assert.True(new ClsGeneracionXML().GeneracionXmlResumenBoletas(CabeceraDeResumen(cliente), detalles, Parametros(), Hoy, cliente, Hoy));
            string resumen = Documento(detalles[0].NUM_CPE)["NUM_CPE_RESUMEN"].ToString();

            // The ticket query for the client is run after the summary has been sent, so the
            // ticket is already stored on the summary row.
            Assert.True(new ClsUtil_Class().CosultarTicket_Resum_Util(Parametros(), cliente));

            Estado(resumen, "102", "01");
            Estado(detalles[0].NUM_CPE, "102", "01");
            Estado(detalles[1].NUM_CPE, "102", "01");
            // The receipt voided in the summary ends at 105/01, while its order row and the two
            // other receipts end at 102/01.
            Estado(anulada.NUM_CPE, "105", "01");
            Estado(orden, "102", "01");

            FAC_CABECERA enviada = NuevoComprobante(cliente, "03", "B004");
            Assert.True(Generar(enviada));
            FAC_CABECERA desconocida = NuevoComprobante(cliente, "03", "B004");
            // A second summary row is stored directly with correlative "2" and ticket "666".
            string rechazado = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "NUM_RUC_EMIS", RucDe(cliente) }, { "COD_TIP_CPE", "RC" }, { "COD_IDEN_RD", "RC" }, { "FEC_EMIS", Hoy },
                { "TXT_CORRELATIVO_RESUMEN", "2" }, { "TICKET_ID_RECEP_SUNAT", "666" }
            });
            // A second voiding order reuses the voided receipt's correlative, so it can be checked
            // separately from the first order.
            string otraOrden = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "NUM_RUC_EMIS", RucDe(cliente) }, { "COD_TIP_CPE", "03" }, { "TXT_SERIE", "B002" },
                { "TXT_CORRELATIVO", anulada.TXT_CORRELATIVO }, { "FEC_EMIS", Hoy }, { "MNT_TOT", "118.00" }, { "COD_IDEN_CB", "C" }
            });
            // Three rows are tied to the ticket-666 summary as pending, with state 101 and
            // FLAG_ENVIO_RESUMEN "1": an invoice already generated, a receipt never generated and
            // the second order.
            Ejecutar("UPDATE cpe_cabecera SET NUM_CPE_RESUMEN = @r, FLAG_ENVIO_RESUMEN = '1', COD_ESTD_SUNAT = '101' WHERE NUM_CPE IN (@a, @b, @c)",
                "@r", rechazado, "@a", enviada.NUM_CPE, "@b", desconocida.NUM_CPE, "@c", otraOrden);

            // The return value is ignored here; only the stored states are checked.
            new ClsUtil_Class().CosultarTicket_Resum_Util(Parametros(), cliente);

            // The summary row ends at 104/01. The generated receipt and the second order end at
            // 102/01, and the receipt that was never generated has its FLAG_ENVIO_RESUMEN reset to
            // "0".
            Estado(rechazado, "104", "01");
            Estado(enviada.NUM_CPE, "102", "01");
            Assert.Equal("0", Documento(desconocida.NUM_CPE)["FLAG_ENVIO_RESUMEN"]);
            Estado(otraOrden, "102", "01");
        }

        [Fact]
        public void ComunicacionDeBaja_SeNumeraFirmaGuardaYEnviaConTicket()
        {
            FAC_CABECERA factura;
            FAC_CABECERA orden = OrdenDeBaja("RA" + Numero(), out factura);

            Assert.True(EnviarBaja(orden));

            var fila = Documento(orden.NUM_CPE);
            // The first voiding of the day is numbered "1", and the ticket stored on the row
            // matches the non-empty one set on the order object.
            Assert.Equal("1", fila["TXT_CORRELATIVO_BAJA"]);
            Assert.Equal(orden.TICKET_ID_RECEP_SUNAT, fila["TICKET_ID_RECEP_SUNAT"]);
            Assert.False(string.IsNullOrEmpty(orden.TICKET_ID_RECEP_SUNAT));
            // The voiding XML is named RUC-RA-date-1.XML and is written into the folder for the
            // invoice's issue date.
            Assert.True(File.Exists(Path.Combine(CarpetaDelDia(orden.NUM_RUC_EMIS, factura.FEC_EMIS), orden.NUM_RUC_EMIS + "-RA-" + Hoy.Replace("-", "") + "-1.XML")));

            FAC_CABECERA sinServicio = OrdenDeBaja("RA" + Numero(), out factura);
            FAC_PARAMETROS parametros = Parametros();
            // Only the general service address is replaced. The failed send then stores error code
            // 9999 on the order row.
            parametros.VServiceWS = SinServicio("/billService");
            Assert.False(EnviarBaja(sinServicio, parametros));
            Assert.Equal("9999", Documento(sinServicio.NUM_CPE)["COD_ERROR_SUNAT"]);
        }

        [Fact]
        public void TicketDeBaja_AnulaElDocumentoYRehaceSuPdfConLaMarca()
        {
            FAC_CABECERA factura;
            FAC_CABECERA orden = OrdenDeBaja("TRA" + Numero(), out factura);
            Assert.True(EnviarBaja(orden));
            string pdf = Path.Combine(CarpetaDelDia(factura.NUM_RUC_EMIS, factura.FEC_EMIS), factura.NOMBRE_ARCHIVO + ".PDF");
            // The PDF bytes are read before the ticket query so the test can tell whether the
            // query rewrote the file.
            byte[] original = File.ReadAllBytes(pdf);

            Assert.True(ConsultarBaja(orden, factura));

            Estado(factura.NUM_CPE, "105", "01");
            Estado(orden.NUM_CPE, "102", "01");
            // After the query the invoice's PDF has changed and a "-F.PDF" file exists next to it.
            Assert.NotEqual(original, File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(CarpetaDelDia(factura.NUM_RUC_EMIS, factura.FEC_EMIS), factura.NOMBRE_ARCHIVO + "-F.PDF")));
        }

        [Fact]
        public void ConsultaIntegrada_AceptadoAnuladoYDesconocido()
        {
            string cliente = "CI" + Numero();
            FAC_CABECERA aceptada = NuevoComprobante(cliente, "01", "F003");
            Assert.True(Generar(aceptada));
            FAC_CABECERA anulada;
            FAC_CABECERA orden = OrdenDeBaja(cliente, out anulada);
            Assert.True(EnviarBaja(orden));
            Assert.True(ConsultarBaja(orden, anulada));
            // This invoice gets a row but is never generated, so the service has no record of it.
            FAC_CABECERA desconocida = NuevoComprobante(cliente, "01", "F003");
            var util = new ClsUtil_Class();

            // ConsultaIntegradaSunat writes its results onto the header objects passed in, which
            // is why the assertions read the objects and not the rows.
            util.ConsultaIntegradaSunat(aceptada);
            util.ConsultaIntegradaSunat(anulada);
            util.ConsultaIntegradaSunat(desconocida);

            Assert.Equal("102", aceptada.COD_ESTD_SUNAT);
            Assert.Equal("105", anulada.COD_ESTD_SUNAT);
            Assert.Equal("104", desconocida.COD_ESTD_SUNAT);
            Assert.Equal("1033", desconocida.COD_RPTA_ENV_SUNAT);
        }
    }
}
