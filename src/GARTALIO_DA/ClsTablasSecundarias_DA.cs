/*
 * Reads the RUTA_XML_PDF parameter from tbl_parametros and hands back both the result table and
 * the first row's TXT_VALOR through ref arguments, with a bool saying whether a path was found.
 */
using System;
using System.Data;

namespace GARTALIO_DA
{
    public class ClsTablasSecundarias_DA
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ClsTablasSecundarias_DA));

        /// <summary>
        /// Lee la carpeta raiz donde se guardan los XML, PDF y CDR (parametro RUTA_XML_PDF).
        /// </summary>
        public bool ObtenerRutaXML_PDF_DA(ref DataTable dt, ref string ruta)
        {
            bool bln = false;
            try
            {
                dt = ClsConexionMysql.Consultar("SELECT TXT_VALOR FROM tbl_parametros WHERE COD_PARAMETRO = @codigo", "@codigo", "RUTA_XML_PDF");
                // With no matching row, ruta keeps the caller's value and the method returns
                // false.
                if (dt.Rows.Count > 0)
                {
                    ruta = dt.Rows[0]["TXT_VALOR"].ToString();
                    bln = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a false result instead of being
                // rethrown.
                _log.Error(ex);
                bln = false;
            }
            return bln;
        }
    }
}
