namespace ZENDAREL
{
    /// <summary>
    /// El firmador anterior. GeneracionXmlRET solo lo crea; la firma la hace ClsFirmaDigitalv2.
    /// </summary>
    public class ClsFirmarDigital
    {
    }
}
