using System;
using System.Net.Http;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    public class TransferInfo
    {
        public System.Guid TaskId;
        public string FromPath;
        public string ToPath;
    }
}
