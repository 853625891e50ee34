using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Keeps the user's saved lists and password unreadable in the settings file: AES with a random IV
/// written before the cipher text, the whole as Base64 text.
/// </summary>
internal static class Encryptor
{
    private static readonly byte[] key = Rfc2898DeriveBytes.Pbkdf2("ZalnoNex settings", Encoding.UTF8.GetBytes("ZalnoNex.SettingValues"), 10000, HashAlgorithmName.SHA256, 32);

    public static string Encrypt(string text)
    {
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }
    }

    public static string Decrypt(string encrypted)
    {
        var bytes = Convert.FromBase64String(encrypted);
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }
    }
}
