/*
 * Takes a log file path, an optional "encrypt" switch and messages from the command line, then
 * sets the static BugsHandler settings from them. It logs each message, then two exceptions: one
 * without rethrow, and one with rethrow that the outer catch takes as an ApplicationException.
 * Finally it closes the handler.
 */
using System;
using System.Diagnostics;
using CyreZo;

namespace CyreZo.Example
{
    /// <summary>
    /// Logs the given messages and two exceptions to a log file, plain or encrypted:
    /// dotnet run --project example -- &lt;log file&gt; [encrypt] &lt;message&gt;...
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // This is the index of the first message argument. It becomes 2 when the switch is
            // present, so args {"a.log","encrypt","hi"} log only "hi".
            int intFirstMessage = 1;
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <log file> [encrypt] <message>...");
                return 1;
            }

            #region Settings
            Trace.Listeners.Add(new ConsoleTraceListener());
            BugsHandler.DebugTrace = true;
            BugsHandler.LogEnabled = true;
            BugsHandler.LogFilePath = args[0];
            // The switch counts only in second place and only as the exact, case-sensitive word
            // "encrypt".
            if (args.Length > 1 && args[1] == "encrypt")
            {
                BugsHandler.EncryptLogs = true;
                intFirstMessage = 2;
            }
            #endregion

            #region Logging
            BugsHandler objHandler = BugsHandler.getHandler();
            for (int i = intFirstMessage; i < args.Length; i++)
                objHandler.Log(args[i]);

            try
            {
                // The inner exception is there so the log shows both messages; the tests expect
                // the inner message on the line after the outer one.
                throw new InvalidOperationException("Saving failed", new FormatException("Bad date"));
            }
            catch (Exception exc)
            {
                objHandler.Log(exc, false);
            }

            try
            {
                try
                {
                    throw new InvalidOperationException("Loading failed");
                }
                catch (Exception exc)
                {
                    // Passing true asks for a rethrow, which the tests expect as an
                    // ApplicationException with the same message. That is why the outer catch
                    // names that type.
                    objHandler.Log(exc, true);
                }
            }
            catch (ApplicationException exc)
            {
                Console.WriteLine("Caught ApplicationException: " + exc.Message);
            }

            objHandler.Close();
            #endregion
            return 0;
        }
    }
}
