/*
 * Writes messages and exceptions to the System.Diagnostics trace output.
 */
using System;
using System.Diagnostics;
using IBardCoreStructure.Configuration;

namespace Utils
{
    public static class Logger
    {
        public static void WriteText(string format, params object[] args)
        {
            // Without arguments the text is written as-is, so braces in it are never parsed as
            // format items.
            Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteException(Exception exception)
        {
            // ToString includes the exception type, message and stack trace.
            Trace.WriteLine(exception.ToString());
        }

        public static void WriteException(ILoggedUserContext userContext, Exception exception)
        {
            WriteException(exception);
        }
    }
}
