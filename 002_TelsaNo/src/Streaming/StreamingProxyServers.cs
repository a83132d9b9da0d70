/*
 * Bridges streaming connections to a streaming server on the loopback interface. Each
 * StreamingProxyServerTask pairs one IProxyChannel with a new loopback TcpClient and runs two
 * loops: one copies channel bytes to the server and the other copies server bytes back, optionally
 * tallying traffic for a usage report. StreamingTcpProxyServer accepts TCP connections from one
 * expected address, wraps each in a TcpProxyChannel and starts a task for it. Two lazy singleton
 * managers keep tasks and servers keyed by task id so they can be closed per id or all at once.
 * Closing is guarded so each task and channel tears down only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ProtoBuf;
using BRIVERIA.Galteno.RemoteDesktop.Utility;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// Relays one IProxyChannel to the loopback streaming server. Start launches
    /// ForwardToServerTask, which connects and then launches ForwardToProxyTask. Both loops run
    /// until IsStopped turns true, and any error or server-side end of stream calls Close.
    /// </summary>
    class StreamingProxyServerTask : GaltenoLog
    {
        IProxyChannel _proxy;
        int _serverPort;
        TcpClient _forwardServer;
        int _bufferSize;
        /// <summary>
        /// Null unless Start was given a non-empty link name; every use goes through ?. so traffic
        /// counting is optional.
        /// </summary>
        TrafficUsageReport _trafficUsage;

        /// <summary>
        /// The default bufferSize of 1024 * 8 gives 8192-byte read buffers; StreamingTcpProxyServer
        /// passes 1024 * 80, which is 81920.
        /// </summary>
        public StreamingProxyServerTask(IProxyChannel proxy, int bufferSize = (1024 * 8))
        {
            _bufferSize = bufferSize;
            _proxy = proxy ?? throw new ArgumentNullException("proxy");
        }

        /// <summary>
        /// Raised from Close while _cancelLock is held, after the sockets have been released.
        /// </summary>
        public event EventHandler Disposed;

        readonly object _cancelLock = new object();
        /// <summary>
        /// Starts as true so a Close before Start does nothing. Start clears it before launching
        /// the loops, which test it on each pass.
        /// </summary>
        public bool IsStopped { get; private set; } = true;

        /// <summary>
        /// Task.Run is not awaited, so Start returns before the loopback connection exists, and
        /// connection failures surface only in ForwardToServerTask's catch.
        /// </summary>
        public void Start(int streamingServerPort)
        {
            try
            {
                _serverPort = streamingServerPort;
                IsStopped = false;
                Task.Run(ForwardToServerTask);
                LogCritical("[Start] Streaming proxy task is started");
            }
            catch (Exception ex)
            {
                LogCritical("[Start] Failed to start streaming proxy task. Exception: " + ex.ToString());
                Close();
            }
        }

        /// <summary>
        /// Same as Start(int), but also creates a traffic report keyed by clientLinkName and
        /// stamped with the current UTC time. A null or empty name leaves reporting off.
        /// </summary>
        public void Start(int streamingServerPort, string clientLinkName)
        {
            try
            {
                _serverPort = streamingServerPort;
                if (!String.IsNullOrEmpty(clientLinkName))
                {
                    _trafficUsage = new TrafficUsageReport(clientLinkName, DateTime.UtcNow);
                }
                IsStopped = false;
                Task.Run(ForwardToServerTask);
                LogCritical("[Start] Streaming proxy task is started");
            }
            catch (Exception ex)
            {
                LogCritical("[Start] Failed to start streaming proxy task. Exception: " + ex.ToString());
                Close();
            }
        }

        /// <summary>
        /// Public entry to Close; CallerMemberName records the caller for the debug log.
        /// </summary>
        public void ActiveClose([CallerMemberName] string memberName = "")
        {
            LogDebug("[ActiveClose] Member (" + memberName + ") calls this function");
            Close();
        }

        /// <summary>
        /// The IsStopped check under _cancelLock lets only the first caller tear down. The proxy is
        /// therefore disposed, Disposed raised and traffic reported at most once, even when both
        /// loops and an outside caller close together. Setting IsStopped first makes the loops exit
        /// on their next check.
        /// </summary>
        void Close([CallerMemberName] string memberName = "")
        {
            try
            {
                lock (_cancelLock)
                {
                    if (IsStopped == false)
                    {
                        LogDebug("[Close] Member (" + memberName + ") calls this function");
                        
                        IsStopped = true;
                        if (_forwardServer != null)
                        {
                            _forwardServer.Close();
                            _forwardServer = null;
                        }
                        if (_proxy != null)
                        {
                            _proxy.Dispose();
                            _proxy = null;
                        }
                        Disposed?.Invoke(this, EventArgs.Empty);

                        // The report is sent with the RemoteManager app type and then dropped so
                        // it cannot be sent again.
                        _trafficUsage?.Report(ZACommandWrapper.Connectivity.P2pApplicationInfo.AppType.RemoteManager);
                        _trafficUsage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("[Close] Exception: " + ex.ToString());
                return;
            }
        }
        /// <summary>
        /// Carries channel-to-server traffic, counted as outbound. ForwardToProxyTask is launched
        /// only after Connect succeeds, because that loop reads _forwardServer's stream.
        /// </summary>
        async Task ForwardToServerTask()
        {
            try
            {
                _forwardServer = new TcpClient();
                _forwardServer.Connect(IPAddress.Loopback, _serverPort);
                Task.Run(ForwardToProxyTask);
                var serverStream = _forwardServer.GetStream();
                _forwardServer.SendBufferSize = _bufferSize;

                int readLen = 0;
                var buffer = new byte[_bufferSize];
                while (!IsStopped)
                {
                    // A zero-length receive writes nothing, and the loop then checks IsStopped
                    // again.
                    if ((readLen = await _proxy.ReceiveAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        _trafficUsage?.IncreaseTotalByteOut(readLen);
                        serverStream.Write(buffer, 0, readLen);
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical("[ForwardToServerTask] Exception: " + ex.ToString());
                Close();
            }
        }
        /// <summary>
        /// Carries server-to-channel traffic, counted as inbound. Read blocks until data arrives; a
        /// zero-length read means the server closed its side, so Close stops both directions.
        /// </summary>
        async Task ForwardToProxyTask()
        {
            try
            {
                var serverStream = _forwardServer.GetStream();
                _forwardServer.ReceiveBufferSize = _bufferSize;

                int readLen = 0;
                var buffer = new byte[_bufferSize];
                while (!IsStopped)
                {
                    if ((readLen = serverStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        _trafficUsage?.IncreaseTotalByteIn(readLen);
                        await _proxy.SendAsync(buffer, 0, readLen);
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical("[ForwardToProxyTask] Exception: " + ex.ToString());
                Close();
            }
        }
    }

    /// <summary>
    /// Lazy singleton that groups relay proxy tasks by task id. Each id holds a list, and every
    /// change to a list is made under a lock on that list.
    /// </summary>
    class StreamingRelayProxyServerMgr : GaltenoLog
    {
        static readonly Lazy<StreamingRelayProxyServerMgr> _lazyInstance = new Lazy<StreamingRelayProxyServerMgr>(() => new StreamingRelayProxyServerMgr());
        public static StreamingRelayProxyServerMgr Instance => _lazyInstance.Value;

        /// <summary>
        /// Maps a task id to the tasks sharing it; RemoveTask and Close drop the key once its list
        /// is emptied or closed.
        /// </summary>
        ConcurrentDictionary<String, List<StreamingProxyServerTask>> _taskList = new ConcurrentDictionary<string, List<StreamingProxyServerTask>>();

        public int TaskCount => _taskList.Count;

        public StreamingRelayProxyServerMgr()
        {
        }

        /// <summary>
        /// Returns true when taskId already had tasks and the task is appended, or false when this
        /// call created the entry. For example, the first AddTask for "a" returns false, and a
        /// second returns true with two tasks in the list.
        /// </summary>
        public bool AddTask(String taskId, StreamingProxyServerTask task)
        {
            List<StreamingProxyServerTask> taskList = null;
            if (_taskList.TryGetValue(taskId, out taskList))
            {
                lock (taskList)
                {
                    taskList.Add(task);
                }
                LogDebug(string.Format("[AddTask] Task: {0} has existed, {1} relay proxy task is running.", taskId, taskList.Count));
                return true;
            }
            else
            {
                taskList = new List<StreamingProxyServerTask>();
                taskList.Add(task);
                _taskList.TryAdd(taskId, taskList);
                LogDebug(string.Format("[AddTask] Create new task: {0}, {1} relay proxy task is running.", taskId, taskList.Count));
                return false;
            }
        }

        public bool CheckTask(string taskId)
        {
            return _taskList.ContainsKey(taskId);
        }

        /// <summary>
        /// Removing the last task also removes the id, so CheckTask(taskId) becomes false; an
        /// unknown id is only logged.
        /// </summary>
        public void RemoveTask(String taskId, StreamingProxyServerTask task)
        {
            List<StreamingProxyServerTask> taskList = null;
            if (_taskList.TryGetValue(taskId, out taskList))
            {
                lock (taskList)
                {
                    taskList.Remove(task);
                    if (taskList.Count == 0)
                    {
                        List<StreamingProxyServerTask> removedTaskList;
                        _taskList.TryRemove(taskId, out removedTaskList);
                    }
                }

                LogDebug(string.Format("[RemoveTask] Task: {0}, {1} relay proxy task remained.", taskId, taskList.Count));
                LogDebug(string.Format("[RemoveTask] Task: {0}, relay TaskCount {1}.", taskId, TaskCount));
            }
            else
            {
                LogDebug("[RemoveTask] Task: " + taskId + " has not existed.");
            }
        }

        /// <summary>
        /// Takes a snapshot and empties the list under its lock, then calls ActiveClose on each
        /// task outside the lock, so the lock is not held while sockets close and Disposed fires.
        /// Tasks close in reverse order of addition; the id is then removed and a full garbage
        /// collection is forced.
        /// </summary>
        public void Close(String taskId, [CallerMemberName] string memberName = "")
        {
            LogDebug("[Close] Member (" + memberName + ") calls this function");

            List<StreamingProxyServerTask> taskList = null;
            if (_taskList.TryGetValue(taskId, out taskList))
            {
                StreamingProxyServerTask[] tasks;
                lock (taskList)
                {
                    tasks = taskList.ToArray();
                    taskList.Clear();
                    taskList.Capacity = 0;
                }
                for (int index = tasks.Length - 1; index >= 0; index--)
                {
                    tasks[index].ActiveClose();
                }
                List<StreamingProxyServerTask> removedTask;
                _taskList.TryRemove(taskId, out removedTask);
                System.GC.Collect();
            }
            else
            {
                LogDebug("[Close] Task: " + taskId + " has not existed.");
            }
        }

        /// <summary>
        /// Walks indices from the end because each Close removes an entry; Clear then drops
        /// anything added in the meantime.
        /// </summary>
        public void CloseAll([CallerMemberName] string memberName = "")
        {
            LogDebug("[CloseAll] Member (" + memberName + ") calls this function");

            for (int index = _taskList.Count - 1; index >= 0; index--)
            {
                KeyValuePair<String, List<StreamingProxyServerTask>> kvp = _taskList.ElementAt(index);
                Close(kvp.Key);
            }
            _taskList.Clear();
        }
    }

    /// <summary>
    /// Listens for TCP connections and gives each accepted one its own StreamingProxyServerTask to
    /// the streaming server, keeping live tasks in _proxyTaskList.
    /// </summary>
    class StreamingTcpProxyServer : GaltenoLog
    {
        TcpListener _streamingListener;
        List<StreamingProxyServerTask> _proxyTaskList = new List<StreamingProxyServerTask>();
        int _listenPort;
        public int ListeningPort => _listenPort;

        /// <summary>
        /// Binds and starts the listener synchronously, so the return value only reports whether
        /// listening began; accepting runs on a background task. Passing listenPort 0 lets the
        /// system pick a port, and _listenPort then reads the bound port from LocalEndpoint for
        /// ListeningPort.
        /// </summary>
        public bool Start(IPAddress listenAddr, int listenPort, string clientLinkName, IPEndPoint clientLocalEndPoint)
        {
            try
            {
                _streamingListener = new TcpListener(listenAddr, listenPort);
                _streamingListener.Start();
                _listenPort = ((IPEndPoint)_streamingListener.LocalEndpoint).Port;
                
                Task.Run(() =>
                {
                    // Runs until an accept fails, as happens once Close stops the listener; the
                    // outer catch then calls Close and leaves the loop.
                    while (true)
                    {
                        try
                        {
                            var tcpClient = _streamingListener.AcceptTcpClient();
                            LogCritical(string.Format("[Start] Tcp connection: {0} accepted", tcpClient.Client.RemoteEndPoint));

                            try
                            {
                                // Only the IP address is compared, not the port, so any connection
                                // from clientLocalEndPoint's host is accepted. Any other
                                // connection is refused by the throw and closed in the inner
                                // catch, while the accept loop keeps running.
                                if (((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.Equals(clientLocalEndPoint.Address) == false)
                                {
                                    LogCritical(string.Format("[Start] Accepted EndPoint: {0} is not equal to ClientLocalEndPoint: {1}", ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address, clientLocalEndPoint.Address));
                                    throw new InvalidOperationException("Invalid endpoint!");
                                }

                                // Both the channel and the task use 81920-byte (80 KB) socket and
                                // read buffers.
                                var tcpProxyChannel = new TcpProxyChannel(tcpClient, (1024 * 80));
                                var streamingTask = new StreamingProxyServerTask(tcpProxyChannel, (1024 * 80));
                                lock (_proxyTaskList)
                                {
                                    _proxyTaskList.Add(streamingTask);
                                    LogDebug(string.Format("[Start] Add proxy task, {0} proxy task is running", _proxyTaskList.Count));
                                }
                                // Removes the task from the list when it closes itself, so
                                // _proxyTaskList holds only live tasks.
                                streamingTask.Disposed += (s, e) =>
                                {
                                    lock (_proxyTaskList)
                                    {
                                        _proxyTaskList.Remove(streamingTask);
                                        LogDebug(string.Format("[Start] {0} proxy task remained", _proxyTaskList.Count));
                                    }
                                };
                                // Every task forwards to Core.Instance.StreamingServerPort, and a
                                // non-empty clientLinkName turns on traffic reporting.
                                streamingTask.Start(Core.Instance.StreamingServerPort, clientLinkName);
                            }
                            catch (Exception ex)
                            {
                                LogCritical("[Start] Create tcp proxy channel exception occured: " + ex.ToString());
                                // close tcp client here
                                tcpClient?.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogDebug("[Start] Accept connection exception occured: " + ex.ToString());
                            Close();
                            break;
                        }
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                LogCritical("[Start] Failed to start streaming listener. Exception: " + ex.ToString());
                _streamingListener?.Stop();
                
                return false;
            }
        }

        /// <summary>
        /// Stops the listener first so no new tasks are added. It then snapshots and clears the
        /// task list under its lock and closes each task outside it, so the tasks' Disposed
        /// handlers find nothing left to remove.
        /// </summary>
        public void Close([CallerMemberName] string memberName = "")
        {
            LogDebug("[Close] Member (" + memberName + ") calls this function");

            _streamingListener?.Stop();
            _streamingListener = null;
            StreamingProxyServerTask[] proxyTasks;
            lock (_proxyTaskList)
            {
                proxyTasks = _proxyTaskList.ToArray();
                _proxyTaskList.Clear();
                _proxyTaskList.Capacity = 0;
            }
            for (int index = proxyTasks.Length - 1; index >= 0; index--)
            {
                proxyTasks[index].ActiveClose();
            }
        }
    }

    /// <summary>
    /// Lazy singleton that holds at most one StreamingTcpProxyServer per task id.
    /// </summary>
    class StreamingTcpProxyServerMgr : GaltenoLog
    {
        static readonly Lazy<StreamingTcpProxyServerMgr> _lazyInstance = new Lazy<StreamingTcpProxyServerMgr>(() => new StreamingTcpProxyServerMgr());
        public static StreamingTcpProxyServerMgr Instance => _lazyInstance.Value;

        ConcurrentDictionary<String, StreamingTcpProxyServer> _serverList = new ConcurrentDictionary<string, StreamingTcpProxyServer>();

        public int ServerCount => _serverList.Count;
        public StreamingTcpProxyServerMgr()
        {
        }

        /// <summary>
        /// Returns false and keeps the existing server when taskId is already registered; the
        /// rejected server is neither tracked nor closed here.
        /// </summary>
        public bool AddProxyServer(String taskId, StreamingTcpProxyServer server)
        {
            if (_serverList.TryAdd(taskId, server))
            {
                LogDebug(string.Format("[AddProxyServer] Add proxy server: {0}, {1} proxy server is running.", taskId, _serverList.Count));
                return true;
            }
            else
            {
                LogCritical("[AddProxyServer] Task: " + taskId + " has existed, add proxy server failed.");
                return false;
            }
        }

        /// <summary>
        /// Closes the server before removing its entry, then forces a garbage collection; an
        /// unknown id is only logged.
        /// </summary>
        public void CloseProxyServer(String taskId, [CallerMemberName] string memberName = "")
        {
            LogDebug("[CloseProxyServer] Member (" + memberName + ") calls this function");

            if (_serverList.TryGetValue(taskId, out StreamingTcpProxyServer proxyServer))
            {
                proxyServer.Close();
                _serverList.TryRemove(taskId, out StreamingTcpProxyServer removedProxy);
                System.GC.Collect();
            }
            else
            {
                LogDebug("[CloseProxyServer] Task: " + taskId + " has not existed.");
            }
        }

        /// <summary>
        /// Uses the same reverse-index walk as StreamingRelayProxyServerMgr.CloseAll, since each
        /// CloseProxyServer call removes an entry.
        /// </summary>
        public void CloseAllProxyServer([CallerMemberName] string memberName = "")
        {
            LogDebug("[CloseAllProxyServer] Member (" + memberName + ") calls this function");

            for (int index = _serverList.Count - 1; index >= 0; index--)
            {
                KeyValuePair<String, StreamingTcpProxyServer> kvp = _serverList.ElementAt(index);
                CloseProxyServer(kvp.Key);
            }
            _serverList.Clear();
        }
    }

    /// <summary>
    /// IProxyChannel over an accepted TcpClient. Only the offset/count overloads of ReceiveAsync
    /// and SendAsync do any work; the other overloads and SendMessageAsync throw
    /// NotSupportedException.
    /// </summary>
    class TcpProxyChannel : GaltenoLog, IProxyChannel, IDisposable
    {
        TcpClient _tcpClient;
        NetworkStream _networkStream;
        public event MessageReceivedHandler OnReceivedMessage;
        bool _isStopped = true;
        readonly object _cancelLock = new object();

        /// <summary>
        /// Marks the channel live and applies bufferSize to both socket buffers before taking the
        /// network stream.
        /// </summary>
        public TcpProxyChannel(TcpClient tcpClient, int bufferSize)
        {
            _tcpClient = tcpClient ?? throw new ArgumentNullException("tcpClient");
            _isStopped = false;
            _tcpClient.SendBufferSize = bufferSize;
            _tcpClient.ReceiveBufferSize = bufferSize;
            _networkStream = _tcpClient.GetStream();
        }

        /// <summary>
        /// Only the first call closes the stream and client, because _isStopped is checked and set
        /// under _cancelLock; exceptions are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (_cancelLock)
                {
                    if (_isStopped == false)
                    {
                        _isStopped = true;
                        if (_tcpClient != null)
                        {
                            _networkStream.Close();
                            _tcpClient.Close();
                            _tcpClient = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("[Dispose] Exception: " + ex.ToString());
                return;
            }
        }

        public Task<int> ReceiveAsync(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// On a zero-byte read, the system TCP table decides the outcome. If it shows the
        /// connection closed, the channel disposes itself and throws ObjectDisposedException, which
        /// ends ForwardToServerTask through its catch; otherwise 0 is returned.
        /// </summary>
        public async Task<int> ReceiveAsync(byte[] data, int offset, int count)
        {
            if (_isStopped == true)
            {
                throw new ObjectDisposedException("[TcpProxyChannel][ReceiveAsync]", "Tcp proxy channel has already disposed.");
            }

            int readLen = 0;
            if ((readLen = await _networkStream.ReadAsync(data, offset, count)) != 0)
            {
                return readLen;
            }
            else
            {
                if (IsTcpConnectionClosed(_tcpClient))
                {
                    Dispose();
                    throw new ObjectDisposedException("[TcpProxyChannel][ReceiveAsync]", "Tcp proxy channel has been closed.");
                }
                else
                {
                    return readLen;
                }
            }
        }

        public Task SendAsync(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose; otherwise writes the given range to the
        /// network stream.
        /// </summary>
        public async Task SendAsync(byte[] data, int offset, int count)
        {
            if (_isStopped == true)
            {
                throw new ObjectDisposedException("[TcpProxyChannel][SendAsync]", "Tcp proxy channel has already disposed.");
            }
            await _networkStream.WriteAsync(data, offset, count);
            return;
        }

        public Task SendMessageAsync(string message)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Looks up this client's remote endpoint among the machine's active TCP connections. No
        /// entry, CloseWait, Closed and Closing all count as closed, and any other state, such as
        /// Established, counts as open. More than one matching entry makes SingleOrDefault throw.
        /// </summary>
        bool IsTcpConnectionClosed(TcpClient tcpClient)
        {
            var info = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().SingleOrDefault(x => x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));

            if (info != null)
            {
                LogDebug(string.Format("[IsTcpConnectionClosed] Tcp connection: {0}, state: {1}", tcpClient.Client.RemoteEndPoint, info.State));
                if (info.State == System.Net.NetworkInformation.TcpState.CloseWait || info.State == System.Net.NetworkInformation.TcpState.Closed || info.State == System.Net.NetworkInformation.TcpState.Closing)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
