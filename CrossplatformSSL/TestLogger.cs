/*
 * Writes timestamped diagnostic lines to the console and appends them to ssl_test.log in the temp
 * folder. The file is reopened for each message, so lines from earlier runs are kept.
 */
using System;
using System.IO;

namespace Crossplatform.SSL
{
    public static class TestLogger
    {
        static readonly string logpath = Path.Combine(Path.GetTempPath(), "ssl_test.log");

        /// <summary>
        /// Text passes through without formatting, so braces in stack traces print as they are.
        /// File errors go to standard error and are not rethrown.
        /// </summary>
        public static void Log(string logMessage)
        {
            string msg = string.Format("{0} {1}: {2}",
                DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), logMessage);
            Console.WriteLine(msg);

            try
            {
                StreamWriter w = File.AppendText(logpath);
                w.WriteLine(msg);
                w.Flush();
                w.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}", e.GetType().Name, e.Message);
                if (e.InnerException != null)
                {
                    Console.Error.WriteLine("INNER {0} {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                }
                Console.Error.WriteLine(e);
            }
        }

        /// <summary>
        /// Formats first, then delegates; a placeholder without a matching argument throws
        /// FormatException.
        /// </summary>
        public static void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
    }
}
