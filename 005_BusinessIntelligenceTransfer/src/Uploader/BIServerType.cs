/*
 * Enumerates the two server types, WW and China.
 */
using System.Security.Cryptography;

namespace BusinessIntelligenceTransfer.Uploader
{
    internal enum BIServerType
    {
        WW,
        China
    }
}
