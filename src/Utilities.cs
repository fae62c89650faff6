/*
 * Logging and file naming shared by the library. Log lines go to standard error; debug lines only
 * when the appSetting "Debug" is "true".
 */
using System;

namespace ExchPstExport
{
    public static class Utilities
    {
        private static readonly bool debugOn = String.Equals(System.Configuration.ConfigurationManager.AppSettings["Debug"], "true", StringComparison.OrdinalIgnoreCase);

        public static void debug(String message)
        {
            if (debugOn)
            {
                Console.Error.WriteLine("DEBUG " + message);
            }
        }

        public static void warning(String message)
        {
            Console.Error.WriteLine("WARNING " + message);
        }

        public static void error(String message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        /// <summary>
        /// Logs one skipped or failed message: kind is "SKIP" or "FAIL".
        /// </summary>
        public static void SkipFailLog(String kind, String message, Object data)
        {
            Console.Error.WriteLine(kind + " " + message + " " + data);
        }

        /// <summary>
        /// File name of the n-th message of the batch named by key.
        /// </summary>
        public static String GetFileName(String key, int n)
        {
            return key + "_" + n + ".eml";
        }
    }
}
