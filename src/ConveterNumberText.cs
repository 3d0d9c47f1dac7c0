/*
 * Turns amounts into uppercase words, each ending with the cents as two digits over 100. enletras
 * gives Spanish text built by the recursive toText. ConvertAmount gives English text by walking
 * the digits of a decimal and picking words from the four tables at the end. The two paths share
 * no code or state.
 */
using System;
using System.Text;

namespace ZENDAREL
{
    public class ConveterNumberText
    {
        public static string enletras(string number)
        {
            string num2Text = "";
            long entero;
            int decimales;
            double nro;
            try
            {
                nro = Convert.ToDouble(number);
            }
            catch
            {
                return "";
            }
            
            entero = Convert.ToInt64(Math.Truncate(nro));
            // Rounding to two places before the int conversion absorbs double error. 1234.56 minus
            // 1234 is slightly under 0.56, so times 100 it is just under 56, and this step still
            // yields 56. A fraction of .05 yields 5, which is padded to "05".
            decimales = Convert.ToInt32(Math.Round((nro - entero) * 100, 2));
            if (decimales > 0)
            {
                num2Text = " CON " + decimales.ToString().PadLeft(2, Convert.ToChar("0")) + "/100";
            }
            else
            {
                num2Text = " CON 00/100";
            }
            return toText((double)entero) + num2Text;
        }

        /// <summary>
        /// Truncates first so no fraction reaches the comparisons. Each branch then either matches
        /// a fixed word or splits the value into a leading part and a remainder and recurses on
        /// both.
        /// </summary>
        private static string toText(double value)
        {
            string Num2Text = "";
            value = Math.Truncate(value);
            // 16 to 19 become DIECI plus the unit (DIECISEIS), and 21 to 29 become VEINTI plus the
            // unit (VEINTIUNO). 31 to 99 read as tens Y units (TREINTA Y CUATRO), 101 to 199 as
            // CIENTO plus the remainder, and 201 to 999 as the hundreds word plus the remainder
            // (DOSCIENTOS UNO).
            if (value == 0) Num2Text = "CERO";
            else if (value == 1) Num2Text = "UNO";
            else if (value == 2) Num2Text = "DOS";
            else if (value == 3) Num2Text = "TRES";
            else if (value == 4) Num2Text = "CUATRO";
            else if (value == 5) Num2Text = "CINCO";
            else if (value == 6) Num2Text = "SEIS";
            else if (value == 7) Num2Text = "SIETE";
            else if (value == 8) Num2Text = "OCHO";
            else if (value == 9) Num2Text = "NUEVE";
            else if (value == 10) Num2Text = "DIEZ";
            else if (value == 11) Num2Text = "ONCE";
            else if (value == 12) Num2Text = "DOCE";
            else if (value == 13) Num2Text = "TRECE";
            else if (value == 14) Num2Text = "CATORCE";
            else if (value == 15) Num2Text = "QUINCE";
            else if (value < 20) Num2Text = "DIECI" + toText(value - 10);
            else if (value == 20) Num2Text = "VEINTE";
            else if (value < 30) Num2Text = "VEINTI" + toText(value - 20);
            else if (value == 30) Num2Text = "TREINTA";
            else if (value == 40) Num2Text = "CUARENTA";
            else if (value == 50) Num2Text = "CINCUENTA";
            else if (value == 60) Num2Text = "SESENTA";
            else if (value == 70) Num2Text = "SETENTA";
            else if (value == 80) Num2Text = "OCHENTA";
            else if (value == 90) Num2Text = "NOVENTA";
            else if (value < 100) Num2Text = toText(Math.Truncate(value / 10) * 10) + " Y " + toText(value % 10);
            else if (value == 100) Num2Text = "CIEN";
            else if (value < 200) Num2Text = "CIENTO " + toText(value - 100);
            else if ((value == 200) || (value == 300) || (value == 400) || (value == 600) || (value == 800)) Num2Text = toText(Math.Truncate(value / 100)) + "CIENTOS";
            else if (value == 500) Num2Text = "QUINIENTOS";
            else if (value == 700) Num2Text = "SETECIENTOS";
            else if (value == 900) Num2Text = "NOVECIENTOS";
            else if (value < 1000) Num2Text = toText(Math.Truncate(value / 100) * 100) + " " + toText(value % 100);
            else if (value == 1000) Num2Text = "MIL";
            else if (value < 2000) Num2Text = "MIL " + toText(value % 1000);
            else if (value < 1000000)
            {
                // 2,000 to 999,999 read as the thousands count in words, then MIL. For example,
                // 25,300 gives VEINTICINCO MIL TRESCIENTOS. 1,000 to 1,999 were already handled
                // above as MIL with no UN.
                Num2Text = toText(Math.Truncate(value / 1000)) + " MIL";
                if ((value % 1000) > 0) Num2Text = Num2Text + " " + toText(value % 1000);
            }

            else if (value == 1000000) Num2Text = "UN MILLON";
            else if (value < 2000000) Num2Text = "UN MILLON " + toText(value % 1000000);
            else if(value<1000000000000)
            {
                // From 2,000,000 to just under 10^12, the count of millions is put into words,
                // followed by MILLONES. The remainder below a million is appended only when it is
                // nonzero.
                Num2Text = toText(Math.Truncate(value / 1000000))  +  " MILLONES ";
                if ((value - Math.Truncate(value / 1000000) * 1000000) > 0) Num2Text = Num2Text + " " + toText(value - Math.Truncate(value / 1000000) * 1000000);
            }
           
          
            else if (value == 1000000000000) Num2Text = "UN BILLON";
            else if (value < 2000000000000) Num2Text = "UN BILLON " + toText(value - Math.Truncate(value / 1000000000000) * 1000000000000);
            else
            {
                // From 2 × 10^12 up, the count of 10^12 units is itself converted recursively, so
                // all the rules above apply to it.
                Num2Text = toText(Math.Truncate(value / 1000000000000)) + " BILLONES";
                if ((value - Math.Truncate(value / 1000000000000) * 1000000000000) > 0) Num2Text = Num2Text + " " + toText(value - Math.Truncate(value / 1000000000000) * 1000000000000);
            }
            return Num2Text;
        }


