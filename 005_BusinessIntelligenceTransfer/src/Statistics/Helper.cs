/*
 * Small helpers for hashing, serial-keyed AES and two-digit checksums. ShaComputeHash turns
 * trimmed text into an uppercase hex SHA-256 digest and converts hex text back to bytes.
 * AesDesktopEncryptDecrypt derives both its key and its IV from the serial number's UTF-8 bytes on
 * every call, so the same serial always gives the same cipher. SimpleCheckSum splits a
 * two-character hex prefix from its payload and checks it against the byte sum.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BusinessIntelligenceTransfer.Statistics
{
    // only for wireless label, compute hash to generate new uuid
    public class ShaComputeHash : IDisposable
    {
        private string _outHash = string.Empty;
        private SHA256 _sha256;

        /// <summary>
        /// Returns an empty string for null or empty input or on any error. Otherwise it returns 64
        /// uppercase hex characters, because BitConverter's "AB-CD" form has its dashes stripped.
        /// </summary>
        public string ComputeHash(string hashSource)
        {
            if (string.IsNullOrEmpty(hashSource))
            {
                return string.Empty;
            }

            try
            {
                // Leading and trailing whitespace is removed first, so " x " and "x" hash the
                // same.
                string trimmedHashSource = hashSource.Trim();
                byte[] data = Encoding.UTF8.GetBytes(trimmedHashSource);
                // A new SHA256 instance is created on every call and kept in the field.
                _sha256 = SHA256.Create();
                _outHash = BitConverter.ToString(_sha256.ComputeHash(data)).Replace("-", "");
            }
            catch (Exception)
            {
                _outHash = string.Empty;
            }

            return _outHash;
        }

        /// <summary>
        /// Each pair of characters becomes one byte, so "0aFF" gives {0x0A, 0xFF}. Null, empty,
        /// odd-length or non-hex input returns null. With odd length, the last Substring reads past
        /// the end and throws, and that exception is caught.
        /// </summary>
        public byte[] HexStringToByteArray(string hexSource)
        {
            if (string.IsNullOrEmpty(hexSource))
            {
                return null;
            }

            var outBytes = new byte[hexSource.Length / 2];
            try
            {
                for (int index = 0; index < hexSource.Length; index += 2)
                {
                    outBytes[index / 2] = Convert.ToByte(hexSource.Substring(index, 2), 16);
                }
            }
            catch (Exception)
            {
                return null;
            }

            return outBytes;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    // provide basic api to decrypt/encrypt during parser/write abi
    internal sealed class AesDesktopEncryptDecrypt : IDisposable
    {
        private byte[] _sKey;
        private byte[] IV;
        private readonly int keyLength = 16;

        /// <summary>
        /// Encoding.UTF8.GetBytes throws on a null serial number. An empty one leads to a divide by
        /// zero in GenerateInternalKeyAndIV, which Encrypt and Decrypt catch, so both then return
        /// "".
        /// </summary>
        public AesDesktopEncryptDecrypt(string serialNumber)
        {
            _sKey = Encoding.UTF8.GetBytes(serialNumber);
        }

        /// <summary>
        /// Returns Base64 ciphertext followed by a space and CRLF, so each call yields one text
        /// line. Returns "" for empty input or on any error.
        /// </summary>
        public string Encrypt(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }

            try
            {
                using (var aes = new AesCryptoServiceProvider())
                {
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = GenerateInternalKeyAndIV();
                    aes.IV = IV;

                    using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                    {
                        var data = Encoding.UTF8.GetBytes(source);
                        return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length)) + " \r\n";
                    }
                }
            }
            catch (Exception)
            {

            }

            return "";
        }

        /// <summary>
        /// Convert.FromBase64String ignores whitespace, so a line produced by Encrypt can be passed
        /// back with its trailing space and CRLF. Any error, such as bad Base64 or wrong padding,
        /// returns "".
        /// </summary>
        public string Decrypt(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }

            var result = "";

            try
            {
                using (var aes = new System.Security.Cryptography.AesCryptoServiceProvider())
                {
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = GenerateInternalKeyAndIV();
                    aes.IV = IV;

                    using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    {
                        using (var msDecrypt = new System.IO.MemoryStream(Convert.FromBase64String(source)))
                        {
                            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                using (var srDecrypt = new System.IO.StreamReader(csDecrypt))
                                {
                                    result = srDecrypt.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = "";
            }

            return result;
        }

        /// <summary>
        /// Also sets the IV field as a side effect, which is why both callers assign aes.IV only
        /// after this call. The IV is the first 16 serial bytes, or the serial repeated to fill 16
        /// bytes. For example, "ABC" gives ABCABCABCABCABCA.
        /// </summary>
        private byte[] GenerateInternalKeyAndIV()
        {
            IV = new byte[keyLength];
            var finalKey = new byte[keyLength * 2];

            if (_sKey.Length >= keyLength)
            {
                Array.Copy(_sKey, IV, keyLength);
            }
            else
            {
                for (int i = 0; i < keyLength; i++)
                {
                    IV[i] = _sKey[i % _sKey.Length];
                }
            }

            Array.Copy(IV, finalKey, keyLength);

            // The second copy starts at index 15, not 16. The 32-byte key therefore holds
            // IV[0..14] at positions 0–14 and IV[0..15] at positions 15–30, and position 31 stays
            // zero.
            Array.Copy(IV, 0, finalKey, keyLength - 1, keyLength);

            return finalKey;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    //copy the simplecheckSum for BI C# server to validate
    //This had been tested during NB spec stage.
    internal sealed class SimpleCheckSum
    {
        private string CalculateChecksum(string dataToCalculate)
        {
            // Non-ASCII characters are encoded as '?', which is 63.
            var byteToCalculate = System.Text.Encoding.ASCII.GetBytes(dataToCalculate);
            int checksum = 0;
            foreach (var chInt in byteToCalculate)
            {
                checksum += chInt;
            }
            // Keeps the byte sum modulo 256 and formats it as two uppercase hex digits. For
            // example, "AB" gives 65 + 66 = 131 = 0x83, which is "83".
            checksum &= 0xff;
            return checksum.ToString("X2");
        }

        //Extract string and check
        public bool ValidateCheckSumString(string sourceStr, out string outStr)
        {
            // Precondition: sourceStr must be at least two characters long, or Substring throws.
            // The expected layout is the checksum first, then the payload, as in "83AB".
            string payload = sourceStr.Substring(2);
            string payloadChecksum = sourceStr.Substring(0, 2);
            var compare = CalculateChecksum(payload);
            if (payloadChecksum != compare)
            {
                outStr = "Unknown";
                return false;
            }
            else
            {
                outStr = payload;
                return true;
            }
        }
    }
}
