/*
 * Compares dates against today at day precision, discarding the time of day on both sides.
 */
using System;
using System.Globalization;

namespace ZENDAREL
{
    public class Cls_Validacion_Dias_Emision
    {
        /// <summary>
        /// True once today reaches fecEmision plus iDiasEmision days. Emission on the 10th with 7
        /// days is false through the 16th and true from the 17th; with 0 days it is true on the
        /// emission day itself.
        /// </summary>
        public bool ValidaDiasEmisionCPES(DateTime fecEmision, int iDiasEmision)
        {
            bool result = false;
            DateTime fecha_anulacion = new DateTime();
            DateTime fecha_hoy = System.DateTime.Today;
            // The format-and-parse round trip drops the time, so an evening emission does not push
            // the limit a day later.
            fecEmision = DateTime.ParseExact(fecEmision.ToString("yyyy-MM-dd"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            fecha_anulacion = fecEmision.AddDays(iDiasEmision);
            fecha_hoy = DateTime.ParseExact(fecha_hoy.ToString("yyyy-MM-dd"), "yyyy-MM-dd", CultureInfo.InvariantCulture);

            if (fecha_hoy >= fecha_anulacion)
            {
                result = true;
            }

            return result;
        }

		/// <summary>
		/// retorn true si la fecha de generacion es anterior o igual a la fecha actual es decir no ha pasado una fecha
		/// </summary>
		/// <param name="fecGeneracion"></param>
		/// <returns></returns>
		public bool ValidaDiasEmisionResumen(DateTime fecGeneracion)
        {
            bool result = false;
            DateTime fecha_hoy = System.DateTime.Today;
            fecGeneracion = DateTime.ParseExact(fecGeneracion.ToString("yyyy-MM-dd"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            fecha_hoy = DateTime.ParseExact(fecha_hoy.ToString("yyyy-MM-dd"), "yyyy-MM-dd", CultureInfo.InvariantCulture);

            if (fecGeneracion<=fecha_hoy)
            {
                result = true;
            }

            return result;
        }
    }
}
