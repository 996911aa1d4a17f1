/*
 * Writes a diagnostic line to standard error, prefixed by the sender's runtime type name.
 */
using System;

namespace CYVIVEX.Compiler
{
    public static class Debugger
    {
        public static void Output(object sender, string message)
        {
            Console.Error.WriteLine(sender.GetType().Name + ": " + message);
        }
    }
}
