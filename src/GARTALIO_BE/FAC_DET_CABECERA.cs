/*
 * Holds one detail line as strings, plus two computed properties that turn the IGV affectation
 * code and the free-item IGV base into numbers. Neither property throws, and both give 0 for null
 * or unparsable text.
 */
using System;
using System.Globalization;

namespace GARTALIO_BE
{
    /// <summary>
    /// Linea de detalle de un comprobante.
    /// </summary>
    public class FAC_DET_CABECERA
    {
        public string NUM_LIN_ITEM { get; set; }
        public string COD_ITEM { get; set; }
        public string TXT_DESC_ITEM { get; set; }
        public string COD_UNID_ITEM { get; set; }
        public string CANT_UNID_ITEM { get; set; }
        public string VAL_UNIT_ITEM { get; set; }
        public string PRC_VTA_UNIT_ITEM { get; set; }
        public string VAL_VTA_ITEM { get; set; }
        public string MNT_IGV_ITEM { get; set; }
        public string COD_TIP_AFECT_IGV_ITEM { get; set; }
        public string VAL_CALCULO_IGV_GRATUITAS { get; set; }
        /// <summary>
        /// "10" gives 10; null or text that is not an integer gives 0.
        /// </summary>
        public int COD_TIP_AFECT_IGV_ITEM_int { get { int valor; int.TryParse(COD_TIP_AFECT_IGV_ITEM, out valor); return valor; } }
        /// <summary>
        /// Parsed with the invariant culture, so the decimal separator is always "."; null gives 0.
        /// </summary>
        public decimal VAL_CALCULO_IGV_GRATUITAS_mejorado { get { decimal valor; decimal.TryParse(VAL_CALCULO_IGV_GRATUITAS, NumberStyles.Number, CultureInfo.InvariantCulture, out valor); return valor; } }
    }
}
