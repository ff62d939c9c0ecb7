/*
 * Appends one line per call to a daily log file named BingWallPaper_Log_ plus the day, month and
 * two-digit year. The file sits in a Log folder under the application's base directory, and the
 * folder is created when absent.
 */
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.BingHighLevelUI
{
    public static class Logs
    {
        public static void WriteLogFile(string logMessage)
        {
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (!Directory.Exists(baseDirectory + @"\Log\"))
                {
                    Directory.CreateDirectory(baseDirectory + @"\Log\");
                }
                StreamWriter log;
                string filePath = baseDirectory + @"\Log\" + "BingWallPaper_Log_" + DateTime.Now.ToString("ddMMyy", CultureInfo.InvariantCulture) + ".log";
                if (!File.Exists(filePath))
                {
                    log = new StreamWriter(filePath);
                }
                else
                {
                    log = File.AppendText(filePath);
                }
                // The writer is closed even when writing fails. Only ArgumentException is
                // swallowed, so I/O or permission errors reach the caller.
                try
                {
                    log.WriteLine(logMessage);
                    log.Flush();
                }
                finally
                {
                    log.Close();
                }
            }
            catch (ArgumentException)
            {
            }
        }
    }
}
