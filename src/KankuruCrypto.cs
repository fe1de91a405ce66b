/*
 * Encrypts and decrypts strings with a fixed passphrase, packing everything needed for decryption
 * into one Base64 string. Encrypt draws a fresh random 32-byte salt and 32-byte IV and derives a
 * 32-byte key from the passphrase and salt with PBKDF2 at 1000 iterations. It then encrypts the
 * UTF-8 bytes with Rijndael in CBC mode with PKCS7 padding and a 256-bit block, and writes salt,
 * IV and ciphertext in that order. Decrypt splits the same layout apart and repeats the key
 * derivation, so both methods must keep the same sizes, settings and passphrase.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace QuaviTro
{
    public static class KankuruCrypto
    {
        /// <summary>
        /// This is the size in bits of the key, salt, IV and Rijndael block alike. Keysize / 8 = 32
        /// bytes is the length of each slice of the packed output.
        /// </summary>
        private const int Keysize = 256;
        private const int DerivationIterations = 1000;
        /// <summary>
        /// Changing this makes strings encrypted earlier decrypt with a different key.
        /// </summary>
        private const string PassPhrase = "<PASSPHRASE_PLACEHOLDER>";

        public static string Encrypt(string plainText)
        {
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(PassPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block means the IV must be 32 bytes, which matches the random IV
                    // above. This is Rijndael rather than standard AES, whose block is fixed at
                    // 128 bits.
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the last padded block, so reading
                                // memoryStream before it would miss that block. A 5-byte input
                                // pads to 32 bytes of ciphertext, giving 32 + 32 + 32 = 96 bytes,
                                // or 128 Base64 characters. An empty string still gives one
                                // 32-byte padding block.
                                cryptoStream.FlushFinalBlock();
                                var cipherTextBytes = saltStringBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Offsets follow Encrypt's layout: bytes 0-31 are the salt, 32-63 the IV and the rest
            // the ciphertext. Invalid Base64 throws FormatException before any decryption starts.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();
            using (var password = new Rfc2898DeriveBytes(PassPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Plaintext is never longer than its padded ciphertext, so this
                                // buffer is large enough. Only decryptedByteCount bytes are turned
                                // back into text.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[Keysize / 8];
            // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }
}
