using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Sign.Common
{
    public static class SymmetricEncrypyHelper
    {
        /// <summary>
        /// AES-256-CBC加密，密钥为密码(可为空)的SHA256
        /// </summary>
        /// <param name="data">明文</param>
        /// <param name="password">密码</param>
        /// <param name="randomIV">true:随机IV写在密文前；false:IV为零</param>
        public static byte[] AesEncrypt(byte[] data, string password, bool randomIV)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The 32-byte SHA-256 of the UTF-8 password selects AES-256. A null password is
                // treated as "".
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                if (randomIV) aes.GenerateIV(); else aes.IV = new byte[16];
                using (var ms = new MemoryStream())
                {
                    // With randomIV, the output starts with the 16-byte IV and the ciphertext
                    // follows, so decryption must read the IV first. Otherwise the output is
                    // ciphertext only.
                    if (randomIV) ms.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block before ToArray is
                    // called.
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
        }
    }
}
