/*
 * Encrypts text under a pass phrase and decrypts it again. Both directions share DeriveKeys, which
 * turns the phrase and a salt into the AES key (set on the Aes object) and the HMAC key
 * (returned). EncryptAES draws the salt at random. DecryptAES reads the salt back from the front
 * of its input, so the same phrase rebuilds the same keys. It checks the tag before it decrypts.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex.Encryption
{
    /// <summary>
    /// AES-256 encryption of text under a pass phrase: base64 of salt, IV, cipher text and an
    /// HMAC-SHA256 tag, so that a key that does not fit is told apart from one that does.
    /// </summary>
    public static class stStringCrypt
    {
        /// <summary>
        /// These sizes fix the byte layout. For example, a 5-byte text pads to one 16-byte block,
        /// giving 16 + 16 + 16 + 32 = 80 bytes, which is 108 base64 characters. Changing any
        /// constant, the iteration count included, makes strings written before the change come
        /// back as null.
        /// </summary>
        const int SaltSize = 16, IvSize = 16, TagSize = 32, Iterations = 1000;

        public static string EncryptAES(string text, string key)
        {
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (var aes = Aes.Create())
            {
                // DeriveKeys sets aes.Key as a side effect, so it has to run before
                // CreateEncryptor.
                var macKey = DeriveKeys(aes, key, salt);
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                using (var encryptor = aes.CreateEncryptor())
                {
                    // The tag covers the salt and the IV as well as the cipher text, so a change
                    // to any of them fails the check in DecryptAES.
                    var body = salt.Concat(aes.IV).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    using (var hmac = new HMACSHA256(macKey))
                        return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
        }

        /// <summary>
        /// The text, or null when the key does not open it.
        /// </summary>
        public static string DecryptAES(string text, string key)
        {
            try
            {
                var data = Convert.FromBase64String(text);
                // The body is all but the last 32 bytes. Input shorter than that ends in null,
                // either through the tag check or through the catch.
                var body = data.Take(data.Length - TagSize).ToArray();
                using (var aes = Aes.Create())
                {
                    var macKey = DeriveKeys(aes, key, body.Take(SaltSize).ToArray());
                    using (var hmac = new HMACSHA256(macKey))
                        if (!hmac.ComputeHash(body).SequenceEqual(data.Skip(body.Length)))
                            return null;
                    // The IV is bytes 16 to 31 of the body, and the cipher text starts at byte 32.
                    aes.IV = body.Skip(SaltSize).Take(IvSize).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, SaltSize + IvSize, body.Length - SaltSize - IvSize));
                }
            }
            catch (Exception)
            {
                // Bad base64, bad lengths and other failures give null, the same answer as a wrong
                // key.
                return null;
            }
        }

        /// <summary>
        /// The first 32 bytes of the PBKDF2 output become the AES-256 key and the next 32 become
        /// the HMAC key. Swapping these two reads would make every earlier string unreadable.
        /// </summary>
        static byte[] DeriveKeys(Aes aes, string key, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(key, salt, Iterations))
            {
                aes.Key = kdf.GetBytes(32);
                return kdf.GetBytes(32);
            }
        }
    }
}
