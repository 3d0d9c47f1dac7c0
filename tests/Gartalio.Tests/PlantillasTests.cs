/*
 * Runs the generators of ClsGeneracionXML on headers and lines built in memory and reads the
 * output with XPath to check where each field lands. The cases cover invoices, receipts and credit
 * notes, daily summaries and voidings, dispatch guides and retentions. A final test builds the PDF
 * through Cls_CrearPdf, with the shell script named in Parametros as the converter, and checks the
 * HTML fallback used when the PDF template is missing. Only headers from NuevoComprobante also
 * leave a cpe_cabecera row; the other headers exist only in memory.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using GARTALIO_BE;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>The shipped templates merged through ClsVelocyty and Cls_CrearPdf.</summary>
    public class PlantillasTests
    {
        private static XmlNamespaceManager Espacios(XmlDocument documento)
        {
            // Binds the UBL prefixes that the XPath expressions use. The namespace URIs must match
            // the ones the templates write, or every lookup finds nothing.
            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            ns.AddNamespace("sac", "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1");
            ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
            return ns;
        }

        private static string Valor(XmlDocument documento, string xpath)
        {
            // SelectSingleNode returns null when nothing matches, so a missing element fails the
            // test with a NullReferenceException rather than an assertion message.
            return documento.SelectSingleNode(xpath, Espacios(documento)).InnerText;
        }

        private static int Cuenta(XmlDocument documento, string xpath)
        {
            return documento.SelectNodes(xpath, Espacios(documento)).Count;
        }

        private static XmlDocument Leer(string xml)
        {
            // Whitespace is not preserved, since these tests only read values and verify no
            // signature.
            var documento = new XmlDocument();
            documento.LoadXml(xml);
            return documento;
        }

        [Fact]
        public void Comprobantes_DatosDeLasEntidades_BanderasEligenBloques_PlantillaFaltanteFalla()
        {
            var generador = new ClsGeneracionXML();
            FAC_CABECERA factura = NuevoComprobante("PLA" + Numero(), "01", "F001");
            // Two guide numbers separated by semicolons, with one after the last. The count below
            // shows they yield two references, so the empty piece after the final semicolon adds
            // none.
            factura.GUIA_REMISION = "T001-5;T001-6;";
            factura.MNT_ANTICIPO = "50.00";
            // One prepayment of 50.00 and one installment of 68.00, which is 118.00 less the 50.00
            // prepaid.
            var anticipos = new List<FAC_ANTICIPO> { new FAC_ANTICIPO { COD_TIP_DOC_ANTICIPO = "02", NUM_DOC_ANTICIPO = "F001-3", MNT_ANTICIPO = "50.00" } };
            var cuotas = new List<FAC_CREDITO_CUOTA> { new FAC_CREDITO_CUOTA { NUM_CUOTA = "001", MNT_CUOTA = "68.00", FEC_VENC_CUOTA = "2027-01-30" } };
            string xml = "";

            // xml is passed by reference and overwritten by each generator call below.
            Assert.True(generador.GenerarContenidoXml(factura, Detalles(), cuotas, anticipos, Parametros(), ref xml));
            XmlDocument documento = Leer(xml);
            Assert.Equal(factura.TXT_SERIE + "-" + factura.TXT_CORRELATIVO, Valor(documento, "/*/cbc:ID"));
            Assert.Equal(factura.NUM_RUC_EMIS, Valor(documento, "//cac:AccountingSupplierParty//cbc:ID"));
            Assert.Equal("118.00", Valor(documento, "//cac:LegalMonetaryTotal/cbc:PayableAmount"));
            Assert.Equal(2, Cuenta(documento, "//cac:InvoiceLine"));
            Assert.Equal("Producto dos", Valor(documento, "//cac:InvoiceLine[2]//cbc:Description"));
            Assert.Equal(2, Cuenta(documento, "//cac:DespatchDocumentReference"));
            Assert.Equal("F001-3", Valor(documento, "//cac:AdditionalDocumentReference/cbc:ID"));
            // The installment appears as the second PaymentTerms, with an ID of Cuota followed by
            // NUM_CUOTA.
            Assert.Equal("Cuota001", Valor(documento, "//cac:PaymentTerms[2]/cbc:PaymentMeansID"));
            Assert.Equal("50.00", Valor(documento, "//cac:PrepaidPayment/cbc:PaidAmount"));
            // The invoice has no TaxInclusiveAmount, while the receipt below has one, so the
            // template's blocks depend on the document type.
            Assert.Equal(0, Cuenta(documento, "//cbc:TaxInclusiveAmount"));
            // Exactly one empty ExtensionContent is left for the signature that ClsFirmaDigitalv2
            // later places inside it.
            Assert.Equal(1, Cuenta(documento, "//ext:ExtensionContent[not(*)]"));

            FAC_CABECERA boleta = NuevoComprobante("PLA" + Numero(), "03", "B001");
            Assert.True(generador.GenerarContenidoXml(boleta, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), Parametros(), ref xml));
            documento = Leer(xml);
            Assert.Equal("03", Valor(documento, "//cbc:InvoiceTypeCode"));
            // With no guides, prepayments or installments, the receipt has none of the reference
            // blocks and a single Contado payment term.
            Assert.Equal(0, Cuenta(documento, "//cac:PrepaidPayment | //cac:DespatchDocumentReference | //cac:AdditionalDocumentReference"));
            Assert.Equal("118.00", Valor(documento, "//cbc:TaxInclusiveAmount"));
            Assert.Equal("Contado", Valor(documento, "//cac:PaymentTerms/cbc:PaymentMeansID"));

            // Type 07 switches the root element to CreditNote and the lines to CreditNoteLine. The
            // referenced series and correlative are joined with a dash into the BillingReference
            // ID.
            FAC_CABECERA nota = NuevoComprobante("PLA" + Numero(), "07", "F001");
            nota.COD_CPE_REF = "01";
            nota.TXT_SERIE_REF = "F001";
            nota.TXT_CORRELATIVO_REF = "9";
            Assert.True(generador.GenerarContenidoXml(nota, Detalles(), new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), Parametros(), ref xml));
            documento = Leer(xml);
            Assert.Equal("CreditNote", documento.DocumentElement.LocalName);
            Assert.Equal("F001-9", Valor(documento, "//cac:BillingReference//cbc:ID"));
            Assert.Equal(2, Cuenta(documento, "//cac:CreditNoteLine"));

            FAC_PARAMETROS sinPlantilla = Parametros();
            sinPlantilla.VNombre_Factura = "no-existe.xml";
            // A template name that does not exist under VRutaTemplatePlantillas makes generation
            // return false instead of throwing.
            Assert.False(generador.GenerarContenidoXml(factura, Detalles(), cuotas, anticipos, sinPlantilla, ref xml));
        }

        [Fact]
        public void ResumenYBaja_UnaLineaPorDetalleConSuCondicion()
        {
            var generador = new ClsGeneracionXML();
            // The ID joins RC, the header's FEC_EMIS without dashes and TXT_CORRELATIVO_RESUMEN.
            var cabecera = new FAC_CABECERA { NUM_RUC_EMIS = "20100066603", NOM_RZN_SOC_EMIS = "EMPRESA", FEC_EMIS = "2026-12-01", TXT_CORRELATIVO_RESUMEN = "4" };
            var detalles = new List<FAC_DET_RESUMEN>
            {
                new FAC_DET_RESUMEN { ESTAD_ITEM = "1", COD_TIP_CPE = "03", TXT_SERIE = "B001", TXT_CORRELATIVO = "10", FEC_EMIS = "2026-11-30", MNT_TOT = "118.00", MNT_TOT_GRAVADO = "100.00", MNT_TOT_TRIB_IGV = "18.00" },
                new FAC_DET_RESUMEN { ESTAD_ITEM = "3", COD_TIP_CPE = "07", TXT_SERIE = "B001", TXT_CORRELATIVO = "2", FEC_EMIS = "2026-11-30", MNT_TOT = "20.00", COD_MND = "USD" }
            };
            string xml = "";

            Assert.True(generador.GenerarXmlResumenDiario(cabecera, detalles, ref xml, Parametros()));
            XmlDocument documento = Leer(xml);
            Assert.Equal("RC-20261201-4", Valor(documento, "/*/cbc:ID"));
            // ReferenceDate comes from the lines' FEC_EMIS, one day before the header's here, not
            // from the header.
            Assert.Equal("2026-11-30", Valor(documento, "/*/cbc:ReferenceDate"));
            Assert.Equal(2, Cuenta(documento, "//sac:SummaryDocumentsLine"));
            // Each detail becomes one line. ESTAD_ITEM becomes ConditionCode, series and
            // correlative form the line ID, and COD_MND sets the currencyID of the total.
            Assert.Equal("3", Valor(documento, "//sac:SummaryDocumentsLine[2]/cac:Status/cbc:ConditionCode"));
            Assert.Equal("B001-2", Valor(documento, "//sac:SummaryDocumentsLine[2]/cbc:ID"));
            Assert.Equal("USD", documento.SelectSingleNode("//sac:SummaryDocumentsLine[2]/sac:TotalAmount/@currencyID", Espacios(documento)).Value);

            // For a voiding, the ID uses FEC_GENER_BAJA and TXT_CORRELATIVO_BAJA rather than
            // FEC_EMIS. The line carries the bare correlative of the voided document.
            var orden = new FAC_CABECERA { NUM_RUC_EMIS = "20100066603", NOM_RZN_SOC_EMIS = "EMPRESA", FEC_EMIS = "2026-11-29", FEC_GENER_BAJA = "2026-12-01", TXT_CORRELATIVO_BAJA = "2" };
            var baja = new FAC_DET_BAJA { COD_TIP_CPE = "01", TXT_SERIE = "F001", TXT_CORRELATIVO = "77", TXT_DESC_MTVO_BAJA = "ERROR" };
            Assert.True(generador.GenerarContenidoXmlBaja(orden, baja, Parametros(), ref xml));
            documento = Leer(xml);
            Assert.Equal("RA-20261201-2", Valor(documento, "/*/cbc:ID"));
            Assert.Equal("77", Valor(documento, "//sac:VoidedDocumentsLine/sac:DocumentNumberID"));
        }

        [Fact]
        public void GuiaDeRemision_RemitenteYLineas()
        {
            var guia = new FAC_CABECERA_GUIA_REMISION { NUM_RUC_REM = "20100066603", COD_TIP_CPE = "09", TXT_SERIE = "T001", TXT_CORRELATIVO = "8", FEC_EMIS = "2026-12-01",
                MNT_TOT_PESO_BRUTO = "3.5", COD_UND_PESO_BRUTO = "KGM" };
            var lineas = new List<FAC_DET_CABECERA_GUIA_REMISION>
            {
                new FAC_DET_CABECERA_GUIA_REMISION { NUM_LIN_ITEM = "1", TXT_DESC_ITEM = "Cajas", COD_UNID_ITEM = "NIU", CANT_UNID_ITEM = "5" },
                new FAC_DET_CABECERA_GUIA_REMISION { NUM_LIN_ITEM = "2", TXT_DESC_ITEM = "Sacos", COD_UNID_ITEM = "NIU", CANT_UNID_ITEM = "2" }
            };
            string xml = "";

            // The last argument gives the document type, here matching COD_TIP_CPE 09.
            Assert.True(new ClsGeneracionXML().GenerarContenidoXmlGuiaRemision(guia, lineas, Parametros(), ref xml, "09"));
            XmlDocument documento = Leer(xml);
            Assert.Equal("T001-8", Valor(documento, "/*/cbc:ID"));
            Assert.Equal("20100066603", Valor(documento, "//cac:DespatchSupplierParty//cbc:ID"));
            Assert.Equal("3.5", Valor(documento, "//cbc:GrossWeightMeasure"));
            Assert.Equal("Sacos", Valor(documento, "//cac:DespatchLine[2]//cbc:Description"));
            // No order reference is set on the guide, so none appears.
            Assert.Equal(0, Cuenta(documento, "//cac:OrderReference"));
        }

        [Fact]
        public void Retencion_AgenteTotalesYDocumentosRelacionados()
        {
            var retencion = new FAC_CABECERA_RET_BE { NUM_RUC_EMIS = "20100066603", COD_TIP_CPE = "20", TXT_SERIE = "R001", TXT_CORRELATIVO = "3", FEC_EMIS = "2026-12-01",
                MNT_TOT_RET = "30.00", MNT_TOT_PAGADO = "970.00", TASA_RET = "3.00" };
            var relacionados = new List<FAC_DET_CABECERA_RET_BE>
            {
                new FAC_DET_CABECERA_RET_BE { COD_TIP_DOC_REL = "01", TXT_SERIE_REL = "F001", TXT_CORRELATIVO_REL = "10", MNT_RET = "30.00" }
            };
            string xml = "";

            Assert.True(new ClsGeneracionXML().GenerarContenidoXml_RET(retencion, relacionados, Parametros(), ref xml, "20"));
            XmlDocument documento = Leer(xml);
            Assert.Equal("R001-3", Valor(documento, "/*/cbc:ID"));
            Assert.Equal("20100066603", Valor(documento, "//cac:AgentParty//cbc:ID"));
            // TotalInvoiceAmount carries MNT_TOT_RET, the retained 30.00, not the 970.00 paid.
            Assert.Equal("30.00", Valor(documento, "/*/cbc:TotalInvoiceAmount"));
            Assert.Equal("F001-10", Valor(documento, "//sac:SUNATRetentionDocumentReference/cbc:ID"));
            // With type 01 instead of 20 as the last argument, the same data makes generation
            // fail.
            Assert.False(new ClsGeneracionXML().GenerarContenidoXml_RET(retencion, relacionados, Parametros(), ref xml, "01"));
        }

        [Fact]
        public void Pdf_SeGeneraConQr_YSinSuPlantillaUsaLaGenerica()
        {
            FAC_CABECERA factura = NuevoComprobante("PDF" + Numero(), "01", "F001");
            var pdf = new Cls_CrearPdf();

            // The header goes by reference. On success DOC_TRIB_PDF holds the PDF bytes, which
            // start with %PDF, and a .jpg named after NOMBRE_ARCHIVO is left in the temporary
            // folder.
            Assert.True(pdf.CreartPdf_BL(ref factura, Detalles(), new List<FAC_CREDITO_CUOTA>(), Parametros()));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(factura.DOC_TRIB_PDF, 0, 4));
            Assert.True(System.IO.File.Exists(Parametros().VRutaTemporal + factura.NOMBRE_ARCHIVO + ".jpg"));

            FAC_PARAMETROS sinPlantilla = Parametros();
            sinPlantilla.VNombre_TempltePdf = "no-existe.html";
            string html = "";
            // A null installment list is accepted here. With the named template missing, the HTML
            // comes from a generic layout that still holds the type, series and correlative
            // heading and a CodeQr element.
            Assert.True(pdf.GeneraContenidoPDF(factura, Detalles(), null, sinPlantilla, ref html));
            Assert.Contains("<h2>Comprobante 01 " + factura.TXT_SERIE + "-" + factura.TXT_CORRELATIVO + "</h2>", html);
            Assert.Contains("<CodeQr>", html);
        }
    }
}
