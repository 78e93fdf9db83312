using System.Security.Cryptography;
using System.Text;

namespace NorveFen;

/// <summary>
/// AES encryption of a text into Base64. The key and IV are fixed, so the same text always gives
/// the same output and a machine id stays stable.
/// </summary>
public static class Encrypt
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(nameof(NorveFen)));
    private static readonly byte[] IV = MD5.HashData(Key);

    public static string EncryptString(string text)
    {
        using Aes aes = Aes.Create();
        aes.Key = Key;

        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), IV));
    }
}
