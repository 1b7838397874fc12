using System.Diagnostics;

namespace IntegrityCheckTool
{
    /// <summary>
    /// Console trace listener that writes the plain message, without the "source type: id :" prefix.
    /// </summary>
    internal sealed class CustomConsoleTraceListener : ConsoleTraceListener
    {
        public CustomConsoleTraceListener(bool throwToStderr = false)
            : base(throwToStderr)
        {
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // With no filter every event is written; the trailing ShouldTrace arguments are null
            // because this overload carries only a message.
            if (Filter is null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                WriteLine(message);
            }
        }
    }
}
