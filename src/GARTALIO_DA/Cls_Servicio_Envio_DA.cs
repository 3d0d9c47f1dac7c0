namespace GARTALIO_DA
{
    /// <summary>
    /// Estado de proceso y numero de intentos de envio de los comprobantes.
    /// </summary>
    public class Cls_Servicio_Envio_DA
    {
        public bool ActualizarEstadoDocumentoDA(string estado, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET EST_PROCESO = @estado WHERE NUM_CPE = @numcpe",
                "@estado", estado, "@numcpe", numcpe);
        }

        /// <summary>
        /// Marca la retencion como enviada (EST_PROCESO 03), a la espera de su respuesta.
        /// </summary>
        public bool ActualizarEstadoDocumentoRETDA(string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_retencion SET EST_PROCESO = '03' WHERE NUM_CPE = @numcpe", "@numcpe", numcpe);
        }

        public bool ActualizarNum_IntentosDA(string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET FLAG_NUM_INT = FLAG_NUM_INT + 1 WHERE NUM_CPE = @numcpe", "@numcpe", numcpe);
        }

        public bool ActualizarNum_IntentosBajaDA(string tipoCpe, string cliente, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET FLAG_NUM_INT = FLAG_NUM_INT + 1 WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente AND COD_TIP_CPE = @tipo",
                "@numcpe", numcpe, "@cliente", cliente, "@tipo", tipoCpe);
        }
    }
}
