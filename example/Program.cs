/*
 * Runs one invoice end to end against the configured database and services. It finds the project
 * root by climbing from the executable's folder, makes scratch folders under the system temp
 * folder, and points the RUTA_XML_PDF parameter at the storage subfolder. It then inserts a header
 * row to obtain NUM_CPE and builds the matching FAC_CABECERA, detail line and FAC_PARAMETROS.
 * After GeneracionXml it reads the status columns back and looks in the dated storage folder for
 * the XML, PDF and response files. The process exit code is 0 when GeneracionXml returns true and
 * 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using GARTALIO_BE;
using MySqlConnector;
using ZENDAREL;

namespace Ejemplo
{
    /// <summary>
    /// The caller's part for one invoice: the storage folder and a document row in the database,
    /// the entities and FAC_PARAMETROS, then ClsGeneracionXML.GeneracionXml, which fills, signs,
    /// makes the PDF, stores, sends and records it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each call opens and closes its own connection and returns the first column of the first
        /// row, or null when nothing comes back. For the INSERT followed by SELECT
        /// LAST_INSERT_ID(), the value therefore comes from the SELECT, which is the first
        /// statement that returns rows.
        /// </summary>
        private static object Consultar(string sql, params object[] parametros)
        {
            using (var conexion = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySqlConexion"].ConnectionString))
            {
                conexion.Open();
                var comando = new MySqlCommand(sql, conexion);
                // Parameters arrive as name, value pairs, so the array needs an even length: even
                // indexes are names and odd ones are values, as in "@n", numcpe.
                for (int i = 0; i < parametros.Length; i += 2) comando.Parameters.AddWithValue((string)parametros[i], parametros[i + 1]);
                return comando.ExecuteScalar();
            }
        }

        public static int Main()
        {
            // From here the loop moves to the parent folder until it reaches one that contains
            // src/templates; that folder is the root for the templates, the PDF stub and the test
            // certificate.
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "src", "templates"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
            string carpeta = Path.Combine(Path.GetTempPath(), "gartalio-ejemplo");
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // runs reuse the same temporal, firmado and almacen folders.
            foreach (string sub in new[] { "temporal", "firmado", "almacen" }) Directory.CreateDirectory(Path.Combine(carpeta, sub));
            // REPLACE INTO overwrites a row that has the same key, so every run points
            // RUTA_XML_PDF at this run's almacen folder, which is where the final file check
            // looks.
            Consultar("REPLACE INTO tbl_parametros (COD_PARAMETRO, TXT_VALOR) VALUES ('RUTA_XML_PDF', @ruta)", "@ruta", Path.Combine(carpeta, "almacen"));

            // The yyyy-MM-dd form is the same one the data layer produces when it reads dates back
            // from the table.
            string hoy = DateTime.Today.ToString("yyyy-MM-dd");
            // The number is whole seconds since a fixed instant, so runs at least a second apart
            // get different correlatives for series F001; for example, 90 seconds after that
            // instant it is "90".
            string correlativo = ((long)(DateTime.Now - new DateTime(2026, 1, 1)).TotalSeconds).ToString();
            // The insert stores the same issuer, type, series, correlative, date and total
            // (236.00) as the entity below; ToString turns the returned id into the NUM_CPE text
            // used by the later queries.
            string numcpe = Consultar("INSERT INTO cpe_cabecera (COD_CLIENTE_EMIS, NUM_RUC_EMIS, COD_TIP_CPE, TXT_SERIE, TXT_CORRELATIVO, FEC_EMIS, MNT_TOT) " +
                "VALUES ('EJEMPLO', '20100066603', '01', 'F001', @correlativo, @hoy, 236.00); SELECT LAST_INSERT_ID();", "@correlativo", correlativo, "@hoy", hoy).ToString();

            // The amounts must add up: 200.00 taxable plus 36.00 IGV (18% of 200.00) gives the
            // 236.00 total written to the row above.
            var factura = new FAC_CABECERA
            {
                NUM_CPE = numcpe, COD_CLIENTE_EMIS = "EJEMPLO", NUM_RUC_EMIS = "20100066603", NOM_RZN_SOC_EMIS = "EMPRESA DE EJEMPLO S.A.C.", TXT_DMCL_FISC_EMIS = "AV. LIMA 123",
                COD_TIP_CPE = "01", TXT_SERIE = "F001", TXT_CORRELATIVO = correlativo, FEC_EMIS = hoy, HOR_EMIS = DateTime.Now.ToString("HH:mm:ss"), COD_MND = "PEN",
                COD_TIP_NIF_RECP = "6", NUM_IDEN_RECP = "20512345678", NOM_RZN_SOC_RECP = "CLIENTE S.A.", MNT_TOT_GRAVADO = "200.00", MNT_TOT_TRIB_IGV = "36.00",
                MNT_TOT = "236.00", MNT_TOT_GRATUITAS = "0.00", MNT_ANTICIPO = "0.00", MNT_TOT_DESC_GLOBAL = "0.00", GUIA_REMISION = "", FLAG_NUM_INT = "0", TXT_RESOLUCION = "",
                TXT_TOTAL_EN_LETRAS = ConveterNumberText.enletras("236.00") + " SOLES"
            };
            // For example, correlative "90" gives "20100066603-01-F001-90"; the stored .XML, .PDF
            // and -R.XML files are looked up under this name.
            factura.NOMBRE_ARCHIVO = factura.NUM_RUC_EMIS + "-01-F001-" + correlativo;
            // One line: quantity 1 at a value of 200.00, tax 36.00 and unit price with tax 236.00,
            // which matches the header totals.
            var lineas = new List<FAC_DET_CABECERA>
            {
                new FAC_DET_CABECERA { NUM_LIN_ITEM = "1", COD_ITEM = "SERV01", TXT_DESC_ITEM = "Servicio de consultoria", COD_UNID_ITEM = "ZZ", CANT_UNID_ITEM = "1",
                    VAL_UNIT_ITEM = "200.00", PRC_VTA_UNIT_ITEM = "236.00", VAL_VTA_ITEM = "200.00", MNT_IGV_ITEM = "36.00", COD_TIP_AFECT_IGV_ITEM = "10" }
            };
            // Both the send endpoint and the status endpoint are built from this single base
            // address.
            string servicio = ConfigurationManager.AppSettings["sunat_url_base"];
            // The temporal and firmado paths end in "/" because the signer joins them to the file
            // name by plain concatenation, giving for example .../temporal/<name>.XML.
            var parametros = new FAC_PARAMETROS
            {
                VRutaTemporal = Path.Combine(carpeta, "temporal") + "/", VRutaTemplateFirmado = Path.Combine(carpeta, "firmado") + "/",
                VRutaTemplatePlantillas = Path.Combine(raiz, "src", "templates"), VRutaAplicacionPdf = Path.Combine(raiz, "stubs", "wkhtmltopdf.sh"),
                VRutaCertificado = Path.Combine(raiz, "tests", "Gartalio.Tests", "data", "certificado.pfx"), VPasswordCertificado = "clave123",
                VNombre_Factura = "Invoice.xml", VNombre_TempltePdf = "comprobante.html",
                VServiceWS = servicio + "/billService", VServiceMe = "sendBill", VServiceCDR = servicio + "/billConsultService",
                VUsernameWS = "MODDATOS", VPasswordWS = "moddatos", VFlagHomologacion = "1", Vflagnumintentos = "3"
            };

            // No credit instalments and no advance payments are passed, only empty lists.
            bool resultado = new ClsGeneracionXML().GeneracionXml(factura, lineas, new List<FAC_CREDITO_CUOTA>(), new List<FAC_ANTICIPO>(), parametros);

            Console.WriteLine("Resultado de GeneracionXml: " + resultado);
            // The two status columns are read back from the database with separate queries keyed
            // by NUM_CPE.
            Console.WriteLine("Estado: COD_ESTD_SUNAT " + Consultar("SELECT COD_ESTD_SUNAT FROM cpe_cabecera WHERE NUM_CPE = @n", "@n", numcpe) +
                ", EST_PROCESO " + Consultar("SELECT EST_PROCESO FROM cpe_cabecera WHERE NUM_CPE = @n", "@n", numcpe));
            DateTime dia = DateTime.Today;
            // The folder is almacen/RUC/year/month/day; month and day come from int.ToString
            // without zero padding, so the third month is "3", not "03".
            string guardado = Path.Combine(carpeta, "almacen", factura.NUM_RUC_EMIS, dia.Year.ToString(), dia.Month.ToString(), dia.Day.ToString(), factura.NOMBRE_ARCHIVO);
            // The response file is read only when it exists, because a failed send may leave no
            // -R.XML.
            if (File.Exists(guardado + "-R.XML"))
            {
                var cdr = new XmlDocument();
                cdr.Load(guardado + "-R.XML");
                // ResponseCode and Description sit in the cbc namespace, so the XPath prefix needs
                // this namespace manager; "//" finds the first match anywhere in the document.
                var ns = new XmlNamespaceManager(cdr.NameTable);
                ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                Console.WriteLine("CDR: codigo " + cdr.SelectSingleNode("//cbc:ResponseCode", ns).InnerText + " - " + cdr.SelectSingleNode("//cbc:Description", ns).InnerText);
            }
            // Each of the three expected files is reported as saved or missing, whatever
            // GeneracionXml returned.
            foreach (string archivo in new[] { guardado + ".XML", guardado + ".PDF", guardado + "-R.XML" })
                Console.WriteLine((File.Exists(archivo) ? "Guardado: " : "No existe: ") + archivo);
            return resultado ? 0 : 1;
        }
    }
}
