namespace GARTALIO_DA
{
    /// <summary>
    /// Registra en cada fila el codigo de error que devolvio la autoridad tributaria.
    /// </summary>
    public class ClstblErrores_DA
    {
        public bool UpdateErrorSunatDA(string codigo, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ERROR_SUNAT = @codigo WHERE NUM_CPE = @numcpe",
                "@codigo", codigo, "@numcpe", numcpe);
        }

        public bool UpdateErrorSunatDA_Baja(string tipoCpe, string cliente, string codigo, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera SET COD_ERROR_SUNAT = @codigo WHERE NUM_CPE = @numcpe AND COD_CLIENTE_EMIS = @cliente AND COD_TIP_CPE = @tipo",
                "@codigo", codigo, "@numcpe", numcpe, "@cliente", cliente, "@tipo", tipoCpe);
        }

        public bool UpdateErrorSunatDA_Resumen(string tipoCpe, string cliente, string codigo, string numcpe)
        {
            return UpdateErrorSunatDA_Baja(tipoCpe, cliente, codigo, numcpe);
        }

        public bool UpdateErrorSunatGuiaRemisionDA(string codigo, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_guia_remision SET COD_ERROR_SUNAT = @codigo WHERE NUM_CPE = @numcpe",
                "@codigo", codigo, "@numcpe", numcpe);
        }

        public bool UpdateErrorSunatRETDA(string codigo, string numcpe)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_retencion SET COD_ERROR_SUNAT = @codigo WHERE NUM_CPE = @numcpe",
                "@codigo", codigo, "@numcpe", numcpe);
        }

        /// <summary>
        /// numCpesResumen es la lista, separada por comas, de los comprobantes de un resumen
        /// diario; el codigo queda en el resumen al que pertenecen.
        /// </summary>
        public bool ActualizarCodigoErrorResumenDiario(string codigo, string numCpesResumen)
        {
            return ClsConexionMysql.Actualizar("UPDATE cpe_cabecera r JOIN cpe_cabecera d ON d.NUM_CPE_RESUMEN = r.NUM_CPE SET r.COD_ERROR_SUNAT = @codigo WHERE FIND_IN_SET(d.NUM_CPE, @lista)",
                "@codigo", codigo, "@lista", numCpesResumen);
        }
    }
}
