/*
 * Static helpers that strip unwanted characters from flat-file field values, using a 1.5-second
 * regex timeout and returning an empty string if that timeout is hit.
 */
using System;
using System.Text.RegularExpressions;

namespace ZENDAREL
{
    public class Cls_Formatear_Archivos_Planos
    {
        /// <summary>
        /// Keeps only word characters, dots, at signs and hyphens; e.g. "A-1/B 2" becomes "A-1B2".
        /// A null input throws ArgumentNullException.
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            try
            {
                return Regex.Replace(str, @"[^\w\.@-]", "",
                                    RegexOptions.None, TimeSpan.FromSeconds(1.5));
            }
            catch (RegexMatchTimeoutException)
            {
                return String.Empty;
            }
        }
        /// <summary>
        /// Remueve caracteres especiales.
        /// Si el valor es null o vacío lo reemplaza  con 0.00
        /// </summary>
        public static string RemoveSpecialCharactersForDecimal(string str)
        {
            string strResul="0.00";
            try
            {
                // Keeps digits, dots and minus signs, so "S/ 1,250.50" becomes "1250.50". Only
                // null or "" become "0.00"; an input with no digits becomes "".
                if (str!=null && str!="")
                {
                    strResul= Regex.Replace(str, @"[^.0-9-]", "",
                                    RegexOptions.None, TimeSpan.FromSeconds(1.5));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                strResul = String.Empty;
            }
            return strResul;
        }
    }
}
