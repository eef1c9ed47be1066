/*
 * Sends the engine's information, warning and error messages to System.Diagnostics.Trace, passing
 * the format string and arguments on unchanged, so engine code can write Trace.Warning without
 * naming the diagnostics namespace.
 */
namespace Calvirel.BrabeLor.Utils
{
    /// <summary>
    /// The engine's log, written through System.Diagnostics.Trace.
    /// </summary>
    public static class Trace
    {
        public static void Information(string format, params object[] args)
        {
            System.Diagnostics.Trace.TraceInformation(format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            System.Diagnostics.Trace.TraceWarning(format, args);
        }

        public static void Error(string format, params object[] args)
        {
            System.Diagnostics.Trace.TraceError(format, args);
        }
    }
}
