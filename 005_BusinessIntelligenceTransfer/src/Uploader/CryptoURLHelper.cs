using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BusinessIntelligenceTransfer.Uploader
{
    internal sealed  class CryptoURLHelper : IDisposable
    {
        private byte[] InitHeader = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public string GetCode(string source)
        {
            var result = string.Empty;
            try
            {
                byte[] inputByteArray = Convert.FromBase64String(source);
                byte[] decrypted = AESDecrypt(inputByteArray, InitHeader.Reverse().ToArray());
                result = UTF8Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return string.Empty;
            }
            return result;
        }

        public string CreateCode(string url)
        {
            var result = string.Empty;
            try
            {
                byte[] inputByteArray = UTF8Encoding.UTF8.GetBytes(url);
                result = System.Convert.ToBase64String(AESEncrypt(inputByteArray, InitHeader.Reverse().ToArray()));
            }
            catch
            {
                return string.Empty;
            }
            return result;
        }

        public byte[] GetCode2(string source, string IH)
        {
            byte[] decrypted = null;
            byte[] ihbytes = UTF8Encoding.UTF8.GetBytes(IH);
            try
            {
                byte[] inputByteArray = Convert.FromBase64String(source);
                decrypted = AESDecrypt(inputByteArray, ihbytes);
            }
            catch
            {
                return null;
            }
            return decrypted;
        }

        public string CreateCode2(byte[] data, string IH)
        {
            var result = string.Empty;
            byte[] ihbytes = UTF8Encoding.UTF8.GetBytes(IH);
            try
            {
                result = System.Convert.ToBase64String(AESEncrypt(data, ihbytes));
            }
            catch
            {
                return string.Empty;
            }
            return result;
        }

        public string RSAEncrypt(string publicKey, string content)
        {
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();

            rsaCryptoServiceProvider.FromXmlString(publicKey);

            var encryptData = rsaCryptoServiceProvider.Encrypt(UTF8Encoding.UTF8.GetBytes(content), false);

            return System.Convert.ToBase64String(encryptData);
        }

        public string RSADecrypt(string privateKey,string encryptedContent)
        {
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();

            rsaCryptoServiceProvider.FromXmlString(privateKey);

            var decryptData = rsaCryptoServiceProvider.Decrypt(System.Convert.FromBase64String(encryptedContent), false);

            return UTF8Encoding.UTF8.GetString(decryptData);
        }

        private byte[] AESEncrypt(byte[] source, byte[] key)
        {
            byte[] encrypted = null;

            using (Aes aes = Aes.Create())
            {
                byte[] aesKey = new byte[32];
                byte[] aesIv = new byte[16];
                GenerateKeyIV(key, aesKey, aesIv);

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aesKey, aesIv))
                {
                    encrypted = PerformCryptography(encryptor, source);
                }
            }

            return encrypted;
        }

        private byte[] AESDecrypt(byte[] encrypted, byte[] key)
        {
            byte[] decrypted = null;

            using (Aes aes = Aes.Create())
            {
                byte[] aesKey = new byte[32];
                byte[] aesIv = new byte[16];
                GenerateKeyIV(key, aesKey, aesIv);

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aesKey, aesIv))
                {
                    decrypted = PerformCryptography(decryptor, encrypted);
                }
            }

            return decrypted;
        }

        private void GenerateKeyIV(byte[] key, byte[] aesKey, byte[] aesIV)
        {
            byte[] ivSource = key.Reverse().ToArray();

            if (ivSource.Length >= 16)
            {
                Array.Copy(ivSource, aesIV, 16);
            }
            else
            {
                for (var i = 0; i < 16; i++)
                {
                    aesIV[i] = ivSource[i % ivSource.Length];
                }
            }

            Array.Copy(aesIV, aesKey, 16);
            Array.Copy(aesIV, 0, aesKey, 15, 16);
        }

        private byte[] PerformCryptography(ICryptoTransform cryptoTransform,byte[] data)
        {
            byte[] result = null;

            using (var ms = new MemoryStream())
            {
                try
                {
                    using (var cryptoStream = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 0, data.Length);
                        cryptoStream.FlushFinalBlock();

                        result = ms.ToArray();
                    }
                }
                catch (Exception)
                { }
            }

            return result;
        }

        public void Dispose()
        {
            // Suppress finalization of the object once because we don't use this object anymore
            System.GC.SuppressFinalize(this);
        }
    }
}
