/*
 * Keeps one saved username and password per Windows user under a subkey of HKEY_CURRENT_USER. The
 * password is encrypted with DPAPI in CurrentUser scope and stored as Base64 text. SaveCredentials
 * writes both values, LoadCredentials undoes the Base64 encoding and the encryption,
 * HasCredentials only checks that both values exist, and RemoveCredentials deletes them but keeps
 * the subkey. Only the Windows account that saved the password can decrypt it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BralaRex.Services
{
    /// <summary>
    /// Verwaltet sichere Speicherung und Laden von Zugangsdaten in Windows Registry
    /// </summary>
    public class CredentialManager
    {
        /// <summary>
        /// These names are shared by all four methods; renaming them leaves values saved earlier
        /// unreachable.
        /// </summary>
        private const string REGISTRY_KEY = @"Software\BravofenTelemetry";
        private const string USERNAME_VALUE = "SavedUsername";
        private const string PASSWORD_VALUE = "EncryptedPassword";

        /// <summary>
        /// Speichert Username und verschlüsseltes Password in Registry
        /// </summary>
        public void SaveCredentials(string username, string password)
        {
            // When either argument is null or empty, nothing is written and any pair saved earlier
            // stays in place.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return;
            }

            try
            {
                // Verschlüssele Password mit DPAPI
                var passwordBytes = Encoding.UTF8.GetBytes(password);
                // No extra entropy is passed, so decryption depends only on the current user's
                // DPAPI keys.
                var encryptedBytes = ProtectedData.Protect(passwordBytes, null, DataProtectionScope.CurrentUser);
                // Base64 turns the encrypted bytes into text so they can be stored as a string
                // value.
                var encryptedBase64 = Convert.ToBase64String(encryptedBytes);

                // Speichere in Registry
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    // CreateSubKey also opens an existing subkey, and both values are then
                    // overwritten.
                    if (key != null)
                    {
                        key.SetValue(USERNAME_VALUE, username);
                        key.SetValue(PASSWORD_VALUE, encryptedBase64);
                    }
                }
            }
            catch (Exception)
            {
                // Encryption and registry errors reach the caller, unlike in the other three
                // methods.
                throw;
            }
        }

        /// <summary>
        /// Lädt verschlüsselte Zugangsdaten aus Registry
        /// </summary>
        /// <returns>Tuple mit Username und Password oder (null, null) wenn keine gespeichert sind</returns>
        public (string? username, string? password) LoadCredentials()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key == null)
                    {
                        return (null, null);
                    }

                    var username = key.GetValue(USERNAME_VALUE) as string;
                    var encryptedPassword = key.GetValue(PASSWORD_VALUE) as string;

                    // Both values must be present; a username without a password counts as nothing
                    // saved.
                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(encryptedPassword))
                    {
                        return (null, null);
                    }

                    // Entschlüssele Password
                    var encryptedBytes = Convert.FromBase64String(encryptedPassword);
                    // Throws for data written by another Windows account or for corrupted data;
                    // the catch below turns that into (null, null).
                    var passwordBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                    var password = Encoding.UTF8.GetString(passwordBytes);

                    return (username, password);
                }
            }
            catch (Exception)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Prüft ob Zugangsdaten gespeichert sind
        /// </summary>
        public bool HasCredentials()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key == null)
                        return false;

                    var username = key.GetValue(USERNAME_VALUE) as string;
                    var password = key.GetValue(PASSWORD_VALUE) as string;

                    // Nothing is decrypted here, so this can return true while LoadCredentials
                    // returns (null, null).
                    return !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Löscht gespeicherte Zugangsdaten
        /// </summary>
        public void RemoveCredentials()
        {
            try
            {
                // The key is opened writable because DeleteValue needs write access. Passing false
                // makes a missing value no error, and any other exception is ignored.
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(USERNAME_VALUE, false);
                        key.DeleteValue(PASSWORD_VALUE, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
