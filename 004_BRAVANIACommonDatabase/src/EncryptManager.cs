/*
 * Encrypts the device passwords and licence fields stored in the database: AES with
 * Global.SHARED_KEY, a random IV in front of the ciphertext, Base64 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace BRAVANIA.Common.Database
{
    public static class EncryptManager
    {
        public static string EncryptString(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Global.SHARED_KEY);
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray());
        }

        public static string DecryptString(string cipherText)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Global.SHARED_KEY);
            byte[] data = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}
