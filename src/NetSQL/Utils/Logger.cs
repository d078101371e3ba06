using System;

namespace NetSQL.Utils
{
    /// <summary>
    /// Writes one line a message to standard error. A format given with no arguments is written
    /// as it is, so a text holding "{0}" is not formatted.
    /// </summary>
    public static class Logger
    {
        public static void Log(string format, params object[] args)
        {
            Console.Error.WriteLine((args == null || args.Length == 0) ? format : string.Format(format, args));
        }

        public static void WriteError(string format, params object[] args)
        {
            Log(format, args);
        }
    }
}
