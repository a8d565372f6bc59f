/*
 * Encrypts a value by serializing it to JSON, using the certificate's RSA modulus bytes as the
 * PBKDF2 password with a fresh random salt, and encrypting the UTF-8 text with the derived AES key
 * in CBC mode under a random IV. The output is Base64 of salt, IV and ciphertext laid end to end.
 * Rebuilding the AES key therefore takes the same key bytes plus the 16-byte salt at the front of
 * the output.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Galdelin.Kiosk.Integration.Api.Encryption
{
    internal class AesEncryptor : IAesEncryptor
    {
        //Can either be 128, 192 or 256. 128 is the size of one block.
        private const int BlockSize = 128;

        //this should be large, it can be 1000
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Sizes both the salt and the IV, so it must stay 16 bytes: a CBC IV has to match the
        /// 128-bit block size, and CreateEncryptor rejects any other length.
        /// </summary>
        private static readonly int SaltSize = 16;

        public string Encrypt<T>(T input, X509Certificate2 certificate)
        {
            string jsonInput = JsonConvert.SerializeObject(input);

            var rsaKey = certificate.GetRSAPublicKey();

            if (rsaKey == null)
            {
                throw new ArgumentNullException($"Certificate {certificate} is expected to have RSA Public Key");
            }

            var parameters = rsaKey.ExportParameters(false);
                
            return Encrypt(jsonInput, parameters.Modulus);
        }

        public string Encrypt(string data, byte[] key)
        {
            byte[] aesKeyIvSalt = GetRandomBytes();
            byte[] initializationVector = GetRandomBytes(); //IVを作ってencryptする。IVはBlockSize毎にランダム化することで暗号化を正しく動作させるそうです
            byte[] dataToEncrypt = Encoding.UTF8.GetBytes(data); //StringをBytesに変換してencryptする。以下Byte[]を直接作ってもいいのですが。

            var rfcPass = new Rfc2898DeriveBytes(key, aesKeyIvSalt, DerivationIterations);
            // The derived key is one eighth of the key length, so key.Length must be 128, 192 or
            // 256 bytes to give a legal AES key. For example, a 2048-bit modulus is 256 bytes,
            // which yields a 32-byte AES-256 key.
            byte[] keyAesEncryption = rfcPass.GetBytes(key.Length / 8); //Rfc2898DeriveBytesは内部でSaltを使いPBKDF2::HMACSHA1を作っているので
                                                                        //AES Keyの値にRandomness&repeatabilityが備わる。
                                                                        //よって開封する側はこのSaltさえ持っていればkeyの複製ができる。

            using RijndaelManaged rijndaelManaged = new()
            {
                BlockSize = BlockSize,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
            };

            using var encryptor = rijndaelManaged.CreateEncryptor(
                keyAesEncryption,
                initializationVector);

            using var ms = new MemoryStream();
            // The CryptoStream must be disposed before ms.ToArray is called, because disposing
            // writes the final PKCS7-padded block; reading earlier would drop it.
            using (var cs = new CryptoStream(
                ms,
                encryptor,
                CryptoStreamMode.Write))
            {
                cs.Write(dataToEncrypt);
            }

            byte[] encryptedDataBulk = ms.ToArray();

            // The layout is bytes 0 to 15 salt, 16 to 31 IV, then ciphertext, which a decryptor
            // must split in that order.
            byte[] encryptedDataFull = aesKeyIvSalt
                .Concat(initializationVector)
                .Concat(encryptedDataBulk)
                .ToArray();

            return Convert.ToBase64String(encryptedDataFull);
        }

        private static byte[] GetRandomBytes()
        {
            byte[] bytes = new byte[SaltSize];
            using var rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            return bytes;
        }
    }
}
