/*
 * Bridges one local TCP connection and an IProxyChannel with two pumps. ForwardToProxyTask copies
 * bytes read from the socket into the channel, and ForwardToClientTask writes bytes received from
 * the channel to the socket. Start launches both on the thread pool. Either pump ends the session
 * by calling Close on an error or a disconnect. Close, guarded by _cancelLock and IsStopped,
 * closes the socket, disposes the channel and raises Disposed.
 */
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.Streaming
{
    internal class StreamingProxyClientTask : GaltenoLog
    {
        private IProxyChannel _proxy = null;
        private TcpClient _forwardClient = null;

        private int _bufferSize = 8192;
        private readonly object _cancelLock = new object();
        /// <summary>
        /// Starts true, so a Close before Start does nothing; Start sets it false and Close sets it
        /// back.
        /// </summary>
        public bool IsStopped { get; private set; } = true;
        /// <summary>
        /// Raised inside the lock, once for each transition from running to stopped.
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// A null proxy throws at once; the TCP client is not checked here.
        /// </summary>
        public StreamingProxyClientTask(TcpClient tcpClient, IProxyChannel proxy, int bufferSize = 8192)
        {
            _forwardClient = tcpClient;
            _bufferSize = bufferSize;
            _proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
        }

        public bool Start()
        {
            try
            {
                IsStopped = false;

                // Both pumps are fire-and-forget, so Start returns true once they are queued, not
                // once data flows; their errors are handled inside each pump.
                Task.Run(() => ForwardToProxyTask());
                Task.Run(() => ForwardToClientTask());

                LogCritical($"[Start] Streaming proxy task is started");

                return true;
            }
            catch (Exception ex)
            {
                LogCritical($"[Start] Failed to start streaming proxy task. Exception: {ex.ToString()}");
                Close();

                return false;
            }
        }

        public void ActiveClose([CallerMemberName]string memberName = "")
        {
            LogDebug($"[ActiveClose] Member ({memberName}) calls this function");
            Close();
        }
        /// <summary>
        /// Both pumps and ActiveClose can call this concurrently; the lock and the IsStopped check
        /// let only the first caller release resources and raise Disposed.
        /// </summary>
        private void Close([CallerMemberName]string memberName = "")
        {
            try
            {
                lock (_cancelLock)
                {
                    if (IsStopped == false)
                    {
                        LogDebug($"[Close] Member ({memberName}) calls this function");

                        IsStopped = true;

                        if (_forwardClient != null)
                        {
                            _forwardClient.Close();
                            _forwardClient = null;
                        }

                        if (_proxy != null)
                        {
                            _proxy.Dispose();
                            _proxy = null;
                        }

                        Disposed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[Close] Exception: {ex.ToString()}");
            }
        }

        private async Task ForwardToProxyTask()
        {
            try
            {
                NetworkStream clientStream = _forwardClient.GetStream();
                _forwardClient.ReceiveBufferSize = _bufferSize;

                int size = 0;
                byte[] buffer = new byte[_bufferSize];

                while (IsStopped == false)
                {
                    // Read blocks until data arrives. A zero-byte read normally signals shutdown,
                    // so the OS connection table is consulted before ending the loop; otherwise it
                    // reads again.
                    if ((size = clientStream.Read(buffer, 0, buffer.Length)) == 0)
                    {
                        if (IsTcpConnectionClosed(_forwardClient))
                            break;

                        continue;
                    }

                    await _proxy.SendAsync(buffer, 0, size);
                }

                // Skipped when Close already ran elsewhere, for example from the other pump.
                if (IsStopped == false)
                {
                    LogCritical($"[ForwardToProxyTask] tcp connection: {_forwardClient.Client.RemoteEndPoint} is closed, close this proxy task");
                    Close();
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[ForwardToProxyTask] Exception: {ex.ToString()}");
                Close();
            }
        }
        private async Task ForwardToClientTask()
        {
            try
            {
                NetworkStream clientStream = _forwardClient.GetStream();
                _forwardClient.SendBufferSize = _bufferSize;

                int size = 0;
                byte[] buffer = new byte[_bufferSize];

                while (IsStopped == false)
                {
                    // A zero-byte receive writes nothing and the loop polls again until IsStopped
                    // is set.
                    if ((size = await _proxy.ReceiveAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        clientStream.Write(buffer, 0, size);
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"[ForwardToClientTask] Exception: {ex.ToString()}");
                Close();
            }
        }
        /// <summary>
        /// Finds the system-wide TCP entry whose remote endpoint matches this socket. No match
        /// counts as closed, as do CloseWait, Closed and Closing; states such as Established return
        /// false. SingleOrDefault throws when several entries share that endpoint, and the calling
        /// pump's catch then closes the task.
        /// </summary>
        private bool IsTcpConnectionClosed(TcpClient tcpClient)
        {
            var state = IPGlobalProperties
                .GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .SingleOrDefault(x => x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));

            if (state != null)
            {
                LogDebug($"[IsTcpConnectionClosed] Tcp connection: {tcpClient.Client.RemoteEndPoint}, state: {state.State}");
                if (state.State == TcpState.CloseWait || state.State == TcpState.Closed || state.State == TcpState.Closing)
                {
                    return true;
                }
                return false;
            }
            return true;
        }
    }
}
