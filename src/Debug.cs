/*
 * Writes each message as one line, ordinary output to standard output and errors to standard
 * error, and stores a verbose flag.
 */
using System;

namespace UnityBuilder
{
    public class Debug
    {
        public static bool IsVerbose { get; set; }

        #region Methods

        public static void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public static void LogError(string msg)
        {
            Console.Error.WriteLine(msg);
        }

        #endregion
    }
}
