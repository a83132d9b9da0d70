/*
 * Holds the secret material and crypto helpers used by signaling peers. SignalingSecureData owns a
 * token and a secret key as SecureString, plus the encrypted punch payload. The two contracts
 * describe punch messages. SignalingSecurity generates random strings, converts between string and
 * SecureString, and AES-encrypts or decrypts bytes. A sender turns its SecureString secret back
 * into a plain string, serializes punch data and encrypts it with that string; AESDecrypt reverses
 * this given the same string, because the key and the IV are both derived from it. The AES helpers
 * and the SecureString-to-string helper log failures and return an empty result instead of
 * throwing.
 */
using ProtoBuf;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BRIVERIA.Galteno.Signaling.Security
{
    /// <summary>
    /// Holds one connection's token and secret key; Clear, or the finalizer, wipes and disposes
    /// both.
    /// </summary>
    class SignalingSecureData
    {
        public SecureString Token { get; private set; }
        public SecureString SecretKey { get; private set; }
        /// <summary>
        /// Written by the sender's UdpPunch and sent unchanged on each timer tick, so the payload
        /// is encrypted once per punch rather than once per datagram.
        /// </summary>
        public byte[] EncryptPunchData { get; set; }

        public SignalingSecureData(SecureString token, SecureString secretKey)
        {
            Token = token;
            SecretKey = secretKey;
        }

        public void UpdateToken(SecureString token)
        {
            Token = token;
        }

        public void UpdateSecretKey(SecureString secretKey)
        {
            SecretKey = secretKey;
        }

        /// <summary>
        /// Wipes the characters before disposing. Any exception, such as one from a null field or
        /// from a second call after disposal, is swallowed so the finalizer path cannot throw.
        /// </summary>
        public void Clear()
        {
            try
            {
                Token.Clear();
                SecretKey.Clear();
                Token.Dispose();
                SecretKey.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs Clear when the object is collected without an explicit Clear.
        /// </summary>
        ~SignalingSecureData()
        {
            Clear();
        }
    }

    /// <summary>
    /// Sender-side punch message. The ProtoMember tags identify fields when the message is
    /// serialized with protobuf-net, so keep them unchanged.
    /// </summary>
    [ProtoContract]
    public class SignalingSenderPunchData
    {
        [ProtoMember(1)]
        public string PublicIP { get; set; }
        [ProtoMember(2)]
        public string PublicPort { get; set; }
        [ProtoMember(3)]
        public string LinkName { get; set; }
        [ProtoMember(4)]
        public string Token { get; set; }
    }

    /// <summary>
    /// Receiver-side counterpart that also carries an Expired flag and the SecretKey; tags 1 to 3
    /// match the sender layout.
    /// </summary>
    [ProtoContract]
    public class SignalingReceiverPunchData
    {
        [ProtoMember(1)]
        public string PublicIP { get; set; }
        [ProtoMember(2)]
        public string PublicPort { get; set; }
        [ProtoMember(3)]
        public string LinkName { get; set; }
        [ProtoMember(4)]
        public bool Expired { get; set; }
        [ProtoMember(5)]
        public string SecretKey { get; set; }
        [ProtoMember(6)]
        public string Token { get; set; }
    }

    static class SignalingSecurity
    {
        static readonly string classname = "SignalingSecurity";

        /// <summary>
        /// Builds size characters. Each one comes from 4 fresh random bytes read as an Int32,
        /// reduced modulo 75 and shifted by 48, which gives codes 48 through 122. Example: an Int32
        /// of -80 gives -80 % 75 = -5, Abs gives 5, plus 48 gives 53, the digit 5. A size of 0 or
        /// less returns an empty string.
        /// </summary>
        public static string RandomString(int size)
        {
            StringBuilder randomString = new StringBuilder();
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buf = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    rng.GetBytes(buf);
                    var ch = Convert.ToChar(Math.Abs(BitConverter.ToInt32(buf, 0) % (122 - 48 + 1)) + 48);
                    randomString.Append(ch);
                }
            }
            return randomString.ToString();
        }

        /// <summary>
        /// Uses the same character scheme as RandomString, but appends straight into a SecureString
        /// so the value never exists as a managed string.
        /// </summary>
        public static SecureString RandomSecureString(int size)
        {
            SecureString secureStr = new SecureString();
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buf = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    rng.GetBytes(buf);
                    var ch = Convert.ToChar(Math.Abs(BitConverter.ToInt32(buf, 0) % (122 - 48 + 1)) + 48);
                    secureStr.AppendChar(ch);
                }
            }
            return secureStr;
        }

        /// <summary>
        /// Extension method that copies the SecureString into an unmanaged Unicode buffer and
        /// builds a managed string from it; finally zeroes and frees the buffer. A null argument
        /// throws inside, is logged, and yields an empty string.
        /// </summary>
        public static string ConvertToUNSecureString(this SecureString secureStr)
        {
            IntPtr uStr = IntPtr.Zero;
            try
            {
                uStr = Marshal.SecureStringToGlobalAllocUnicode(secureStr);
                return Marshal.PtrToStringUni(uStr);
            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, classname, "[ConvertToUNSecureString] Exception");
                return string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(uStr);
            }
        }

        /// <summary>
        /// str must not be null, since Length is read directly; an empty string gives an empty
        /// SecureString.
        /// </summary>
        public static SecureString ConvertToSecureString(string str)
        {
            SecureString secureStr = new SecureString();
            if (str.Length > 0)
            {
                foreach (var c in str.ToCharArray())
                {
                    secureStr.AppendChar(c);
                }
            }
            return secureStr;
        }

        /// <summary>
        /// The key is the 32-byte SHA-256 of the UTF-8 key string, which selects AES-256, and the
        /// IV is its 16-byte MD5, matching the AES block size. Because both come only from
        /// cryptoKey, AESDecrypt rebuilds them from the same string and no IV travels with the
        /// data. The provider's default mode and padding apply, and any failure is logged and
        /// returns an empty array.
        /// </summary>
        public static byte[] AESEncrypt(byte[] source, string cryptoKey)
        {
            byte[] result = new byte[0];

            try
            {
                AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                byte[] keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                byte[] ivBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                AES.Key = keyBytes;
                AES.IV = ivBytes;

                using (MemoryStream memStream = new MemoryStream())
                {
                    using (CryptoStream crypStream = new CryptoStream(memStream, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypStream.Write(source, 0, source.Length);
                        // Writes the final padded block before memStream is read, so the array
                        // holds the complete ciphertext.
                        crypStream.FlushFinalBlock();
                        result = memStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, classname, "[AESEncrypt] Exception");
            }

            return result;
        }

        /// <summary>
        /// Mirrors AESEncrypt with the same key and IV derivation. Input that fails the padding
        /// check throws in FlushFinalBlock, is logged, and gives an empty array.
        /// </summary>
        public static byte[] AESDecrypt(byte[] source, string cryptoKey)
        {
            byte[] result = new byte[0];

            try
            {
                AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                byte[] keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                byte[] ivBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                AES.Key = keyBytes;
                AES.IV = ivBytes;

                using (MemoryStream memStream = new MemoryStream())
                {
                    using (CryptoStream crypStream = new CryptoStream(memStream, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        crypStream.Write(source, 0, source.Length);
                        crypStream.FlushFinalBlock();
                        result = memStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                GaltenoLog.LogCriticalStatic(ex, classname, "[AESDecrypt] Exception");
            }

            return result;
        }
    }
}
