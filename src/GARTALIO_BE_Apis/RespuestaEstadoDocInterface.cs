namespace GARTALIO_BE_Apis
{
    /// <summary>
    /// Respuesta de la consulta de estado: data.estadoCp es "0" no existe, "1" aceptado y "2"
    /// anulado.
    /// </summary>
    public class RespuestaEstadoDocInterface
    {
        public bool success { get; set; }
        public string message { get; set; }
        public EstadoDocInterface data { get; set; }
    }

    public class EstadoDocInterface
    {
        public string estadoCp { get; set; }
    }
}
