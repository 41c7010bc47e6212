/*
 * Appends text to a fixed log file in UTF-8, opening and closing a StreamWriter on every call.
 * Both methods lock on the Logger type so that writes from different threads don't interleave. Any
 * exception while writing is caught and sent only to Debug output, so callers never see logging
 * errors.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;


namespace Bank
{
    public class Logger
    {
        private static readonly string defaultLogFilePath = "F:\\printlog.txt";


        /// <summary>
        /// Setting this to false makes both methods return at once.
        /// </summary>
        private static readonly bool logEnabled = true;

        private static string LogFilePath
        {
            get
            {
                return defaultLogFilePath;
            }
        }

        public static void WriteLine(string message)
        {

            if (!logEnabled)
            {
                return;
            }

            StreamWriter sw = null;
            // WriteLine creates the log directory if it is missing; Write does not, so Write alone
            // fails silently until the directory exists.
            lock (typeof(Logger))
            {
                try
                {
                    string directoryName = Path.GetDirectoryName(LogFilePath);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    sw = new StreamWriter(LogFilePath, true, System.Text.Encoding.UTF8);
                    // Each entry is a bracketed local timestamp line followed by the message line.
                    sw.WriteLine("[" + DateTime.Now.ToString() + "]");
                    sw.WriteLine(message);

                }
                catch (Exception ex)
                {
                    Debug.Write(ex.Message);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }

        }

        public static void Write(string message)
        {
            if (!logEnabled)
            {
                return;
            }

            lock (typeof(Logger))
            {
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(LogFilePath, true, System.Text.Encoding.UTF8);
                    sw.Write(message);
                }
                catch (Exception ex)
                {
                    Debug.Write(ex.Message);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
        }

    }
}
