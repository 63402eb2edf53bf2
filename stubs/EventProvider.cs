// Stand-in for an ETW trace session listening to System.Diagnostics.Eventing.EventProvider, which
// Mono lacks. With ETW_TRACE_FILE set, each event is appended there as one line with its level and
// message; unset, events are dropped, as ETW drops them when no session listens.
using System;
using System.IO;

namespace System.Diagnostics.Eventing
{
    public class EventProvider
    {
        public EventProvider(Guid providerGuid)
        {
        }

        public void WriteMessageEvent(string eventMessage, byte eventLevel, long eventKeywords)
        {
            string? traceFile = Environment.GetEnvironmentVariable("ETW_TRACE_FILE");
            if (!string.IsNullOrEmpty(traceFile))
            {
                File.AppendAllText(traceFile, string.Format("{0} : {1}{2}", eventLevel, eventMessage.Replace("\r", "\\r").Replace("\n", "\\n"), Environment.NewLine));
            }
        }

        public void Close()
        {
        }
    }
}
