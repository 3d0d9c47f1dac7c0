/*
 * Appends timestamped, pipe-separated lines to one fixed log file, only when the "log" app setting
 * reads true.
 */
using System;
using System.IO;
using System.Configuration;

namespace ZENDAREL
{
    public class ClsLog
    {
        private static string filename { get; set; }
        public static void Debug(string text)
        {
            filename = Path.Combine("C:\\Servicios_PRISATRO\\Log\\", "Log_SEE_PRISATRO_CARGA_CPE_V2_PRUEBAS.log");
            // A missing setting gives false, while text other than true or false throws
            // FormatException.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["log"]))
            {
                // Example: 20240105-14:03:07.250. Date and time come from one clock read.
                DateTime ahora = DateTime.Now;
                string FechaEvento = ahora.ToString("yyyyMMdd") + "-" + ahora.ToString("HH:mm:ss.fff");
                // Each call opens, appends and closes the file, creating it if absent, but the
                // folder must already exist.
                using (StreamWriter w = File.AppendText(filename))
                {
                    w.WriteLine(FechaEvento + "|" + text);
                }
            }
        }
    }    
}
