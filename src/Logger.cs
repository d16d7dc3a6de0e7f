using System;

namespace Adviser.NetStd.Library.Core
{
    public static class Logger
    {
        /// <summary>
        /// Writes the exception to standard error.
        /// </summary>
        public static void Log(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
}
