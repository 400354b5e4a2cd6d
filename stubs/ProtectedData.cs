// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows: only what
// Settings calls. Data is sealed with AES-GCM under a random 256-bit key kept in a file in the
// user's home that only the user can read, so only the same user gets it back.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static string KeyPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".protecteddata.key");

    /// <summary>The key is made on first use with Unix mode 600.</summary>
    static byte[] Key()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        using var fs = new FileStream(KeyPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        fs.Write(key);
        return key;
    }

    /// <summary>Output is nonce, tag, then ciphertext; the entropy is bound as associated data.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var out_ = new byte[NonceSize + TagSize + userData.Length];
        var nonce = out_.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, out_.AsSpan(NonceSize + TagSize), out_.AsSpan(NonceSize, TagSize), optionalEntropy);
        return out_;
    }

    /// <summary>Throws CryptographicException when the data was tampered with or sealed under another key.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Protected data is too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }
}
