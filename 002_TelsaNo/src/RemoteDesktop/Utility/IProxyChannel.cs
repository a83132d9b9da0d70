using System.Threading.Tasks;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    delegate void MessageReceivedHandler(string message);

    enum UdtProxyDataType : byte
    {
        Binary = 0,
        Message = 1
    }

    interface IProxyChannel
    {
        event MessageReceivedHandler OnReceivedMessage;

        void Dispose();
        Task<int> ReceiveAsync(byte[] data);
        Task<int> ReceiveAsync(byte[] data, int offset, int count);
        Task SendAsync(byte[] data);
        Task SendAsync(byte[] data, int offset, int count);
        Task SendMessageAsync(string message);
    }
}
