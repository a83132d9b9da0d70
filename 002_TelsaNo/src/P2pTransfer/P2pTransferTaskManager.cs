/*
 * Keeps a process-wide registry of transfer tasks by ID and one listening UDT socket per signaling
 * channel. Adding a task makes sure its channel has a listener; a background loop accepts
 * connections, each connection proves itself with an encrypted token and names a task ID, and the
 * matching task is then started on that socket. Tasks leave the registry when they raise Stopped,
 * when their channel's signaling connection closes or its accept loop fails, or when removed
 * directly. Both maps are concurrent dictionaries, and channel creation is also serialized by
 * locking _channels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Linq;
using System.Security;
using System.IO;
using System.Text;
using Udt;
using BRIVERIA.Galteno.FileManager.InProcService;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.Security;


namespace BRIVERIA.Galteno.P2pTransfer
{
    class P2pTransferTaskManager : GaltenoLog
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, thread-safe in Lazy's
        /// default mode.
        /// </summary>
        private static Lazy<P2pTransferTaskManager> _lazyInst = new Lazy<P2pTransferTaskManager>(() => { return new P2pTransferTaskManager(); });

        public static P2pTransferTaskManager Instance
        {
            get
            {
                return _lazyInst.Value;
            }
        }

        private ConcurrentDictionary<string, Udt.Socket> _channels = new ConcurrentDictionary<string, Udt.Socket>();
        /// <summary>
        /// Keyed by task ID, the same key a connecting peer must send during Verification.
        /// </summary>
        private ConcurrentDictionary<string, P2pTransferTaskBase> _tasks = new ConcurrentDictionary<string, P2pTransferTaskBase>();

        public int TaskCount
        {
            get
            {
                return _tasks.Count;
            }
        }

        public bool AddTask(P2pTransferTaskBase task)
        {
            P2pTransferTaskBase existedTask = null;
            try
            {
                // GetOrAdd hands back whatever task is already stored under this ID, so getting a
                // different task means the ID is taken and the new one is not stored.
                existedTask = _tasks.GetOrAdd(task.Id, task);
                if (existedTask.Equals(task) == false)
                {
                    LogDebug($"AddTask() --> Failed to add since another task is already using the same ID [" + task.Id + "].");
                    return false;
                }

                LogCritical($"AddTask() --> Add task ID [{task.Id}] with type [{task.Type}].");


                // The task is already registered while its channel is set up; if that fails, the
                // catch removes it again and reports the exception to the task.
                if (!CreateChannelAsTaskDispatcher(task.ChannelId))
                {
                    throw new InvalidOperationException("Failed to create channel as task dispacher.");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"AddTask() --> Error occurs.");
                if (existedTask != null)
                {
                    RemoveTask(existedTask);
                }
                try
                {
                    task?.OnTaskManagerException(ex);
                }
                catch (Exception)
                {
                    // Ignore this exception.
                }
                return false;
            }
        }

        public bool RemoveTask(P2pTransferTaskBase task)
        {
            bool result = false;
            try
            {
                P2pTransferTaskBase old;
                // Removal goes by ID alone and only drops the registry entry; the task is not
                // cancelled here.
                result = _tasks.TryRemove(task.Id, out old);
                if (result == true)
                {
                    LogDebug($"RemoveTask() --> Remove Task [" + task.Id + "]");
                    DisplayCurrentTasks();
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"RemoveTask() --> Error occurs.");
                try
                {
                    task?.OnTaskManagerException(ex);
                }
                catch (Exception)
                {
                    // Ignore this exception.
                }
            }
            return result;
        }

        public P2pTransferTaskBase GetTask(string taskId)
        {
            P2pTransferTaskBase task = null;

            if (_tasks.TryGetValue(taskId, out task))
            {
                return task;
            }

            return null;
        }

        /// <summary>
        /// Compares the enum's integer value with tasktype, so callers pass the numeric value of a
        /// P2pTransTaskType member.
        /// </summary>
        public int GetTaskCount(int tasktype)
        {
            var result = 0;
            foreach (var tasks in _tasks)
            {
                if ((int)tasks.Value.Type == tasktype)
                {
                    result++;
                }
            }

            return result;
        }

        public int GetStreamingTaskCount() {
            var result = 0;

            foreach (var tasks in _tasks)
            {
                if (tasks.Value.Type == P2pTransTaskType.Streaming)
                {
                    result++;
                }
            }

            return result;
        }

        public void RemoveStreamingTask()
        {
            // Walks positions from last to first through ElementAt, removing each streaming task
            // it meets via RemoveTask.
            for (int i = _tasks.Count -1; i >=0; i--)
            {
                var value = _tasks.ElementAt(i);
                if (value.Value.Type == P2pTransTaskType.Streaming)
                {
                    RemoveTask(value.Value);
                }
            }
        }

        void DisplayCurrentTasks()
        {
            LogDebug($"DisplayCurrentTasks() -->");
            foreach (var task in _tasks.Values)
            {
                if (task.Type == P2pTransTaskType.FileSending)
                {
                    // FileSending covers two task classes, so the type test picks whichever one
                    // supplies ProgressInfo; a FileReceiving task is cast to P2pFileReceivingTask
                    // directly.
                    if (task is P2pFileSendingTask)
                    {
                        LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{(task as P2pFileSendingTask).ProgressInfo.state}]");
                    }
                    else if (task is P2pThumbnailSendingTask)
                    {
                        LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{(task as P2pThumbnailSendingTask).ProgressInfo.state}]");
                    }
                }
                else if (task.Type == P2pTransTaskType.FileReceiving)
                {
                    LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]  State [{(task as P2pFileReceivingTask).ProgressInfo.state}]");
                }
                else
                {
                    LogDebug($"  Task ID [{task.Id}]  Type [{task.Type}]");
                }
            }
        }

        #region Old Code
        private bool CreateChannelAsTaskDispatcher(string channelId)
        {
            Udt.Socket channel = null;
            try
            {
                // The lock keeps two tasks on the same channel from building two listeners at
                // once; an existing socket is reused as is.
                lock (_channels)
                {
                    if (_channels.TryGetValue(channelId, out channel) == true && channel != null)
                    {
                        LogCritical($"CreateChannelAsTaskDispatcher() --> Detect channel [" + channelId + "] exists.");
                        return true;
                    }

                    // The signaling receiver must be connected, since its socket is the one the
                    // UDT listener binds to below.
                    if (!SignalingReceiverManager.Instance.IsConnected(channelId))
                    {
                        throw new InvalidOperationException("SignalingReceiver [" + channelId + "] is not connected.");
                    }

                    // When the signaling connection closes, RemoveChannel drops the listener and
                    // every task on that channel.
                    EventHandler<string> closed = (s, id) =>
                    {
                        LogCritical($"CreateChannelAsTaskDispatcher() --> Detect channel has lost connection.");
                        RemoveChannel(channelId);
                    };
                    if (!SignalingReceiverManager.Instance.RegisterFailClosedHandler(channelId, closed))
                    {
                        throw new InvalidOperationException("Failed to register closed handler of SignalingReceiver [" + channelId + "].");
                    }

                    // Each attempt binds a new UDT socket to the channel's signaling socket with a
                    // backlog of 100; one not in Listening state is closed and retried after a
                    // one-second pause, and the method throws once the counter reaches 20.
                    int retryCount = 0;
                    do
                    {
                        channel = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                        channel.Bind(SignalingReceiverManager.Instance.GetSocket(channelId));
                        channel.Listen(100);
                        LogDebug($"CreateChannelAsTaskDispatcher() --> channel.State [{channel.State}].");

                        if (channel.State == Udt.SocketState.Listening)
                        {
                            break;
                        }

                        channel.Close();
                        Thread.Sleep(1000);
                    } while (retryCount++ < 20);
                    if (retryCount >= 20)
                    {
                        throw new Exception("Max retry count exceeds 20 times.");
                    }

                    if (!_channels.TryAdd(channelId, channel))
                    {
                        return false;
                    }
                }

                // The accept loop runs on the thread pool outside the lock, so AddTask returns as
                // soon as the listener exists.
                Task.Run(() =>
                {
                    StartChannel(channelId, channel);
                });
                return true;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"CreateChannelAsTaskDispatcher() --> Error occurs.");
                return false;
            }
        }

        private void StartChannel(string channelId, Udt.Socket channel)
        {
            try
            {
                LogDebug($"StartChannel() --> Start dispaching loop.");
                // Accept blocks until a peer connects, and each connection is verified on its own
                // pool thread so a slow handshake does not hold up the next accept. The loop ends
                // only by an exception, such as Accept failing after RemoveChannel closed the
                // socket; the resulting second RemoveChannel call finds no entry and returns.
                while (true)
                {
                    var worker = channel.Accept();
                    LogCritical($"StartChannel() --> Accept one connection.");
                    Task.Run(() => { StartChannelWorker(channelId, worker); });
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"StartChannel() --> Error occurs.");
                RemoveChannel(channelId);
            }
        }

        private void StartChannelWorker(string channelId, Udt.Socket worker)
        {
            P2pTransferTaskBase task = null;
            try
            {
                // Verification returns null on any handshake failure, which lands in the catch and
                // closes the socket.
                task = Verification(channelId, worker);
                if (task == null)
                {
                    throw new InvalidOperationException("Verification is failed.");
                }

                // Both branches subscribe to Stopped so the task leaves the registry when it ends;
                // AddStart raises no Stopped itself, so a streaming task leaves through
                // NotifyStopped, Unregister, RemoveStreamingTask or channel removal.
                if (task.Type == P2pTransTaskType.Streaming)
                {
                    task.Stopped += (t, e) => { RemoveTask((P2pTransferTaskBase)t); };
                    task.AddStart(worker);
                }
                else
                {
                    task.Stopped += (t, e) => { RemoveTask((P2pTransferTaskBase)t); };
                    task.Start(worker);
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"StartChannelWorker() --> Error occurs.");
                try
                {
                    task?.OnTaskManagerException(ex);
                    worker?.Close();
                }
                catch (Exception)
                {
                    // Ignore this exception.
                }
            }
        }

        private void RemoveChannel(string channelId)
        {
            try
            {
                Udt.Socket old;
                // Only the first of repeated calls finds the socket, so only that call closes it
                // and clears the channel's tasks.
                _channels.TryRemove(channelId, out old);
                if (old == null)
                {
                    return;
                }

                LogDebug($"RemoveChannel() --> Remove channel [" + channelId + "]");
                DisplayCurrentChannels();

                // Closing the listener makes the blocked Accept in StartChannel throw, which ends
                // that loop.
                old.Close();

                // Matching tasks are copied into an array first; each removal runs on the pool and
                // only drops the registry entry.
                P2pTransferTaskBase[] tasks = _tasks.Values.Where<P2pTransferTaskBase>(t => t.ChannelId == channelId).ToArray();
                for (int i = 0; i < tasks.Length; i++)
                {
                    var task = tasks[i];
                    Task.Run(() =>
                    {
                        return RemoveTask(task);
                    });
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"RemoveChannel() --> Error occurs.");
            }
        }

        private void DisplayCurrentChannels()
        {
            LogDebug($"DisplayCurrentChannels() -->");
            foreach (var id in _channels.Keys)
            {
                LogDebug($"  Channel ID [" + id + "]");
            }
        }

        private P2pTransferTaskBase Verification(string channelId, Udt.Socket worker)
        {
            P2pTransferTaskBase task = null;
            try
            {
                // A one-shot timer closes the socket with lingering off if the handshake is still
                // running after 10 seconds, making the blocked Receive or Send fail into the
                // catch; leaving the using block disposes the timer.
                using (new Timer((_) =>
                {
                    if (worker != null)
                    {
                        worker.LingerState = new LingerOption(false, 0);
                        worker.Close();
                    }
                }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1)))
                {
                    // The whole handshake is one receive of up to 100 bytes, decrypted with key
                    // and IV derived from the UTF-8 bytes of the channel's secret key.
                    byte[] buf = new byte[100];
                    int len = worker.Receive(buf, 0, buf.Length);
                    SecureString secretKey = SignalingReceiverManager.Instance.GetSecretKey(channelId);
                    byte[] verifyPack = P2pTransSecurityHelper.Decrypt(Encoding.UTF8.GetBytes(secretKey.ConvertToUNSecureString()), buf, len);
                    SecureString myToken = SignalingReceiverManager.Instance.GetToken(channelId);
                    int myTokenLen = myToken.ConvertToUNSecureString().Length;

                    // The plaintext is the channel token followed by the task ID: the leading
                    // bytes, as many as the token has characters, must decode to the token, e.g.
                    // token "abcd" and plaintext "abcdT1" give task ID "T1".
                    if (Encoding.UTF8.GetString(verifyPack.Take(myTokenLen).ToArray()) != myToken.ConvertToUNSecureString())
                    {
                        throw new InvalidDataException("Token is invalid");
                    }

                    var originalTaskId = verifyPack.Skip(myTokenLen).ToArray();
                    string taskId = Encoding.UTF8.GetString(originalTaskId);
                    LogCritical("Verification() --> Receive task ID [" + taskId + "].");

                    if (!_tasks.TryGetValue(taskId, out task))
                    {
                        throw new InvalidDataException("Unknown task ID [" + taskId + "]");
                    }

                    LogCritical("Verification() --> Task found. Send ACK [" + task.Id + "].");
                    // The ACK echoes the received task ID bytes, encrypted with key material from
                    // the task's own Blob rather than the channel's secret key.
                    var ackToSend = P2pTransSecurityHelper.Encrypt(task.Blob, originalTaskId, originalTaskId.Length);
                    worker.Send(ackToSend, 0, ackToSend.Length);
                }
                // The task is returned unstarted; StartChannelWorker starts it on this same
                // socket.
                return task;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, $"Verification() --> Failed to verify P2P transfering connection.");
                return null;
            }
        }
        #endregion
    }

}
