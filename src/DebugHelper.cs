using System.Diagnostics;

namespace NetumModule
{
    /// <summary>
    /// Writes log lines to the trace output.
    /// </summary>
    public static class DebugHelper
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
