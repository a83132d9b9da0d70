using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno
{
    class AutoReconnectManager : GaltenoLog
    {
        private static readonly Lazy<AutoReconnectManager> LazyInstance = new Lazy<AutoReconnectManager>(() => new AutoReconnectManager());

        public static AutoReconnectManager Instance => LazyInstance.Value;

        private readonly object _lock = new object();
        private CancellationTokenSource _cts;

        private AutoReconnectManager() { }

        public void Start()
        {
            if (Core.Instance.SkipOnCloseLoginTask)
            {
                LogCritical("Start() -> Skipped while the connection is being re-established.");
                return;
            }
            lock (_lock)
            {
                if (_cts != null)
                {
                    return;
                }
                CancellationTokenSource cts = _cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;
                Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested && !Core.Instance.connected_state)
                    {
                        await Task.Delay(Core.Instance.GetRandomWaitTime(), token).ConfigureAwait(false);
                        LogCritical($"Reconnect result = {await RecoveryManager.Instance.ReconnectAsync().ConfigureAwait(false)}");
                    }
                }, token).ContinueWith(t =>
                {
                    lock (_lock)
                    {
                        if (_cts == cts)
                        {
                            _cts = null;
                        }
                    }
                });
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                _cts = null;
            }
        }

        public async Task SwitchServerAsync(string location)
        {
            LogCritical($"SwitchServerAsync() -> Switch to [{location}].");
            Stop();
            Core.Instance.StopRelayServerConnector(1000, false);
            Core.Instance.UpdateServerUrl(location);
            if (!await RecoveryManager.Instance.ReconnectAsync().ConfigureAwait(false))
            {
                Start();
            }
        }
    }
}
