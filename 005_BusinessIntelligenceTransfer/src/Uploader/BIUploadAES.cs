using System.Security.Cryptography;

namespace BusinessIntelligenceTransfer.Uploader
{
    internal enum BIServerType
    {
        WorldWide,
        China
    }
}
