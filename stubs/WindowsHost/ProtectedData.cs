// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into BralaRex only
// where the build is not on Windows. It encrypts with AES-GCM under a key of the current user's, made
// on first use and kept beside the registry stand-in's store, readable by the user alone; damaged data
// or data protected under another key fails with a CryptographicException.
namespace System.Security.Cryptography
{
    internal enum DataProtectionScope { CurrentUser }

    internal static class ProtectedData
    {
        private const int NonceSize = 12, TagSize = 16;

        /// <summary>
        /// Gives nonce, tag and ciphertext; the optional entropy must be given again to unprotect.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] UserKey()
        {
            var path = Path.Combine(Microsoft.Win32.Registry.StoreFolder, "dpapi.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Microsoft.Win32.Registry.StoreFolder);
                using var file = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                file.Write(RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }
    }
}
