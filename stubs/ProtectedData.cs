/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into both
 * programs where the OS is not Windows. It really encrypts: AES-256-CBC with a random IV, then an
 * HMAC-SHA256 over IV and ciphertext, under a per-machine key file that the first call creates in
 * the common application data folder. Every process on the machine reads the same key, as with
 * DPAPI's LocalMachine scope, and data made under another key fails to unprotect.
 */
using System.IO;
using System.Linq;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int IvLength = 16;
    private const int TagLength = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = MachineKey();
        using var aes = Aes.Create();
        aes.Key = key.Take(32).ToArray();
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var body = aes.IV.Concat(encryptor.TransformFinalBlock(userData, 0, userData.Length)).ToArray();
        return body.Concat(Tag(key, body, optionalEntropy)).ToArray();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = MachineKey();
        if (encryptedData.Length < IvLength + TagLength + 16)
        {
            throw new CryptographicException("The data is too short to be protected data.");
        }

        var body = encryptedData.Take(encryptedData.Length - TagLength).ToArray();
        var tag = encryptedData.Skip(body.Length).ToArray();
        var expected = Tag(key, body, optionalEntropy);
        if (!tag.SequenceEqual(expected))
        {
            throw new CryptographicException("The data was not protected under this machine's key.");
        }

        using var aes = Aes.Create();
        aes.Key = key.Take(32).ToArray();
        aes.IV = body.Take(IvLength).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(body, IvLength, body.Length - IvLength);
    }

    private static byte[] Tag(byte[] key, byte[] body, byte[]? entropy)
    {
        using var hmac = new HMACSHA256(key.Skip(32).ToArray());
        return hmac.ComputeHash(body.Concat(entropy ?? new byte[0]).ToArray());
    }

    /// <summary>
    /// 64 random bytes: the first half encrypts, the second half signs. CreateNew lets only one
    /// process write the file, and a process that loses that race reads the winner's key.
    /// </summary>
    private static byte[] MachineKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dpapi-stand-in", "machine.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = new byte[64];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                stream.Write(key, 0, key.Length);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }

        return File.ReadAllBytes(path);
    }
}
