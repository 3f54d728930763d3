// Stand-in for the maker's Pacsgear.Lib.Encryption: AES file decryptors,
// written here from what QCImage calls; not the maker's code.
//
// File formats (AES-CBC with PKCS#7 padding, then an HMAC of all the bytes before it):
//   FIPSAESDecryptor: "PGFIPS01" | salt (16) | IV (16) | ciphertext | HMAC-SHA256 (32)
//     PBKDF2-HMAC-SHA256, 10000 iterations, 64 bytes: AES-256 key (32), HMAC key (32)
//   AESDecryptor:     "PGAES001" | salt (8)  | IV (16) | ciphertext | HMAC-SHA1 (20)
//     PBKDF2-HMAC-SHA1, 1000 iterations, 36 bytes: AES-128 key (16), HMAC key (20)
// The other format or a wrong password throws CryptographicException.
// tests/fixtures/encrypt.sh makes such files with openssl.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pacsgear.Lib.Encryption
{
    public class FIPSAESDecryptor
    {
        private readonly string password;

        public FIPSAESDecryptor(string password)
        {
            this.password = password;
        }

        public byte[] DecryptFile(string path)
        {
            return AESFile.Decrypt(path, password, "PGFIPS01", 16, 32, 10000, HashAlgorithmName.SHA256, new HMACSHA256(), new AesCryptoServiceProvider());
        }
    }

    public static class AESDecryptor
    {
        public static byte[] DecryptFile(string path, string password)
        {
            return AESFile.Decrypt(path, password, "PGAES001", 8, 16, 1000, HashAlgorithmName.SHA1, new HMACSHA1(), new RijndaelManaged());
        }
    }

    internal static class AESFile
    {
        internal static byte[] Decrypt(string path, string password, string magic, int saltLength, int keyLength, int iterations,
            HashAlgorithmName hash, HMAC hmac, SymmetricAlgorithm aes)
        {
            byte[] data = File.ReadAllBytes(path);
            int macLength = hmac.HashSize / 8, start = magic.Length + saltLength + 16, end = data.Length - macLength;
            if (end < start || Encoding.ASCII.GetString(data, 0, magic.Length) != magic)
                throw new CryptographicException(path + " is not a " + magic + " file");
            byte[] salt = data.Skip(magic.Length).Take(saltLength).ToArray();
            byte[] keys = new Rfc2898DeriveBytes(password, salt, iterations, hash).GetBytes(keyLength + macLength);
            hmac.Key = keys.Skip(keyLength).ToArray();
            if (!hmac.ComputeHash(data, 0, end).SequenceEqual(data.Skip(end)))
                throw new CryptographicException("Wrong password for " + path);
            aes.Key = keys.Take(keyLength).ToArray();
            aes.IV = data.Skip(start - 16).Take(16).ToArray();
            using (ICryptoTransform t = aes.CreateDecryptor())
                return t.TransformFinalBlock(data, start, end - start);
        }
    }
}
