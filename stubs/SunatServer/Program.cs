// Stand-in server for the tax authority's services, which can't be had here: the SOAP bill
// service (sendBill, sendSummary, getStatus), the CDR query service (getStatusCdr) and the
// online status query API (a client-credentials token, then validarcomprobante). It listens on
// 127.0.0.1 at the port of its first argument; the second and third are the API's client id and
// secret. Every answer is computed from what it received, which it keeps in memory while it runs.
// Paths with "/ose/" answer faults as an operator does: the code in faultstring and the text in
// detail/message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SunatServer
{
    /// <summary>
    /// Runs a single-threaded loop that handles one HTTP request at a time. It picks the service by
    /// the end of the path and, for SOAP, by the local name of the first element inside Body.
    /// sendBill and sendSummary both go through Abrir, which unzips the file and checks its names
    /// and signature. A bill is registered at once, with its CDR. A summary only gets a ticket, and
    /// its lines are applied to the registered documents the first time getStatus asks for that
    /// ticket. getStatusCdr and validarcomprobante read the same registry, keyed as
    /// ruc-type-series-number. A Rechazo becomes a SOAP fault with status 500, and any other
    /// exception a plain-text 500.
    /// </summary>
    public class Program
    {
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

        private class Registro
        {
            public byte[] Cdr;
            public bool Anulado;
        }

        private class Ticket
        {
            public string Nombre;
            public XmlDocument Documento;
            public string Codigo;
            public byte[] Cdr;
        }

        /// <summary>A refusal sent back as a SOAP fault.</summary>
        private class Rechazo : Exception
        {
            public readonly string Codigo;
            public Rechazo(string codigo, string mensaje) : base(mensaje) { Codigo = codigo; }
        }

        private static readonly Dictionary<string, Registro> Documentos = new Dictionary<string, Registro>();
        private static readonly Dictionary<string, Ticket> Tickets = new Dictionary<string, Ticket>();
        private static readonly HashSet<string> Resumenes = new HashSet<string>();
        private static readonly HashSet<string> Tokens = new HashSet<string>();
        private static string _clienteId, _clienteSecreto;

        public static void Main(string[] args)
        {
            _clienteId = args[1];
            _clienteSecreto = args[2];
            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            escucha.Start();
            Console.WriteLine("Escuchando en http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext contexto = escucha.GetContext();
                try
                {
                    Atender(contexto);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Responder(contexto, 500, "text/plain", ex.Message);
                }
            }
        }

        private static void Responder(HttpListenerContext contexto, int estado, string tipo, string texto)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(texto);
            contexto.Response.StatusCode = estado;
            contexto.Response.ContentType = tipo + "; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private static void Atender(HttpListenerContext contexto)
        {
            string ruta = contexto.Request.Url.AbsolutePath.ToLowerInvariant();
            string cuerpo;
            using (var lector = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                cuerpo = lector.ReadToEnd();

            if (ruta.EndsWith("/token"))
            {
                var valores = System.Web.HttpUtility.ParseQueryString(cuerpo);
                if (valores["grant_type"] != "client_credentials" || valores["client_id"] != _clienteId || valores["client_secret"] != _clienteSecreto)
                {
                    Responder(contexto, 401, "application/json", "{\"error\":\"invalid_client\"}");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                Tokens.Add(token);
                Responder(contexto, 200, "application/json", JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = 3600 }));
                return;
            }
            if (ruta.EndsWith("/validarcomprobante"))
            {
                string autorizacion = contexto.Request.Headers["Authorization"] ?? "";
                if (!autorizacion.StartsWith("Bearer ") || !Tokens.Contains(autorizacion.Substring(7)))
                {
                    Responder(contexto, 401, "application/json", JsonConvert.SerializeObject(new { success = false, message = "Token no valido" }));
                    return;
                }
                JObject consulta = JObject.Parse(cuerpo);
                string clave = string.Join("-", (string)consulta["numRuc"], (string)consulta["codComp"], (string)consulta["numeroSerie"], (string)consulta["numero"]);
                Registro registro;
                string estado = !Documentos.TryGetValue(clave, out registro) ? "0" : registro.Anulado ? "2" : "1";
                // The answer carries only estadoCp, with the values 0, 1 or 2, whereas the real
                // query also returns the issuer's status fields and other receipt states.
                Responder(contexto, 200, "application/json", JsonConvert.SerializeObject(new { success = true, message = "Operation Success! ", data = new { estadoCp = estado } }));
                return;
            }

            // SOAP calls are not authenticated here: the WS-Security username and password in the
            // header are never read, whereas the real services reject calls without valid
            // credentials.
            bool operador = ruta.Contains("/ose/");
            try
            {
                var sobre = new XmlDocument();
                sobre.LoadXml(cuerpo.TrimStart('\uFEFF'));
                XmlElement operacion = sobre.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/").OfType<XmlElement>().First()
                    .ChildNodes.OfType<XmlElement>().First();
                Func<string, string> valor = nombre =>
                {
                    XmlNode nodo = operacion.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nombre);
                    if (nodo == null) throw new Rechazo("0155", "Falta " + nombre);
                    return nodo.InnerText.Trim();
                };
                string respuesta;
                switch (operacion.LocalName)
                {
                    case "sendBill":
                        respuesta = "<applicationResponse>" + Convert.ToBase64String(EnviarComprobante(valor("fileName"), valor("contentFile"))) + "</applicationResponse>";
                        break;
                    case "sendSummary":
                        respuesta = "<ticket>" + EnviarResumen(valor("fileName"), valor("contentFile")) + "</ticket>";
                        break;
                    case "getStatus":
                        Ticket ticket = Estado(valor("ticket"));
                        respuesta = "<status><statusCode>" + ticket.Codigo + "</statusCode><content>" + Convert.ToBase64String(ticket.Cdr) + "</content></status>";
                        break;
                    case "getStatusCdr":
                        Registro registro;
                        string clave = string.Join("-", valor("rucComprobante"), valor("tipoComprobante"), valor("serieComprobante"), valor("numeroComprobante"));
                        if (!Documentos.TryGetValue(clave, out registro)) throw new Rechazo("0127", "No existe la constancia del comprobante " + clave);
                        respuesta = "<statusCdr><statusCode>0004</statusCode><statusMessage>La constancia existe</statusMessage><content>" +
                            Convert.ToBase64String(registro.Cdr) + "</content></statusCdr>";
                        break;
                    default:
                        throw new Rechazo("0109", "Operacion desconocida " + operacion.LocalName);
                }
                Responder(contexto, 200, "text/xml", Sobre("<br:" + operacion.LocalName + "Response xmlns:br=\"http://service.sunat.gob.pe\">" + respuesta +
                    "</br:" + operacion.LocalName + "Response>"));
            }
            catch (Rechazo rechazo)
            {
                string texto = SecurityElement.Escape(rechazo.Message);
                Responder(contexto, 500, "text/xml", Sobre("<soap-env:Fault><faultcode>soap-env:Client." + rechazo.Codigo + "</faultcode><faultstring>" +
                    (operador ? rechazo.Codigo : texto) + "</faultstring><detail><message>" + texto + "</message></detail></soap-env:Fault>"));
            }
        }

        private static string Sobre(string cuerpo)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap-env:Header/><soap-env:Body>" +
                cuerpo + "</soap-env:Body></soap-env:Envelope>";
        }

        #region documentos
        /// <summary>
        /// Unzips the document, checks that the zip name matches its issuer, type, series and
        /// number and that its signature verifies, and returns the name (without .zip) and the
        /// document.
        /// </summary>
        private static XmlDocument Abrir(string nombreZip, string contenido, out string nombre, out string tipo)
        {
            if (!nombreZip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new Rechazo("0151", "El nombre del archivo ZIP es incorrecto: " + nombreZip);
            nombre = nombreZip.Substring(0, nombreZip.Length - 4);
            var documento = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(contenido))))
            {
                ZipArchiveEntry entrada = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (entrada == null) throw new Rechazo("0155", "El archivo ZIP no contiene un XML");
                using (Stream flujo = entrada.Open()) documento.Load(flujo);
                if (!string.Equals(entrada.Name, nombre + ".xml", StringComparison.OrdinalIgnoreCase))
                    throw new Rechazo("0151", "El nombre del XML no corresponde al del ZIP: " + entrada.Name);
            }
            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace("cbc", Cbc);
            string raiz = documento.DocumentElement.LocalName;
            switch (raiz)
            {
                case "Invoice": tipo = Texto(documento, "/*/cbc:InvoiceTypeCode", ns); break;
                case "CreditNote": tipo = "07"; break;
                case "DebitNote": tipo = "08"; break;
                case "DespatchAdvice": tipo = "09"; break;
                case "Retention": tipo = "20"; break;
                case "SummaryDocuments": tipo = "RC"; break;
                case "VoidedDocuments": tipo = "RA"; break;
                default: throw new Rechazo("0306", "Documento no admitido: " + raiz);
            }
            string ruc = Texto(documento, "/*/*[local-name()='AccountingSupplierParty' or local-name()='DespatchSupplierParty' or local-name()='AgentParty']//cbc:ID", ns);
            string id = Texto(documento, "/*/cbc:ID", ns);
            string esperado = tipo == "RC" || tipo == "RA" ? ruc + "-" + id : ruc + "-" + tipo + "-" + id;
            if (nombre != esperado) throw new Rechazo("0151", "El nombre del archivo " + nombre + " no corresponde al documento " + esperado);

            XmlElement firma = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (firma == null) throw new Rechazo("2076", "El documento no tiene firma");
            var verificador = new SignedXml(documento);
            verificador.LoadXml(firma);
            if (!verificador.CheckSignature()) throw new Rechazo("2335", "El documento electronico ingresado ha sido alterado");
            return documento;
        }

        private static string Texto(XmlNode nodo, string xpath, XmlNamespaceManager ns)
        {
            XmlNode encontrado = nodo.SelectSingleNode(xpath, ns);
            return encontrado == null ? "" : encontrado.InnerText.Trim();
        }

        private static byte[] EnviarComprobante(string nombreZip, string contenido)
        {
            string nombre, tipo;
            XmlDocument documento = Abrir(nombreZip, contenido, out nombre, out tipo);
            if (tipo == "RC" || tipo == "RA") throw new Rechazo("0306", "Un resumen se envia con sendSummary");
            if (Documentos.ContainsKey(nombre)) throw new Rechazo("1033", "El comprobante fue registrado previamente con otros datos");
            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace("cbc", Cbc);
            string id = Texto(documento, "/*/cbc:ID", ns);
            string nombreTipo = tipo == "01" ? "La Factura" : tipo == "03" ? "La Boleta" : tipo == "07" ? "La Nota de Credito" : tipo == "08" ? "La Nota de Debito" :
                tipo == "09" ? "La Guia de Remision" : "El Comprobante de Retencion";
            byte[] cdr = Cdr(nombre, id, Texto(documento, "/*/cbc:IssueDate", ns), "0", nombreTipo + " numero " + id + ", ha sido aceptada");
            Documentos[nombre] = new Registro { Cdr = cdr };
            return cdr;
        }

        private static string EnviarResumen(string nombreZip, string contenido)
        {
            string nombre, tipo;
            XmlDocument documento = Abrir(nombreZip, contenido, out nombre, out tipo);
            if (tipo != "RC" && tipo != "RA") throw new Rechazo("0306", "Solo se admiten resumenes diarios y comunicaciones de baja");
            if (!Resumenes.Add(nombre)) throw new Rechazo("2220", "El ID " + nombre + " ya fue enviado");
            string ticket = DateTime.Now.ToString("yyyyMMddHHmmss") + Tickets.Count.ToString("D5");
            Tickets[ticket] = new Ticket { Nombre = nombre, Documento = documento };
            return ticket;
        }

        /// <summary>
        /// Applies the summary or voiding of the ticket the first time it is asked for: an RC line
        /// with condition 1 registers its document and condition 3 voids it; an RA line voids its
        /// document, which must be registered.
        /// </summary>
        private static Ticket Estado(string numero)
        {
            Ticket ticket;
            if (!Tickets.TryGetValue(numero, out ticket)) throw new Rechazo("0127", "El ticket no existe");
            // The first query always gives the final result, 0 or 99, and never 98, the "still in
            // process" code the real service can return.
            if (ticket.Cdr != null) return ticket;
            XmlDocument documento = ticket.Documento;
            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace("cbc", Cbc);
            ns.AddNamespace("cac", Cac);
            string ruc = ticket.Nombre.Split('-')[0];
            string id = Texto(documento, "/*/cbc:ID", ns);
            var faltantes = new List<string>();
            var registrados = new List<Registro>();
            bool esResumen = documento.DocumentElement.LocalName == "SummaryDocuments";
            foreach (XmlNode linea in documento.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName.EndsWith("DocumentsLine")))
            {
                string serieNumero = esResumen ? Texto(linea, "cbc:ID", ns) : Texto(linea, "*[local-name()='DocumentSerialID']", ns) + "-" + Texto(linea, "*[local-name()='DocumentNumberID']", ns);
                string clave = ruc + "-" + Texto(linea, "cbc:DocumentTypeCode", ns) + "-" + serieNumero;
                Registro registro;
                if (!Documentos.TryGetValue(clave, out registro))
                {
                    if (!esResumen)
                    {
                        faltantes.Add(clave);
                        continue;
                    }
                    registro = Documentos[clave] = new Registro();
                }
                if (!esResumen || Texto(linea, "cac:Status/cbc:ConditionCode", ns) == "3") registro.Anulado = true;
                registrados.Add(registro);
            }
            string descripcion = faltantes.Count == 0 ? (esResumen ? "El Resumen diario " : "La Comunicacion de baja ") + id + ", ha sido aceptada"
                : "Los documentos " + string.Join(", ", faltantes) + " no estan registrados";
            ticket.Codigo = faltantes.Count == 0 ? "0" : "99";
            ticket.Cdr = Cdr(ticket.Nombre, id, Texto(documento, "/*/cbc:ReferenceDate", ns), faltantes.Count == 0 ? "0" : "2105", descripcion);
            foreach (Registro registro in registrados.Where(r => r.Cdr == null)) registro.Cdr = ticket.Cdr;
            return ticket;
        }

        /// <summary>The zipped ApplicationResponse (R-&lt;name&gt;.xml) for a document.</summary>
        private static byte[] Cdr(string nombre, string id, string fechaDocumento, string codigo, string descripcion)
        {
            // The ApplicationResponse built here carries no digital signature, unlike the CDRs the
            // real service returns, which are signed.
            DateTime ahora = DateTime.Now;
            string fecha = string.IsNullOrEmpty(fechaDocumento) ? ahora.ToString("yyyy-MM-dd") : fechaDocumento;
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<ar:ApplicationResponse xmlns:ar=\"urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2\" xmlns:cac=\"" + Cac + "\" xmlns:cbc=\"" + Cbc + "\">" +
                "<cbc:UBLVersionID>2.0</cbc:UBLVersionID><cbc:CustomizationID>1.0</cbc:CustomizationID>" +
                "<cbc:ID>" + ahora.Ticks + "</cbc:ID>" +
                "<cbc:IssueDate>" + fecha + "</cbc:IssueDate><cbc:IssueTime>" + ahora.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "</cbc:IssueTime>" +
                "<cbc:ResponseDate>" + ahora.ToString("yyyy-MM-dd") + "</cbc:ResponseDate><cbc:ResponseTime>" + ahora.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "</cbc:ResponseTime>" +
                "<cac:DocumentResponse><cac:Response><cbc:ReferenceID>" + id + "</cbc:ReferenceID><cbc:ResponseCode>" + codigo + "</cbc:ResponseCode>" +
                "<cbc:Description>" + SecurityElement.Escape(descripcion) + "</cbc:Description></cac:Response>" +
                "<cac:DocumentReference><cbc:ID>" + id + "</cbc:ID><cbc:IssueDate>" + fecha + "</cbc:IssueDate></cac:DocumentReference></cac:DocumentResponse>" +
                "</ar:ApplicationResponse>";
            using (var memoria = new MemoryStream())
            {
                using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
                using (var escritor = new StreamWriter(zip.CreateEntry("R-" + nombre + ".xml").Open(), new UTF8Encoding(false)))
                    escritor.Write(xml);
                return memoria.ToArray();
            }
        }
        #endregion
    }
}
