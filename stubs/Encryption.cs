// Stand-in for the maker's Pacsgear.Lib.Encryption: AES file decryptors,
// written here from what QCImage calls; not the maker's code.
using System;

namespace Pacsgear.Lib.Encryption
{
    public class FIPSAESDecryptor
    {
        private readonly string password;

        public FIPSAESDecryptor(string password)
        {
            this.password = password;
        }

        public byte[] DecryptFile(string path) { throw new NotImplementedException("#9"); }
    }

    public static class AESDecryptor
    {
        public static byte[] DecryptFile(string path, string password) { throw new NotImplementedException("#9"); }
    }
}