        /// <summary>
        /// Walks the whole part right to left. position counts digits from the units, and position
        /// % 3 selects ones, tens or hundreds within a group of three, with each piece inserted at
        /// the front. Example 1234: "four ", "thirty-", "two hundred ", then "one thousand, " gives
        /// "ONE THOUSAND, TWO HUNDRED THIRTY-FOUR WITH 00/100".
        /// </summary>
        public static string ConvertAmount(decimal value)
        {
            string strValue, s;
            // get whole part of amount as a string
            strValue = ((long)value).ToString();
            bool hundreds = false;
            bool first = true;

            StringBuilder stringBuilder = new StringBuilder();
            for (int pos = strValue.Length - 1; pos >= 0; pos--)
            {
                // get digit from the string
                int digit = strValue[pos] - '0';

                int position = (strValue.Length - (pos + 1));

                switch (position % 3)
                {
                    case 0:		// ones
                        if (pos == 0)		// last digit
                        {
                            s = string.Format("{0} ", _ones[digit]);
                            hundreds = true;
                        }
                        else if (strValue[pos - 1] == '1')		// teens
                        {
                            // A tens digit of 1 makes the pair a teen word. pos-- consumes that
                            // tens digit so the tens case never sees it. For example, 215 yields
                            // "fifteen " and then "two hundred ".
                            s = string.Format("{0} ", _teens[digit]);
                            pos--;
                            hundreds = true;
                        }
                        else if (digit == 0)
                        {
                            // A zero units digit writes nothing. The group name is still added
                            // unless this group's tens and hundreds digits are zero too, so
                            // 1,000,000 skips the empty thousands group.
                            s = string.Empty;
                            // hundred of thousands
                            if ((strValue[pos - 1] == '0') && (pos <= 1 || strValue[pos - 2] == '0'))
                                hundreds = false;
                            else
                                hundreds = true;
                        }
                        else
                        {
                            s = string.Format("{0} ", _ones[digit]);
                            hundreds = true;
                        }

                        if (hundreds)
                        {
                            // first stays true until some group with digits has been written. So a
                            // group name is followed by a space when nothing lower was written,
                            // and by a comma otherwise: 1000 gives "one thousand ", but 1001 gives
                            // "one thousand, one ".
                            if (position > 0)
                                s = string.Format("{0}{1}{2}", s, _thousands[position / 3], first ? " " : ", ");

                            first = false;
                        }

                        stringBuilder.Insert(0, s);
                        break;

                    case 1:		// tens
                        if (digit > 0)
                        {
                            // A hyphen joins the tens word to a nonzero units digit (thirty-four);
                            // otherwise a space follows.
                            s = string.Format("{0}{1}", _tens[digit], (strValue[pos + 1] != '0') ? "-" : " ");
                            stringBuilder.Insert(0, s);
                        }
                        break;

                    case 2:		// hundreds
                        if (digit > 0)
                        {
                            // Only the digit word and "hundred" go here, because the group name
                            // was already attached at the units position.
                            s = string.Format("{0} hundred ", _ones[digit]);
                            stringBuilder.Insert(0, s);
                        }
                        break;
                }
                // end switch
            }
            // end for

            // append fractional part
            stringBuilder.AppendFormat("with {0:00}/100", (value - (decimal)(long)value) * 100);

            // The fraction is the value minus its truncated whole, times 100, formatted as 00, so
            // 12.5 gives "with 50/100". The whole text is then uppercased.
            return string.Format("{0}{1}", char.ToUpper(stringBuilder[0]), stringBuilder.ToString(1, stringBuilder.Length - 1)).ToUpper();
        }

        /// <summary>
        /// Units words, indexed by a single digit. They are also used for the hundreds digit.
        /// </summary>
        private static string[] _ones =
        {
            "zero",
            "one",
            "two",
            "three",
            "four",
            "five",
            "six",
            "seven",
            "eight",
            "nine"
        };

        /// <summary>
        /// Indexed by the units digit when the tens digit is 1, so index 0 is "ten".
        /// </summary>
        private static string[] _teens =
        {
            "ten",
            "eleven",
            "twelve",
            "thirteen",
            "fourteen",
            "fifteen",
            "sixteen",
            "seventeen",
            "eighteen",
            "nineteen"
        };

        /// <summary>
        /// Indexed by the tens digit. Only digits above zero are looked up.
        /// </summary>
        private static string[] _tens =
        {
            "",
            "ten",
            "twenty",
            "thirty",
            "forty",
            "fifty",
            "sixty",
            "seventy",
            "eighty",
            "ninety"
        };

        // US Nnumbering:
        private static string[] _thousands =
        {
            "",
            "thousand",
            "million",
            "billion",
            "trillion",
            "quadrillion"
        };
    }
}
