/*
 * Sends signed, zipped documents to the server at the sunat_url_base setting through WsConex_Sunat
 * and checks the decoded answers. These include acceptance codes and CDRs, duplicate faults,
 * summary tickets, CDR lookups and the document-status query of Cls_Consultas_Api. Each test
 * builds its documents from a fresh client code, so the RUC and file names are new to the server.
 * Registrada sends one invoice before the queries that need it. UnaRespuesta serves a single fixed
 * reply to test parsing of a hand-written envelope, and CambiarAjuste swaps a configuration value
 * for one call and back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using GARTALIO_APIs;
using GARTALIO_BE;
using GARTALIO_BE_Apis;
using Xunit;
using ZENDAREL;
using static Gartalio.Tests.Entorno;

namespace Gartalio.Tests
{
    /// <summary>WsConex_Sunat and Cls_Consultas_Api against the running stand-in server.</summary>
    public class ServiciosTests
    {
        /// <summary>Signs and zips the temporary XML of a document as ClsEnvioSunat does and returns the zip's bytes.</summary>
        private static byte[] Zip(FAC_PARAMETROS parametros, string nombre)
        {
            string firmado = "";
            Assert.True(new ClsFirmaDigitalv2().FimaDigitalv2(parametros, nombre, ref firmado));
            // Signing writes the signed XML to VRutaTemplateFirmado, and the ZIP is made beside it
            // under the same name. The bytes read back are what the send call uploads.
            Assert.True(new ClsEnvioSunat().ComprimirArchivo(parametros.VRutaTemplateFirmado + nombre + ".XML", parametros.VRutaTemplateFirmado + nombre + ".ZIP"));
            return File.ReadAllBytes(parametros.VRutaTemplateFirmado + nombre + ".ZIP");
        }

        private static byte[] Zip(FAC_PARAMETROS parametros, FAC_CABECERA cabecera)
        {
            return Zip(parametros, FirmaTests.DocumentoTemporal(parametros, cabecera));
        }

        /// <summary>A new invoice that the stand-in server has registered.</summary>
        private static FAC_CABECERA Registrada(FAC_PARAMETROS parametros, string cliente)
        {
            FAC_CABECERA cabecera = NuevoComprobante(cliente, "01", "F001");
            // The response is not checked here; the tests that rely on the registration assert on
            // their later queries.
            Enviar(parametros.VServiceWS, cabecera.NOMBRE_ARCHIVO, Zip(parametros, cabecera), "sendBill", false);
            return cabecera;
        }

        private static Response Enviar(string url, string nombre, byte[] zip, string metodo, bool prico)
        {
            string descripcion = "";
            // The uploaded file name is the document name plus .zip. The description out-parameter
            // is discarded, since tests read the returned Response or decode it separately.
            return WsConex_Sunat.SendBillSUNAT(url, "usuario", "clave", nombre + ".zip", zip, metodo, ref descripcion, prico);
        }

        /// <summary>
        /// Changes a setting in the configuration file of this run and reloads it; Mono keeps the
        /// loaded configuration in ClientConfigurationSystem.cfg, which is dropped for that.
        /// </summary>
        private static void CambiarAjuste(string clave, string valor)
        {
            string archivo = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var configuracion = new XmlDocument();
            configuracion.Load(archivo);
            ((XmlElement)configuracion.SelectSingleNode("//appSettings/add[@key='" + clave + "']")).SetAttribute("value", valor);
            // Saving rewrites the run's configuration file itself, so the change lasts until the
            // value is set back.
            configuracion.Save(archivo);
            ConfigurationManager.RefreshSection("appSettings");
            // The null-conditional calls make this step do nothing on runtimes without these
            // private fields.
            object sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            sistema?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(sistema, null);
        }

        /// <summary>A server on the stand-in server's host, at a free port, that answers one request with the given text.</summary>
        private static string UnaRespuesta(string texto)
        {
            // IPAddress.Parse needs the host of sunat_url_base to be an IP literal; a host name
            // throws FormatException.
            IPAddress host = IPAddress.Parse(new Uri(Url("")).Host);
            // Binding to port 0 lets the operating system pick a free port, which is read and
            // released so that HttpListener can take it.
            var sonda = new TcpListener(host, 0);
            sonda.Start();
            string url = "http://" + host + ":" + ((IPEndPoint)sonda.LocalEndpoint).Port + "/";
            sonda.Stop();
            var escucha = new HttpListener();
            escucha.Prefixes.Add(url);
            escucha.Start();
            // The background task serves exactly one request. It drains the request body, writes
            // the fixed text, closes the response and stops the listener, so a second request
            // finds no server.
            Task.Run(() =>
            {
                HttpListenerContext contexto = escucha.GetContext();
                new StreamReader(contexto.Request.InputStream).ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(texto);
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
                escucha.Stop();
            });
            return url;
        }

        private static DocumentoInterface Consulta(FAC_CABECERA cabecera)
        {
            // Only these fields are sent. The issue date and amount are fixed, whatever the header
            // holds.
            return new DocumentoInterface { numRuc = cabecera.NUM_RUC_EMIS, codComp = cabecera.COD_TIP_CPE, numeroSerie = cabecera.TXT_SERIE,
                numero = cabecera.TXT_CORRELATIVO, fechaEmision = "13/12/2026", monto = 118m };
        }

        [Fact]
        public void EnvioDeComprobante_DaCodigo0YCdr_ElRepetidoDaFalla1033EnAmbosModos()
        {
            FAC_PARAMETROS parametros = Parametros();
            FAC_CABECERA cabecera = NuevoComprobante("WS" + Numero(), "01", "F001");
            byte[] zip = Zip(parametros, cabecera);
            string cdr = "", codigo = "", descripcion = "";

            Response respuesta = Enviar(parametros.VServiceWS, cabecera.NOMBRE_ARCHIVO, zip, "sendBill", false);
            // The first send of a fresh invoice is accepted with code 0, and the CDR text comes
            // back through cdr.
            Assert.True(WsConex_Sunat.ResponseBillServiceSUNAT(respuesta, parametros.VRutaTemplateFirmado, cabecera.NOMBRE_ARCHIVO, ref cdr, ref codigo, ref descripcion));
            Assert.Equal("0", codigo);
            Assert.Equal("La Factura numero " + cabecera.TXT_SERIE + "-" + cabecera.TXT_CORRELATIVO + ", ha sido aceptada", descripcion);
            Assert.Contains("ApplicationResponse", cdr);

            // Sending the same zip again is a duplicate: the call returns false and the code
            // carries the SOAP fault prefix.
            respuesta = Enviar(parametros.VServiceWS, cabecera.NOMBRE_ARCHIVO, zip, "sendBill", false);
            Assert.False(WsConex_Sunat.ResponseBillServiceSUNAT(respuesta, parametros.VRutaTemplateFirmado, cabecera.NOMBRE_ARCHIVO, ref cdr, ref codigo, ref descripcion));
            Assert.Equal("soap-env:Client.1033", codigo);
            Assert.Equal("El comprobante fue registrado previamente con otros datos", descripcion);

            // With the last flag true and the /ose/ endpoint, faultcode holds the bare number
            // without the soap-env:Client prefix.
            respuesta = Enviar(Url("/ose/billService"), cabecera.NOMBRE_ARCHIVO, zip, "sendBill", true);
            Assert.Equal("1033", respuesta.faultcode);
            Assert.Equal("El comprobante fue registrado previamente con otros datos", respuesta.faultstring);
        }

        [Fact]
        public void TicketDeResumen_DaLaCdr_ElDesconocidoDaFalla()
        {
            FAC_PARAMETROS parametros = Parametros();
            string cliente = "WS" + Numero();
            var cabecera = new FAC_CABECERA { NUM_RUC_EMIS = RucDe(cliente), NOM_RZN_SOC_EMIS = "EMPRESA", FEC_EMIS = Hoy, TXT_CORRELATIVO_RESUMEN = "1" };
            var detalles = new List<FAC_DET_RESUMEN> { new FAC_DET_RESUMEN { ESTAD_ITEM = "1", COD_TIP_CPE = "03", TXT_SERIE = "B001", TXT_CORRELATIVO = Numero(), FEC_EMIS = Hoy, MNT_TOT = "10.00" } };
            // The name follows RUC-RC-date-correlative with the same correlative 1 as the header.
            // The fresh RUC keeps it unused on the server.
            string xml = "", nombre = cabecera.NUM_RUC_EMIS + "-RC-" + Hoy.Replace("-", "") + "-1";
            Assert.True(new ClsGeneracionXML().GenerarXmlResumenDiario(cabecera, detalles, ref xml, parametros));
            Assert.True(new ClsGeneracionXML().CrearXML(xml, parametros.VRutaTemporal + nombre + ".XML"));
            Response respuesta = Enviar(parametros.VServiceWS, nombre, Zip(parametros, nombre), "sendSummary", false);
            Assert.False(string.IsNullOrEmpty(respuesta.ticket));
            var estado = new ResponseStatus();

            // The call returns true when it gets an answer; success or fault is read from the
            // fields of estado, and the same object is reused across calls.
            Assert.True(WsConex_Sunat.ObtenerEstadoWsSUNAT(parametros.VServiceWS, "usuario", "clave", respuesta.ticket, ref estado));
            Assert.Equal("0", estado.statusCode);
            Assert.NotNull(estado.content);
            Assert.Null(estado.faultcode);

            // An unknown ticket still returns true, with fault 0127 in estado and content cleared.
            Assert.True(WsConex_Sunat.ObtenerEstadoWsSUNAT(parametros.VServiceWS, "usuario", "clave", "999", ref estado));
            Assert.Equal("soap-env:Client.0127", estado.faultcode);
            Assert.Null(estado.content);

            string sinDeclaracion = UnaRespuesta("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ns2:getStatusResponse xmlns:ns2=\"http://service.sunat.gob.pe\">" +
                "<status><statusCode>0</statusCode><content>AQID</content></status></ns2:getStatusResponse></S:Body></S:Envelope>");
            // The hand-written envelope has no XML declaration, and its base64 content must still
            // decode to the three bytes asserted.
            Assert.True(WsConex_Sunat.ObtenerEstadoWsSUNAT(sinDeclaracion, "usuario", "clave", respuesta.ticket, ref estado));
            Assert.Equal("0", estado.statusCode);
            Assert.Equal(new byte[] { 1, 2, 3 }, estado.content);
        }

        [Fact]
        public void CdrDeUnComprobante_ElRegistradoDaContenido_ElDesconocido1033()
        {
            FAC_PARAMETROS parametros = Parametros();
            FAC_CABECERA cabecera = Registrada(parametros, "WS" + Numero());

            ResponseStatus estado = WsConex_Sunat.GetStatusCDR(parametros, cabecera.NUM_RUC_EMIS, "01", cabecera.TXT_SERIE, cabecera.TXT_CORRELATIVO, "getStatusCdr");
            Assert.Equal("0", estado.statusCode);
            // The CDR is a zip, and zip entry names are stored uncompressed, so the response file
            // name R- plus NOMBRE_ARCHIVO is readable as ASCII.
            Assert.Contains("R-" + cabecera.NOMBRE_ARCHIVO + ".xml", System.Text.Encoding.ASCII.GetString(estado.content));

            // Prefixing 1 gives a correlative that was never sent, which is answered with the bare
            // fault 1033 and no content.
            estado = WsConex_Sunat.GetStatusCDR(parametros, cabecera.NUM_RUC_EMIS, "01", cabecera.TXT_SERIE, "1" + cabecera.TXT_CORRELATIVO, "getStatusCdr");
            Assert.Equal("1033", estado.faultcode);
            Assert.Null(estado.content);
        }

        [Fact]
        public void ConsultaDeEstado_RegistradoDesconocido_YTokenRechazado()
        {
            FAC_PARAMETROS parametros = Parametros();
            FAC_CABECERA cabecera = Registrada(parametros, "API" + Numero());

            RespuestaEstadoDocInterface respuesta = Cls_Consultas_Api.ObtenerEstadoComprobante(Consulta(cabecera));
            Assert.True(respuesta.success);
            // estadoCp is 1 for the registered invoice and 0 once the correlative is replaced with
            // a fresh one.
            Assert.Equal("1", respuesta.data.estadoCp);
            cabecera.TXT_CORRELATIVO = Numero();
            Assert.Equal("0", Cls_Consultas_Api.ObtenerEstadoComprobante(Consulta(cabecera)).data.estadoCp);

            string secreto = ConfigurationManager.AppSettings["api_consulta_client_secret"];
            // A wrong client secret makes the query fail. finally restores the setting before any
            // assertion runs, so a failure here cannot leave later tests with the wrong secret.
            CambiarAjuste("api_consulta_client_secret", "otro");
            try
            {
                respuesta = Cls_Consultas_Api.ObtenerEstadoComprobante(Consulta(cabecera));
            }
            finally
            {
                CambiarAjuste("api_consulta_client_secret", secreto);
            }
            Assert.False(respuesta.success);
            // The failure shows as success false, a message containing the 401 status, and no
            // data.
            Assert.Contains("401", respuesta.message);
            Assert.Null(respuesta.data);
        }
    }
}
