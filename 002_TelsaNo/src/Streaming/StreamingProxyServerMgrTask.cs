/*
 * Acts as a Streaming-type P2P transfer task. For each UDT socket handed to DoWork it wraps the
 * socket in a UdtProxyChannel with the client link name and starts a StreamingProxyServerTask
 * toward the local streaming server port. Live tasks are kept in a list under a lock. Each task
 * removes itself through its Disposed event, while Close snapshots and clears the list, closes
 * every task and then reports the stop to the base class.
 */
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.Streaming
{
    internal class StreamingProxyServerMgrTask : P2pTransferTaskBase
    {
        private string _clientLinkName = string.Empty;

        private List<StreamingProxyServerTask> _proxyTaskList = new List<StreamingProxyServerTask>();

        public StreamingProxyServerMgrTask(string taskId, string channelId, byte[] blob, string clientLinkName)
            : base(P2pTransTaskType.Streaming, taskId, channelId, blob)
        {
            _clientLinkName = clientLinkName;
        }

        /// <summary>
        /// Called once for each connected worker socket, so several proxy tasks can run under one
        /// transfer task; each uses an 80 KB buffer.
        /// </summary>
        public override Task DoWork(Udt.Socket worker)
        {
            return Task.Run(() =>
            {
                UdtProxyChannel udtProxyChannel = new UdtProxyChannel(worker, Blob, 80 * 1024);
                udtProxyChannel.PeerLinkName = this._clientLinkName;

                StreamingProxyServerTask streamingTask = new StreamingProxyServerTask(udtProxyChannel, 80 * 1024);
                lock (_proxyTaskList)
                {
                    _proxyTaskList.Add(streamingTask);
                    LogCritical($"[DoWork] Add new proxy task, {_proxyTaskList.Count} proxy task is running");
                }
                // The handler locks the same list, so a task that disposes itself is removed
                // without racing DoWork or Close.
                streamingTask.Disposed += (s, e) =>
                {
                    lock (_proxyTaskList)
                    {
                        _proxyTaskList.Remove(streamingTask);
                        LogDebug($"[DoWork] {_proxyTaskList.Count} proxy task remained");
                    }
                };
                streamingTask.Start(Core.Instance.StreamingServerPort, _clientLinkName);
            });
        }

        public override void OnTaskManagerException(System.Exception exception)
        {
            LogError("[OnTaskManagerException] Error occurs while task manager processing.", exception);
        }

        public void Close([CallerMemberName]string memberName = "")
        {
            LogDebug($"[Close] Member ({memberName}) calls this function");
            StreamingProxyServerTask[] proxyTasks;
            lock (_proxyTaskList)
            {
                // Taking a snapshot and clearing the list lets the closing loop run without
                // holding the lock. Disposed handlers fired by ActiveClose then find their task
                // already gone, and List.Remove just returns false.
                proxyTasks = _proxyTaskList.ToArray();
                _proxyTaskList.Clear();
                _proxyTaskList.Capacity = 0;
            }
            for (int index = proxyTasks.Length - 1; index >= 0; index--)
            {
                proxyTasks[index].ActiveClose();
            }
            // Reports the stop through NotifyStopped after every proxy task has been asked to
            // close.
            OnStopped();
            System.GC.Collect();
        }

        protected override void OnStopped()
        {
            NotifyStopped();
        }
    }
}
