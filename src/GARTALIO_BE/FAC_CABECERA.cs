/*
 * Holds one cpe_cabecera row as strings, in the forms the data layer writes and reads: dates as
 * yyyy-MM-dd and amounts with two decimals and a dot. ClsCpe_Cabecera_DA fills only part of the
 * fields from the table and saves the response fields back. The two computed properties at the end
 * turn text fields into numbers without throwing.
 */
using System;
using System.Globalization;

namespace GARTALIO_BE
{
    /// <summary>
    /// Cabecera de un comprobante (factura, boleta, notas), de una orden de baja (COD_IDEN_CB "C") o de un resumen diario (COD_IDEN_RD "RC").
    /// </summary>
    public class FAC_CABECERA
    {
        /// <summary>
        /// Auto-increment key of cpe_cabecera; every update in ClsCpe_Cabecera_DA finds its row by
        /// this value.
        /// </summary>
        public string NUM_CPE { get; set; }
        public string COD_CLIENTE_EMIS { get; set; }
        public string NUM_RUC_EMIS { get; set; }
        public string NOM_RZN_SOC_EMIS { get; set; }
        public string TXT_DMCL_FISC_EMIS { get; set; }
        public string COD_TIP_CPE { get; set; }
        public string TXT_SERIE { get; set; }
        public string TXT_CORRELATIVO { get; set; }
        public string FEC_EMIS { get; set; }
        public string HOR_EMIS { get; set; }
        public string COD_MND { get; set; }
        public string COD_TIP_NIF_RECP { get; set; }
        public string NUM_IDEN_RECP { get; set; }
        public string NOM_RZN_SOC_RECP { get; set; }
        public string MNT_TOT_GRAVADO { get; set; }
        public string MNT_TOT_TRIB_IGV { get; set; }
        /// <summary>
        /// Text such as "236.00"; MNT_TOT_decimal reads it as a number.
        /// </summary>
        public string MNT_TOT { get; set; }
        public string MNT_TOT_GRATUITAS { get; set; }
        public string MNT_TOT_TRIB_IGV_GRATUITAS { get; set; }
        public string MNT_ANTICIPO { get; set; }
        public string MNT_TOT_DESC_GLOBAL { get; set; }
        public string TXT_TOTAL_EN_LETRAS { get; set; }
        public string GUIA_REMISION { get; set; }
        public string COD_CPE_REF { get; set; }
        public string TXT_SERIE_REF { get; set; }
        public string TXT_CORRELATIVO_REF { get; set; }
        public string COD_TIP_NOTA { get; set; }
        public string TXT_DESC_MTVO { get; set; }
        public string TXT_RESOLUCION { get; set; }
        /// <summary>
        /// Base file name RUC-type-series-correlative, for example "20100066603-01-F001-90"; the
        /// .XML, .PDF and -R.XML files take their names from it.
        /// </summary>
        public string NOMBRE_ARCHIVO { get; set; }
        /// <summary>
        /// Values the data layer writes include 101 pending, 102 accepted, 104 rejected and 105
        /// annulled.
        /// </summary>
        public string COD_ESTD_SUNAT { get; set; }
        public string EST_PROCESO { get; set; }
        public string TXT_RESP { get; set; }
        public string COD_RPTA_ENV_SUNAT { get; set; }
        public string TICKET_ID_RECEP_SUNAT { get; set; }
        public string FEC_RECEP_DOC_SUNAT { get; set; }
        public string HOR_RECEP_DOC_SUNAT { get; set; }
        public string FEC_GENE_DOC_SUNAT { get; set; }
        public string HOR_GENE_DOC_SUNAT { get; set; }
        public string FEC_ENV_SUNAT { get; set; }
        /// <summary>
        /// Attempt counter; ActualizarFlagBoletasNumIntentos_DA raises it by one in the table.
        /// </summary>
        public string FLAG_NUM_INT { get; set; }
        public string COD_IDEN_CB { get; set; }
        public string COD_IDEN_RD { get; set; }
        public string NUM_CPE_REGISTROBAJA { get; set; }
        public string TXT_CORRELATIVO_RESUMEN { get; set; }
        public string TXT_CORRELATIVO_BAJA { get; set; }
        public string FEC_GENER_BAJA { get; set; }
        /// <summary>
        /// Built by UpdateCorrelativo_SunatBaja_DA as "RA-" + FEC_GENER_BAJA as yyyyMMdd + "-" +
        /// TXT_CORRELATIVO_BAJA.
        /// </summary>
        public string TXT_COD_COM_BAJA { get; set; }
        public string DOC_TRIB_XML_ENVIO { get; set; }
        public string DOC_TRIB_XML_RPTA { get; set; }
        /// <summary>
        /// Passed unchanged as a DateTime parameter when a summary or cancellation ticket is saved.
        /// </summary>
        public DateTime FEC_ENV_RESUM { get; set; }
        public DateTime FEC_TCKT_SUNAT { get; set; }
        public byte[] DOC_TRIB_PDF { get; set; }
        public bool prepaidpayment { get; set; }
        public bool AllowanceCharge { get; set; }
        public bool taxtotal { get; set; }
        public bool esivap { get; set; }
        /// <summary>
        /// Returns 0 when FLAG_NUM_INT is null or not an integer: "3" gives 3 and "" gives 0.
        /// </summary>
        public int FLAG_NUM_INT_int { get { int valor; int.TryParse(FLAG_NUM_INT, out valor); return valor; } }
        /// <summary>
        /// Parsed with the invariant culture and NumberStyles.Number, so "1,236.00" gives 1236.00;
        /// null or unparsable text gives 0.
        /// </summary>
        public decimal MNT_TOT_decimal { get { decimal valor; decimal.TryParse(MNT_TOT, NumberStyles.Number, CultureInfo.InvariantCulture, out valor); return valor; } }
    }
}
