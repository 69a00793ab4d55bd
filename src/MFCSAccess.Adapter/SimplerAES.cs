/*
 * Encrypts and decrypts strings and byte arrays with Rijndael using its default 16-byte block,
 * wrapping strings in UTF-8 and Base64. New output is the marker byte 1, then a fresh 16-byte IV,
 * then the ciphertext under a 32-byte key from a file. Decrypt tells the two formats apart by
 * length alone: the older form is always a multiple of 16, while the new one is 17 plus a multiple
 * of 16.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MFCSAccess.Adapter
{
    internal sealed class SimplerAES
    {
        // Strings written with the former fixed all-zero key and IV (a multiple of 16 bytes) are still read;
        // new ones are a marker byte, a random IV and the text encrypted with the key kept in a file beside the configuration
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
            // Reading IV from a new instance makes it generate a random IV, so each call gets its
            // own.
            byte[] iv = new RijndaelManaged().IV;
            return new byte[] { 1 }.Concat(iv).Concat(Transform(buffer, new RijndaelManaged().CreateEncryptor(LoadOrCreateKey(), iv))).ToArray();
        }
        public byte[] Decrypt(byte[] buffer)
        {
            // A 5-byte text in the new form gives 1 + 16 + 16 = 33 bytes, and 33 % 16 = 1, so this
            // length test never matches new output.
            if (buffer.Length % 16 == 0)
                return Transform(buffer, new RijndaelManaged().CreateDecryptor(key, vector));
            // Byte 0 is the marker, bytes 1 to 16 are the IV, and the ciphertext starts at 17.
            return Transform(buffer.Skip(17).ToArray(), new RijndaelManaged().CreateDecryptor(LoadOrCreateKey(), buffer.Skip(1).Take(16).ToArray()));
        }
        private static byte[] LoadOrCreateKey()
        {
            // The file is created on first use and then reused, so later runs can still read what
            // earlier ones wrote; its length is not checked here.
            string path = Misc.GetFilePath("MFCSAccessSimApi.key");
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            byte[] created = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(created);
            File.WriteAllBytes(path, created);
            return created;
        }
        private byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            using (var stream = new MemoryStream())
            {
                // Disposing the CryptoStream writes the final padded block before ToArray reads
                // the buffer; ToArray still works after the MemoryStream is closed with it.
                using (var cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(buffer, 0, buffer.Length);
                }
                return stream.ToArray();
            }
        }
    }
}
