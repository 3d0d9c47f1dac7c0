using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace GARTALIO_DA
{
    /// <summary>
    /// Conexion a la base de datos MySQL / MariaDB de la cadena "MySqlConexion" del archivo de
    /// configuracion. Cada comando abre y cierra su propia conexion.
    /// </summary>
    public class ClsConexionMysql
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ClsConexionMysql));

        public static string CadenaConexion
        {
            get { return ConfigurationManager.ConnectionStrings["MySqlConexion"].ConnectionString; }
        }

        /// <summary>
        /// Ejecuta el comando y devuelve las filas que cambio (las que encontro su WHERE).
        /// </summary>
        public int EjecutaComando(MySqlCommand comando)
        {
            using (MySqlConnection conexion = new MySqlConnection(CadenaConexion))
            {
                conexion.Open();
                comando.Connection = conexion;
                return comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ejecuta la consulta y devuelve sus filas en una tabla nueva.
        /// </summary>
        public DataTable ConsultaComando(MySqlCommand comando)
        {
            DataTable dt = new DataTable();
            using (MySqlConnection conexion = new MySqlConnection(CadenaConexion))
            {
                conexion.Open();
                comando.Connection = conexion;
                using (MySqlDataAdapter adaptador = new MySqlDataAdapter(comando))
                {
                    adaptador.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Ejecuta una sentencia con sus parametros (pares nombre, valor) y devuelve true cuando
        /// cambio o encontro alguna fila; un error se registra y devuelve false.
        /// </summary>
        public static bool Actualizar(string sql, params object[] parametros)
        {
            bool bln = false;
            try
            {
                bln = new ClsConexionMysql().EjecutaComando(ClsQuerys.Comando(sql, parametros)) > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                bln = false;
            }
            return bln;
        }

        /// <summary>
        /// Ejecuta una consulta con sus parametros (pares nombre, valor).
        /// </summary>
        public static DataTable Consultar(string sql, params object[] parametros)
        {
            return new ClsConexionMysql().ConsultaComando(ClsQuerys.Comando(sql, parametros));
        }
    }
}
