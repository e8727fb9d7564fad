namespace Sellerix.Purchases.Common.Models.Configuration;

/// <summary>
/// The App Store Server API key and the app it signs for, bound from "Apple:Auth".
/// </summary>
public class AppleAuthSettings
{
    /// <summary>Base64 of the PKCS#8 EC private key.</summary>
    public string PrivateKey { get; set; }

    public string Issuer { get; set; }

    public string Audience { get; set; }

    public string Bundle { get; set; }

    public string KeyId { get; set; }

    public int TokenLifetimeSeconds { get; set; }

    /// <summary>Base64 DER of the root certificate that signed transactions must chain to.</summary>
    public string RootCaG3Cert { get; set; }
}
