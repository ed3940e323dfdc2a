// Stand-in for Windows' data protection (System.Security.Cryptography.ProtectedData), which only
// Windows has: builds for other systems compile this file instead of the package. It encrypts for
// real, with AES-GCM under a key kept in a file that only this user can read.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static string KeyFile => IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create), "protected-data.key");

    // The key is made at the first use; only its owner may read it, as Windows ties the key to the user.
    static byte[] Key()
    {
        if (IO.File.Exists(KeyFile)) return IO.File.ReadAllBytes(KeyFile);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var f = new IO.FileStream(KeyFile, new IO.FileStreamOptions { Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write,
            UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite }))
            f.Write(key);
        return key;
    }

    // Nonce, tag, then the encrypted bytes; the entropy is bound in as associated data.
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var box = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(box.AsSpan(0, 12), userData, box.AsSpan(28), box.AsSpan(12, 16), optionalEntropy);
        return box;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("the data is not protected");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
