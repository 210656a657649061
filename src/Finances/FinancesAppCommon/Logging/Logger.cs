/*
 * Writes each error message as one line to standard error.
 */
using System;

namespace FinancesAppCommon.Logging
{
    public static class Logger
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
