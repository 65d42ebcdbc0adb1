using System.Security.Cryptography;

namespace iolib.Cryptography
{
    /// <summary>
    /// The session's AES state: the shared secret and default salt, the init data sent to the
    /// device (also the IV) and the key derived from them.
    /// </summary>
    public static class CyvotroAes
    {
        public static byte[] AesKey { get; set; }
        public static byte[] AesInitData { get; set; }
        public static byte[] AesSecretData { get; set; }
        public static byte[] AesDefaultSalt { get; set; }

        public static void Init(byte[] key, byte[] defaultSalt)
        {
            AesSecretData = key;
            AesDefaultSalt = defaultSalt;

            var initData = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(initData);
            AesInitData = initData;
        }
    }
}
