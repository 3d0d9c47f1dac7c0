using System;
using MySqlConnector;

namespace GARTALIO_DA
{
    /// <summary>
    /// Arma los comandos SQL con sus valores como parametros.
    /// </summary>
    public class ClsQuerys
    {
        /// <summary>
        /// Crea un comando con el texto SQL y los parametros dados en pares nombre, valor; un
        /// valor null se envia como NULL.
        /// </summary>
        public static MySqlCommand Comando(string sql, params object[] parametros)
        {
            MySqlCommand comando = new MySqlCommand(sql);
            for (int i = 0; i + 1 < parametros.Length; i += 2)
            {
                comando.Parameters.AddWithValue((string)parametros[i], parametros[i + 1] ?? DBNull.Value);
            }
            return comando;
        }

        /// <summary>
        /// Suma un intento de envio al comprobante de retencion numcpe del cliente.
        /// </summary>
        public MySqlCommand Actualizar_Numero_intentosRET(string numcpe, string cliente)
        {
            return Comando("UPDATE cpe_retencion SET FLAG_NUM_INT = FLAG_NUM_INT + 1 WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente",
                "@numcpe", numcpe, "@cliente", cliente);
        }
    }
}
