/*
 * Declares an asynchronous callback type that turns input bytes into result bytes.
 */
using System.Management;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.FileManager.Utility
{
    internal delegate Task<byte[]> GetSignatureCallback(byte[] data);
}
