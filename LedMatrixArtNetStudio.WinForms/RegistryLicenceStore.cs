/*
 * Saves and loads a licence key as a binary registry value under the current user, protected with
 * Windows DPAPI in current-user scope plus a fixed entropy, so only the same Windows account can
 * read it back. Both directions cap the key at 255 UTF-8 bytes and zero the plaintext buffer
 * afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LedMatrixArtNetStudio.WinForms;

/// <summary>Licenckulcs tárolása a Windows-fiók hatáskörű titkosított registrykulcsában.</summary>
public sealed class RegistryLicenceStore
{
    public const string RegistryPath = @"Software\CalriVia\LedMatrixArtNetStudio.Licensing";
    private const string ValueName = "EncryptedKey";
    private readonly string registryPath;
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("CalriVia/LedMatrixArtNetStudio/Licence/v1");

    public RegistryLicenceStore() : this(RegistryPath)
    {
    }

    /// <summary>
    /// Lets a different registry path be used instead of the default.
    /// </summary>
    internal RegistryLicenceStore(string registryPath) => this.registryPath = registryPath;

    public string? Load()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(registryPath);
        object? value = key?.GetValue(ValueName);
        // A missing key or value means no licence is stored and yields null, not an error.
        if (value is null) return null;
        if (value is not byte[] encrypted || encrypted.Length == 0)
        {
            throw new CryptographicException("Sérült licencadat.");
        }

        byte[] plain = ProtectedData.Unprotect(encrypted, Entropy,
            DataProtectionScope.CurrentUser);
        try
        {
            // Strict decoding throws on invalid UTF-8 instead of silently substituting characters.
            string text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(plain);
            if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > 255)
            {
                throw new CryptographicException("Sérült licencadat.");
            }
            return text;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Üres licenckulcs.", nameof(key));
        byte[] plain = Encoding.UTF8.GetBytes(key.Trim());
        try
        {
            // Measured in bytes after trimming: a key of 200 two-byte characters is 400 bytes and
            // is rejected.
            if (plain.Length > 255) throw new ArgumentException("Túl hosszú licenckulcs.", nameof(key));
            byte[] encrypted = ProtectedData.Protect(plain, Entropy,
                DataProtectionScope.CurrentUser);
            using RegistryKey registry = Registry.CurrentUser.CreateSubKey(registryPath, true);
            registry.SetValue(ValueName, encrypted, RegistryValueKind.Binary);
            registry.Flush();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
