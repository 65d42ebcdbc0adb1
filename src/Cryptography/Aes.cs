using System.Linq;
using System.Security.Cryptography;

namespace iolib.Cryptography
{
    public static class Aes
    {
        /// <summary>
        /// The 32-byte session key: the SHA-256 of the four parts, concatenated in this order.
        /// </summary>
        public static byte[] GenerateKey(byte[] initData, byte[] secretData, byte[] salt, byte[] defaultSalt)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(initData.Concat(secretData).Concat(salt).Concat(defaultSalt).ToArray());
        }
    }
}
