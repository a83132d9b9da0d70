using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;

namespace BRIVERIA.Galteno
{
    partial class Core : GaltenoLog
    {
        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        const uint DesktopInputWindowMilliseconds = 30 * 1000;

        private System.Timers.Timer _autoLogoutTimer;
        private volatile bool _skipOnCloseLoginTask;

        internal bool SkipOnCloseLoginTask => _skipOnCloseLoginTask;

        public void StopConnector()
        {
            StopRelayServerConnector(0, false);
            _autoLogoutTimer?.Stop();
        }

        public void StopRelayServerConnector(int millisecondsTimeout, bool keepConnector)
        {
            _core_connector_sem.Wait();
            try
            {
                if (_connector == null)
                {
                    return;
                }
                _connector.Disconnect();
                SpinWait.SpinUntil(() => !connected_state, millisecondsTimeout);
                connected_state = false;
                if (!keepConnector)
                {
                    _connector = null;
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"{nameof(StopRelayServerConnector)}: exception occured");
            }
            finally
            {
                _core_connector_sem.Release();
            }
        }

        public void UpdateExpireTime(int duration)
        {
            _autoLogoutTimer?.Stop();
            if (duration <= 0)
            {
                return;
            }
            if (_autoLogoutTimer == null)
            {
                _autoLogoutTimer = new System.Timers.Timer { AutoReset = false };
                _autoLogoutTimer.Elapsed += async (s, e) =>
                {
                    LogCritical($"Auto logout after {autoLogoutDuration} minutes without activity.");
                    await LogoutCommand();
                };
            }
            _autoLogoutTimer.Interval = TimeSpan.FromMinutes(duration).TotalMilliseconds;
            _autoLogoutTimer.Start();
        }

        public void StopServiceAgentWatchDog(string reason)
        {
            LogCritical($"{nameof(StopServiceAgentWatchDog)}: {reason}");
            AutoReconnectManager.Instance.Stop();
        }

        public void SetSkipOnCloseLoginTask(bool skip)
        {
            _core_skip_on_close_login_task_sem.Wait();
            _skipOnCloseLoginTask = skip;
            _core_skip_on_close_login_task_sem.Release();
        }

        public bool IsDesktopInputReceived()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info))
            {
                return false;
            }
            return (uint)Environment.TickCount - info.dwTime < DesktopInputWindowMilliseconds;
        }

        public void SendWakeUpEvent()
        {
            Mouse.Move(0, 1);
            SystemSleepManager.ResetSleepTimer(true);
        }

        public int GetRelayFileTaskCount()
        {
            return FileTransferManager.Instance.TaskCount;
        }

        public bool StopRelayFileTask()
        {
            return FileTransferManager.Instance.CancelAllTasks();
        }
    }
}
