/*
 * Encrypts and decrypts a byte range with AES whose 32-byte key is the SHA-256 of a shared blob
 * and whose 16-byte IV is its MD5, so both ends derive identical parameters from the same blob.
 */
using System.Security.Cryptography;

namespace BRIVERIA.Galteno.P2pTransfer
{
    class P2pTransSecurityHelper
    {
        public static byte[] Encrypt(byte[] blob, byte[] data, int count)
        {
            using (var sha256 = new SHA256CryptoServiceProvider())
            using (var md5 = new MD5CryptoServiceProvider())
            using (var aes = new AesCryptoServiceProvider())
            {
                // With the provider's default CBC mode and PKCS7 padding, all count bytes go
                // through in one call; decrypting data made with another blob usually fails on
                // padding with a CryptographicException.
                var enc = aes.CreateEncryptor(sha256.ComputeHash(blob), md5.ComputeHash(blob));
                return enc.TransformFinalBlock(data, 0, count);
            }
        }

        public static byte[] Decrypt(byte[] blob, byte[] data, int count)
        {
            using (var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            using (var aes = new System.Security.Cryptography.AesCryptoServiceProvider())
            {
                var dec = aes.CreateDecryptor(sha256.ComputeHash(blob), md5.ComputeHash(blob));
                return dec.TransformFinalBlock(data, 0, count);
            }
        }
    }
}
