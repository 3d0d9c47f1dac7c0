/*
 * Makes two HTTP calls per query. The first posts form-encoded client credentials to the token
 * address and reads access_token from the JSON reply. The second posts the document as JSON with
 * that token as a bearer header and deserializes the reply into RespuestaEstadoDocInterface.
 * Network errors and any other exception become a response with success false and the error text.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using GARTALIO_BE_Apis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GARTALIO_APIs
{
    /// <summary>
    /// Cliente de la consulta de estado en linea de un comprobante. Las direcciones y credenciales
    /// son los appSettings api_consulta_token_url, api_consulta_url, api_consulta_client_id y
    /// api_consulta_client_secret.
    /// </summary>
    public class Cls_Consultas_Api
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Cls_Consultas_Api));

        /// <summary>
        /// Pide un token con las credenciales del cliente y consulta el comprobante. Un token
        /// rechazado o una llamada fallida devuelven success false con el mensaje; nunca lanza.
        /// </summary>
        public static RespuestaEstadoDocInterface ObtenerEstadoComprobante(DocumentoInterface documento)
        {
            RespuestaEstadoDocInterface respuesta = new RespuestaEstadoDocInterface();
            try
            {
                string token;
                using (WebClient cliente = new WebClient())
                {
                    NameValueCollection credenciales = new NameValueCollection();
                    credenciales.Add("grant_type", "client_credentials");
                    credenciales.Add("client_id", ConfigurationManager.AppSettings["api_consulta_client_id"]);
                    credenciales.Add("client_secret", ConfigurationManager.AppSettings["api_consulta_client_secret"]);
                    // UploadValues sends the collection as a form-encoded POST body and returns
                    // the raw reply bytes, which are decoded as UTF-8 before the JSON is parsed.
                    byte[] textoToken = cliente.UploadValues(ConfigurationManager.AppSettings["api_consulta_token_url"], "POST", credenciales);
                    token = (string)JObject.Parse(Encoding.UTF8.GetString(textoToken))["access_token"];
                }

                // A second client is created so the JSON content type and bearer header apply only
                // to the status request.
                using (WebClient cliente = new WebClient())
                {
                    cliente.Encoding = Encoding.UTF8;
                    cliente.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                    cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The JSON body uses DocumentoInterface's property names as they stand, for
                    // example numRuc and fechaEmision.
                    string texto = cliente.UploadString(ConfigurationManager.AppSettings["api_consulta_url"], "POST", JsonConvert.SerializeObject(documento));
                    // Any field missing from the reply keeps its default: success false, message
                    // null, data null.
                    respuesta = JsonConvert.DeserializeObject<RespuestaEstadoDocInterface>(texto);
                }
            }
            catch (WebException ex)
            {
                // When the server answered with an error status, its body is appended to the
                // exception message, so the caller sees the service's own explanation.
                respuesta = new RespuestaEstadoDocInterface { success = false, message = ex.Message };
                if (ex.Response != null)
                {
                    using (StreamReader lector = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        respuesta.message += " " + lector.ReadToEnd();
                    }
                }
                _log.Error(ex);
            }
            catch (Exception ex)
            {
                // Exceptions other than WebException, such as malformed JSON or a missing
                // appSetting, are reported in the same success-false shape.
                respuesta = new RespuestaEstadoDocInterface { success = false, message = ex.Message };
                _log.Error(ex);
            }
            return respuesta;
        }
    }
}
