using System;
using System.Threading.Tasks;
using BRIVERIA.Galteno.P2pTransfer;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    internal class P2pRdpProxyTask : P2pTransferTaskBase
    {
        private string _clientLinkName = string.Empty;

        public P2pRdpProxyTask(string taskId, string channelId, byte[] blob, string clientLinkName)
            : base(P2pTransTaskType.RDP, taskId, channelId, blob)
        {
            _clientLinkName = clientLinkName;
        }

        public override Task DoWork(Udt.Socket worker)
        {
            var stopped = new TaskCompletionSource<bool>();
            UdtProxyChannel channel = new UdtProxyChannel(worker, Blob, 80 * 1024);
            channel.PeerLinkName = _clientLinkName;

            RdpProxyHost rdpProxy = new RdpProxyHost(channel);
            rdpProxy.Disposed += (s, e) =>
            {
                channel.Dispose();
                stopped.TrySetResult(true);
            };
            LogCritical("[DoWork] Start P2P remote desktop proxy.");
            rdpProxy.Start(3389);
            return stopped.Task;
        }

        public override void OnTaskManagerException(Exception exception)
        {
            LogError("[OnTaskManagerException] Error occurs while task manager processing.", exception);
        }

        protected override void OnStopped()
        {
            LogDebug("[OnStopped] P2P remote desktop proxy is stopped.");
        }
    }
}
