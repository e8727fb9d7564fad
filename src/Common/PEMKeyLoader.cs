using System.Security.Cryptography;

namespace Sellerix.Purchases.Common.Common;

public static class PEMKeyLoader
{
    /// <summary>
    /// Loads an RSA public key given as base64 of its SubjectPublicKeyInfo, with or without the
    /// PEM armour lines.
    /// </summary>
    public static RSACryptoServiceProvider CryptoServiceProviderFromPublicKeyInfo(string publicKeyInfo)
    {
        var base64 = string.Concat(publicKeyInfo.Split('\n').Select(line => line.Trim()).Where(line => !line.StartsWith("-----")));
        var provider = new RSACryptoServiceProvider();
        provider.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
        return provider;
    }
}
