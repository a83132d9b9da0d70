/*
 * Publishes log messages as events under the app's title through one shared instance and a single
 * event with id 1.
 */
using System;
using System.Diagnostics.Tracing;

namespace SylaVo.Manager
{
    [EventSource(Name = GlobalVariable.appTitle, Guid = "{44D4FD63-1C6E-49C0-8565-A2A724B51B25}")]
    public sealed class AppEventSource : EventSource
    {
        public static AppEventSource Log = new AppEventSource();

        [Event(1)]
        public void LogEvent(string message)
        {
            WriteEvent(1, message);
        }

    }
}
