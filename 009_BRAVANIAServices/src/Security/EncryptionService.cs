/*
 * Encrypts settings with AES-256 in CBC mode and reads cloud-storage credentials back from an
 * encrypted resource. EncryptAppSettings writes a random 16-byte IV followed by the ciphertext.
 * DecryptAppSettings finds a resource with that layout in the entry assembly, splits off the IV,
 * decrypts the rest and copies the AWS entries into the caller's model. Both directions share the
 * key fixed in _key at construction, while EncryptFile and DecryptFile form a separate pair keyed
 * by a caller-supplied string.
 */
using Microsoft.Extensions.Configuration;
using BRAVANIA.Common.Logger;
using BRAVANIA.Services.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace BRAVANIA.Services.Security
{
    public class EncryptionService : IEncryptionService
    {
        private byte[] _key;
        private readonly string kString = "00000000-0000-0000-0000-0000-KEY";

        /// <summary>
        /// The key is the UTF-8 bytes of the string, so its length counts bytes rather than
        /// characters. Any length other than 32 bytes throws, and because the class is registered
        /// as a singleton, that failure appears when it is first resolved.
        /// </summary>
        public EncryptionService()
        {
            _key = System.Text.Encoding.UTF8.GetBytes(kString);
            if (_key.Length != 32)
            {
                throw new ArgumentException("[EncryptionHelper] Key must be 32 bytes (256 bits) for AES-256.");
            }
        }

        /// <summary>
        /// Returns true only when reading, encrypting and writing all succeed; any exception, such
        /// as a missing input file, is written to the console and gives false.
        /// </summary>
        public bool EncryptAppSettings(string app_settings_file, string enc_app_settings_file)
        {
            bool isEncrypted = false;

            try
            {
                string appsettingsContent = File.ReadAllText(app_settings_file);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = _key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    // A fresh IV per call makes repeated encryptions of the same settings differ;
                    // the IV is stored in plain form ahead of the ciphertext so decryption can
                    // recover it.
                    aes.GenerateIV();
                    byte[] iv = aes.IV;

                    using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, iv))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.Write(iv, 0, iv.Length);
                            using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                            {
                                using (StreamWriter writer = new StreamWriter(cs))
                                {
                                    writer.Write(appsettingsContent);
                                }
                            }
                            // ToArray comes after the writer and CryptoStream are disposed,
                            // because disposal flushes the final padded block; reading earlier
                            // would lose that block.
                            byte[] encryptedContent = ms.ToArray();
                            File.WriteAllBytes(enc_app_settings_file, encryptedContent);
                        }
                    }
                }

                isEncrypted = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EncryptionHelper] Error: " + ex.Message);
                isEncrypted = false;
            }

            return isEncrypted;
        }

        /// <summary>
        /// When the resource is missing or cannot be decrypted, the JSON is empty and the model is
        /// left unchanged, which TransferLogsAsync detects as an empty secret key.
        /// </summary>
        public void DecryptAppSettings(string enc_app_settings_file, AmazonS3Model amazonS3Model)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string jsonContent = DecryptEmbeddedResource(entryAssembly, enc_app_settings_file);

            if (!string.IsNullOrWhiteSpace(jsonContent))
            {
                using (var memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonContent)))
                {
                    IConfigurationRoot configuration = new ConfigurationBuilder()
                        .AddJsonStream(memoryStream)
                        .Build();

                    // Colon keys read nested JSON, so AWS:AccessKey is the AccessKey entry inside
                    // an AWS object; a missing entry yields null.
                    amazonS3Model.AwsAccessKey = configuration["AWS:AccessKey"];
                    amazonS3Model.AwsSecretKey = configuration["AWS:SecretKey"];
                    amazonS3Model.AwsRegion = configuration["AWS:Region"];
                    amazonS3Model.AwsBucketName = configuration["AWS:BucketName"];
                }
            }
        }

        /// <summary>
        /// Uses the UTF-8 bytes of aKey as both key and IV. The IV must be exactly 16 bytes, so
        /// only a string that encodes to 16 bytes works, and any other throws and is logged. Errors
        /// are swallowed, so callers get no failure signal.
        /// </summary>
        public void EncryptFile(string anInputFile, string anOutputFile, string aKey)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    byte[] key = System.Text.Encoding.UTF8.GetBytes(aKey);
                    byte[] iv = System.Text.Encoding.UTF8.GetBytes(aKey);
                    using (var fsOut = new FileStream(anOutputFile, FileMode.Create))
                    using (var encryptor = aes.CreateEncryptor(key, iv))
                    using (var cs = new CryptoStream(fsOut, encryptor, CryptoStreamMode.Write))
                    using (var fsIn = new FileStream(anInputFile, FileMode.Open))
                    {
                        int data;
                        // ReadByte returns -1 only at end of stream, which is why the value is
                        // held in an int before narrowing to a byte.
                        while ((data = fsIn.ReadByte()) != -1)
                        {
                            cs.WriteByte((byte)data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("FileEncrypter | EncryptFile", ex);
            }
        }

        /// <summary>
        /// Needs the same string that was used to encrypt. A wrong key usually fails on the padding
        /// check at the end, which is logged, and bytes already written stay in the output file.
        /// </summary>
        public void DecryptFile(string anInputFile, string anOutputFile, string aKey)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    byte[] key = System.Text.Encoding.UTF8.GetBytes(aKey);
                    byte[] iv = System.Text.Encoding.UTF8.GetBytes(aKey);
                    using (var fsIn = new FileStream(anInputFile, FileMode.Open))
                    using (var fsOut = new FileStream(anOutputFile, FileMode.Create))
                    using (var decryptor = aes.CreateDecryptor(key, iv))
                    using (var cs = new CryptoStream(fsIn, decryptor, CryptoStreamMode.Read))
                    {
                        int data;
                        while ((data = cs.ReadByte()) != -1)
                        {
                            fsOut.WriteByte((byte)data);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Error("FileEncrypter | DecryptFile", ex);
            }
        }

        private string DecryptEmbeddedResource(Assembly assembly, string enc_app_settings_file)
        {
            string jsonContent = string.Empty;
            try
            {
                // Resource names carry a namespace and folder prefix, so the match is on the
                // ending, ignoring case; with several matches, the first one listed wins.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(enc_app_settings_file, StringComparison.OrdinalIgnoreCase));

                if (resourceName == null)
                {
                    return string.Empty;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return string.Empty;
                    }

                    byte[] encryptedContent = new byte[stream.Length];
                    stream.Read(encryptedContent, 0, encryptedContent.Length);

                    jsonContent = DecryptAppSettings(encryptedContent);
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("EncryptionHelper | DecryptEmbeddedResource", ex);
            }

            return jsonContent;
        }

        /// <summary>
        /// Reverses EncryptAppSettings with the shared key: the first 16 bytes are the IV and the
        /// rest is ciphertext. A wrong key or damaged data is logged at debug level and yields an
        /// empty string instead of an exception.
        /// </summary>
        private string DecryptAppSettings(byte[] encryptedContent)
        {
            string decryptedContent = string.Empty;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (MemoryStream ms = new MemoryStream(encryptedContent))
                    {
                        byte[] iv = new byte[16];
                        // Reading the IV advances the stream, so the CryptoStream that wraps it
                        // starts at the first ciphertext byte.
                        ms.Read(iv, 0, iv.Length);
                        aes.IV = iv;

                        using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                        using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        using (StreamReader reader = new StreamReader(cs))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BRAVANIALogger.Debug("EncryptionHelper | DecryptAppSettings", ex);
            }

            return decryptedContent;
        }
    }
}
