/*
 * Gives the tests one shared environment, built once per run by the static constructor: a fresh
 * folder under the system temp directory with temporary, signed and storage subfolders, and the
 * RUTA_XML_PDF parameter in the database pointed at the storage folder. Parametros returns a new
 * FAC_PARAMETROS on each call. It refers to those folders, to the repository's templates and test
 * certificate, and to service URLs built from the sunat_url_base setting. Numero feeds unique
 * correlatives to NuevoComprobante, which inserts a cpe_cabecera row through Insertar and Ejecutar
 * and returns the matching header. Fila, Documento and CarpetaDelDia let tests read back what the
 * library wrote.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using GARTALIO_BE;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartalio.Tests
{
    /// <summary>
    /// What the tests share: folders under a temporary directory, FAC_PARAMETROS pointing at them,
    /// at the templates, the test certificate and the stand-in server, and direct SQL on the
    /// database (started by scripts/start-services.sh).
    /// </summary>
    public static class Entorno
    {
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// Raiz, Carpeta and Almacen are set by the time the folders are created.
        /// </summary>
        public static readonly string Raiz = BuscarRaiz();
        /// <summary>
        /// The GUID in N format has 32 hex digits and no dashes and makes each run's folder new, so
        /// File.Exists checks only see files written by this run.
        /// </summary>
        public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "gartalio-pruebas-" + Guid.NewGuid().ToString("N"));
        public static readonly string Almacen = Path.Combine(Carpeta, "almacen");
        /// <summary>
        /// Local date as yyyy-MM-dd, the form NuevoComprobante stores in FEC_EMIS and CarpetaDelDia
        /// parses back.
        /// </summary>
        public static readonly string Hoy = DateTime.Today.ToString("yyyy-MM-dd");
        /// <summary>
        /// Seeds Numero from the whole seconds since a fixed instant, taken modulo 1,000,000 and
        /// multiplied by 100, so runs started a second apart begin 100 numbers apart. For 1234.7
        /// seconds the cast gives 1234, the seed is 123400 and the first Numero returns 123401. The
        /// largest seed, 99,999,900, fits in an int, and the seed wraps after 1,000,000 seconds.
        /// </summary>
        private static int _numero = (int)((DateTime.UtcNow - new DateTime(2026, 1, 1)).TotalSeconds % 1000000) * 100;

        /// <summary>
        /// Creates the three folders before anything writes to them. REPLACE INTO inserts or
        /// overwrites the RUTA_XML_PDF row so that it names Almacen, the root that CarpetaDelDia
        /// builds on.
        /// </summary>
        static Entorno()
        {
            Directory.CreateDirectory(Path.Combine(Carpeta, "temporal"));
            Directory.CreateDirectory(Path.Combine(Carpeta, "firmado"));
            Directory.CreateDirectory(Almacen);
            Ejecutar("REPLACE INTO tbl_parametros (COD_PARAMETRO, TXT_VALOR) VALUES ('RUTA_XML_PDF', @ruta)", "@ruta", Almacen);
        }

        private static string BuscarRaiz()
        {
            // Climbs from the test output folder one parent at a time until a folder has
            // src/templates below it. TrimEnd drops a trailing separator first, because
            // GetDirectoryName of a path ending in a separator returns that same folder and the
            // loop would not move. If no ancestor matches, GetDirectoryName of the root returns
            // null and Path.Combine throws.
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(carpeta, "src", "templates"))) carpeta = Path.GetDirectoryName(carpeta.TrimEnd(Path.DirectorySeparatorChar));
            return carpeta;
        }

        public static string Datos(string archivo)
        {
            // Test input files are read from the source tree, found through Raiz, not from the
            // output folder.
            return Path.Combine(Raiz, "tests", "Gartalio.Tests", "data", archivo);
        }

        /// <summary>
        /// The RUC of a client: each client of the tests is another issuer, since the names of its
        /// summaries and voidings (RUC, date and a correlative of the client) must not repeat.
        /// </summary>
        public static string RucDe(string cliente)
        {
            // Keeps only the digits of the client code and left-pads them to nine, which gives 11
            // characters while the digits fit in nine: WS123 gives 20000000123. Clients built from
            // Numero have distinct digits, so their RUCs differ.
            return "20" + Regex.Replace(cliente, "[^0-9]", "").PadLeft(9, '0');
        }

        /// <summary>A number no other test of this run or of an earlier run has used.</summary>
        public static string Numero()
        {
            // Interlocked makes each increment atomic; the first call returns the seed plus one.
            return Interlocked.Increment(ref _numero).ToString();
        }

        public static string Url(string ruta)
        {
            // Plain concatenation, so the setting and ruta must agree on the slash between them;
            // callers pass paths that start with one. A missing setting leaves just ruta.
            return ConfigurationManager.AppSettings["sunat_url_base"] + ruta;
        }

        /// <summary>The address of a service on the stand-in server's host at a port where nothing listens.</summary>
        public static string SinServicio(string ruta)
        {
            // UriBuilder keeps the scheme, host and path of Url(ruta) and replaces only the port,
            // so the failure a caller sees comes from the connection and not from a wrong path.
            return new UriBuilder(Url(ruta)) { Port = 1 }.Uri.ToString();
        }

        /// <summary>
        /// Returns a new object on each call, so a test can change a field such as a password or
        /// template name without affecting later calls. The temporary and signed folders end with a
        /// separator because callers append file names directly, as in VRutaTemporal + name +
        /// ".XML". The templates folder has no trailing separator.
        /// </summary>
        public static FAC_PARAMETROS Parametros()
        {
            return new FAC_PARAMETROS
            {
                VRutaTemporal = Path.Combine(Carpeta, "temporal") + Path.DirectorySeparatorChar,
                VRutaTemplateFirmado = Path.Combine(Carpeta, "firmado") + Path.DirectorySeparatorChar,
                VRutaTemplatePlantillas = Path.Combine(Raiz, "src", "templates"),
                VRutaAplicacionPdf = Path.Combine(Raiz, "stubs", "wkhtmltopdf.sh"),
                VRutaCertificado = Datos("certificado.pfx"),
                VPasswordCertificado = "clave123",
                VNombre_Factura = "Invoice.xml",
                VNombre_Boleta = "Invoice.xml",
                VNombre_NotasCredito = "CreditNote.xml",
                VNombre_NotasDebito = "DebitNote.xml",
                VNombre_ComunicacionBaja = "VoidedDocuments.xml",
                VNombre_ResumendeBoletas = "SummaryDocuments.xml",
                VNombreRetencion = "Retention.xml",
                vNombreGuiaRemision = "DespatchAdvice.xml",
                VNombre_TempltePdf = "comprobante.html",
                vNombreTemplatePdfGR = "guia.html",
                VNombreTemplatePdfRet = "retencion.html",
                VServiceWS = Url("/billService"),
                VServiceMe = "sendBill",
                VServiceMethodSummary = "sendSummary",
                VServiceCDR = Url("/billConsultService"),
                WsUrlServiceBillGR = Url("/guias/billService"),
                WsUrlServiceBillRet1 = Url("/otroscpe/billService"),
                VUsernameWS = "MODDATOS",
                VPasswordWS = "moddatos",
                VFlagHomologacion = "1",
                Vflagnumintentos = "3"
            };
        }

        /// <summary>
        /// parametros alternates a parameter name and its value. A null value is sent as DBNull so
        /// the column gets SQL NULL, and an odd count throws IndexOutOfRangeException on the last
        /// name. Each call opens and disposes its own connection and returns ExecuteNonQuery's
        /// count of affected rows.
        /// </summary>
        public static int Ejecutar(string sql, params object[] parametros)
        {
            using (var conexion = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySqlConexion"].ConnectionString))
            {
                conexion.Open();
                var comando = new MySqlCommand(sql, conexion);
                for (int i = 0; i < parametros.Length; i += 2) comando.Parameters.AddWithValue((string)parametros[i], parametros[i + 1] ?? DBNull.Value);
                return comando.ExecuteNonQuery();
            }
        }

        public static DataRow Fila(string tabla, string numcpe)
        {
            using (var conexion = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySqlConexion"].ConnectionString))
            {
                var dt = new DataTable();
                // MySqlDataAdapter.Fill opens and closes the connection itself, so no Open call is
                // needed here.
                new MySqlDataAdapter(new MySqlCommand("SELECT * FROM " + tabla + " WHERE NUM_CPE = @n", conexion) { Parameters = { new MySqlParameter("@n", numcpe) } }).Fill(dt);
                // Only the first matching row is returned; when NUM_CPE matches none, Rows[0]
                // throws and the calling test fails.
                return dt.Rows[0];
            }
        }

        public static DataRow Documento(string numcpe)
        {
            return Fila("cpe_cabecera", numcpe);
        }

        /// <summary>Inserts a row of cpe_cabecera (or of another table) and returns its NUM_CPE.</summary>
        public static string Insertar(string tabla, IDictionary<string, object> columnas)
        {
            // Column names double as parameter names, so each value goes in as @column rather than
            // into the SQL text.
            var nombres = new List<string>(columnas.Keys);
            var parametros = new List<object>();
            foreach (string nombre in nombres) { parametros.Add("@" + nombre); parametros.Add(columnas[nombre]); }
            Ejecutar("INSERT INTO " + tabla + " (" + string.Join(",", nombres) + ") VALUES (@" + string.Join(",@", nombres) + ")", parametros.ToArray());
            using (var conexion = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySqlConexion"].ConnectionString))
            {
                conexion.Open();
                // The new row's NUM_CPE is read back as the table's largest NUM_CPE. This holds
                // when NUM_CPE grows with each insert and no other insert runs in between; tests
                // in this assembly run one at a time.
                return new MySqlCommand("SELECT MAX(NUM_CPE) FROM " + tabla, conexion).ExecuteScalar().ToString();
            }
        }

        /// <summary>A document row and the header that a caller builds for it.</summary>
        public static FAC_CABECERA NuevoComprobante(string cliente, string tipo, string serie, string fecha = null, string total = "118.00")
        {
            string Ruc = RucDe(cliente);
            // Invoices (tipo 01) get recipient type 6 with an 11-digit number, and other types get
            // type 1 with an 8-digit one. The default total 118.00 matches 100.00 taxed plus 18.00
            // IGV and the amount in words. Passing another total changes only MNT_TOT and the
            // inserted row.
            var cabecera = new FAC_CABECERA
            {
                COD_CLIENTE_EMIS = cliente, NUM_RUC_EMIS = Ruc, NOM_RZN_SOC_EMIS = "EMPRESA DE PRUEBA S.A.C.", TXT_DMCL_FISC_EMIS = "AV. LIMA 123",
                COD_TIP_CPE = tipo, TXT_SERIE = serie, TXT_CORRELATIVO = Numero(), FEC_EMIS = fecha ?? Hoy, HOR_EMIS = "10:00:00", COD_MND = "PEN",
                COD_TIP_NIF_RECP = tipo == "01" ? "6" : "1", NUM_IDEN_RECP = tipo == "01" ? "20512345678" : "45678912", NOM_RZN_SOC_RECP = "CLIENTE & ASOCIADOS",
                MNT_TOT_GRAVADO = "100.00", MNT_TOT_TRIB_IGV = "18.00", MNT_TOT = total, MNT_TOT_GRATUITAS = "0.00", MNT_ANTICIPO = "0.00", MNT_TOT_DESC_GLOBAL = "0.00",
                TXT_TOTAL_EN_LETRAS = "CIENTO DIECIOCHO CON 00/100 SOLES", GUIA_REMISION = "", FLAG_NUM_INT = "0", TXT_RESOLUCION = ""
            };
            // Client PLA5 with correlative 123401 on an F001 invoice gives
            // 20000000005-01-F001-123401. The tests name the document's XML, ZIP and image files
            // after it.
            cabecera.NOMBRE_ARCHIVO = Ruc + "-" + tipo + "-" + serie + "-" + cabecera.TXT_CORRELATIVO;
            // Only these seven columns are written; the returned NUM_CPE ties the header to the
            // row that Documento reads.
            cabecera.NUM_CPE = Insertar("cpe_cabecera", new Dictionary<string, object>
            {
                { "COD_CLIENTE_EMIS", cliente }, { "NUM_RUC_EMIS", Ruc }, { "COD_TIP_CPE", tipo }, { "TXT_SERIE", serie },
                { "TXT_CORRELATIVO", cabecera.TXT_CORRELATIVO }, { "FEC_EMIS", cabecera.FEC_EMIS }, { "MNT_TOT", total }
            });
            return cabecera;
        }

        public static List<FAC_DET_CABECERA> Detalles()
        {
            // Line values add up to the header totals of NuevoComprobante: 2 × 30.00 = 60.00 plus
            // 40.00 gives 100.00 taxed, and IGV 10.80 + 7.20 = 18.00 at 18%.
            return new List<FAC_DET_CABECERA>
            {
                new FAC_DET_CABECERA { NUM_LIN_ITEM = "1", COD_ITEM = "P001", TXT_DESC_ITEM = "Producto uno", COD_UNID_ITEM = "NIU", CANT_UNID_ITEM = "2",
                    VAL_UNIT_ITEM = "30.00", PRC_VTA_UNIT_ITEM = "35.40", VAL_VTA_ITEM = "60.00", MNT_IGV_ITEM = "10.80", COD_TIP_AFECT_IGV_ITEM = "10" },
                new FAC_DET_CABECERA { NUM_LIN_ITEM = "2", COD_ITEM = "P002", TXT_DESC_ITEM = "Producto dos", COD_UNID_ITEM = "NIU", CANT_UNID_ITEM = "1",
                    VAL_UNIT_ITEM = "40.00", PRC_VTA_UNIT_ITEM = "47.20", VAL_VTA_ITEM = "40.00", MNT_IGV_ITEM = "7.20", COD_TIP_AFECT_IGV_ITEM = "10" }
            };
        }

        /// <summary>The folder where the library stores the files of a document of that date.</summary>
        public static string CarpetaDelDia(string ruc, string fecha)
        {
            // DateTime.Parse accepts the yyyy-MM-dd form used by Hoy. Month and day go in without
            // leading zeros, so month 3 and day 5 become folders 3 and 5, not 03 and 05.
            DateTime dia = DateTime.Parse(fecha);
            return Path.Combine(Almacen, ruc, dia.Year.ToString(), dia.Month.ToString(), dia.Day.ToString());
        }
    }
}
