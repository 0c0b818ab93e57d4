// Stand-in for the Crestron SDK's console (Crestron.SimplSharp.CrestronConsole), which is only
// served on a Crestron control system. Lines go to standard output, and the control system's
// console answers each command from the environment variable CRESTRON_<COMMAND> (upper case).
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Returns false with an empty response when the run gives no answer for the command.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = Environment.GetEnvironmentVariable("CRESTRON_" + command.ToUpperInvariant()) ?? string.Empty;
            return response != string.Empty;
        }
    }
}
