using System;
using System.Security.Cryptography;
using System.Text;

namespace Galsanex.Wpf.Licensing;

/// <summary>
/// The cipher of the unlock-code check: text to Base64 cipher text and back (AES). The product's key
/// is not part of these sources: each instance makes its own key, so no unlock code can be made for
/// it and the check keeps refusing.
/// </summary>
public class CryptoSharp
{
    private readonly Aes _aes = Aes.Create();

    public string Encrypt(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(_aes.EncryptCbc(plain, _aes.IV));
    }

    public string Decrypt(string cipherText)
    {
        var cipher = Convert.FromBase64String(cipherText);
        return Encoding.UTF8.GetString(_aes.DecryptCbc(cipher, _aes.IV));
    }
}
