using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MFCSAccess.Adapter
{
    internal sealed class SimplerAES
    {
        private static readonly byte[] key = new byte[32];
        private static readonly byte[] vector = new byte[16];

        public string Encrypt(string unencrypted)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(unencrypted)));
        }
        public string Decrypt(string encrypted)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(encrypted)));
        }
        public byte[] Encrypt(byte[] buffer)
        {
            return Transform(buffer, new RijndaelManaged().CreateEncryptor(key, vector));
        }
        public byte[] Decrypt(byte[] buffer)
        {
            return Transform(buffer, new RijndaelManaged().CreateDecryptor(key, vector));
        }
        private byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            using (var stream = new MemoryStream())
            {
                using (var stream2 = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {
                    stream2.Write(buffer, 0, buffer.Length);
                }
                return stream.ToArray();
            }
        }
    }
}
