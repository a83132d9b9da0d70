using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRIVERIA.Galteno
{
    class Logger
    {
        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutput(int len, IntPtr ptr);

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutputCritical(int len, IntPtr ptr);

        private static readonly Lazy<Logger> LazyInstance = new Lazy<Logger>(() => {
            return new Logger();
        });

        public static Logger Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        bool IsLoggingEnabled = true;
        object IsLoggingEnabledLock = new object();

        private Logger()
        {
        }

        public void EnableLogger()
        {
            lock(IsLoggingEnabledLock)
            {
                IsLoggingEnabled = true;
            }
        }

        public void DisableLogger()
        {
            lock (IsLoggingEnabledLock)
            {
                IsLoggingEnabled = false;
            }
        }

        public void LogTrace(string msg)
        {
            try
            {
                if (!IsLoggingEnabled)
                {
                    return;
                }

                var byData = Encoding.Unicode.GetBytes(msg);
                if (byData.Length > (10 * 1024))
                {
                    return;
                }

                GCHandle gch = GCHandle.Alloc(byData, GCHandleType.Pinned);
                try
                {
                    var ptr = gch.AddrOfPinnedObject();
                    TraceOutput(byData.Length, ptr);
                }
                finally
                {
                    gch.Free();
                }
            }
            catch { }
        }

        public void LogCritical(string msg)
        {
            try
            {
                if (!IsLoggingEnabled)
                {
                    return;
                }

                var byData = Encoding.Unicode.GetBytes(msg);
                if (byData.Length > (10 * 1024))
                {
                    return;
                }

                GCHandle gch = GCHandle.Alloc(byData, GCHandleType.Pinned);
                try
                {
                    var ptr = gch.AddrOfPinnedObject();
                    TraceOutputCritical(byData.Length, ptr);
                }
                finally
                {
                    gch.Free();
                }
            }
            catch { }
        }
    }
}
