// Stand-in for Apple's App Store Server API (Get Transaction Info), which cannot be reached here.
// An HttpMessageHandler for the HttpClient handed to AppleTransactionInfoService. It answers
// unpaid: only a transaction that a test recorded with RecordTransaction is found.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace AppStoreServerApi;

public class AppStoreServerApiHandler : HttpMessageHandler
{
    private const string TransactionsPath = "/inApps/v1/transactions/";

    private readonly ECDsaSecurityKey _apiKey;
    private readonly ConcurrentDictionary<(bool Sandbox, string TransactionId), string> _transactions = new();
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string[] _chain;

    /// <param name="apiPublicKey">The public part of the API key whose bearer tokens are accepted.</param>
    public AppStoreServerApiHandler(ECDsa apiPublicKey)
    {
        _apiKey = new ECDsaSecurityKey(apiPublicKey);

        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The root is self-signed with a key made here and only named like Apple's root, so what
        // this handler signs chains only to RootCertificate, never to Apple's real root; each
        // instance has its own chain.
        using var root = Request("CN=Apple Root CA - G3", rootKey, true).CreateSelfSigned(notBefore, notAfter);
        var intermediateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var intermediate = Request("CN=Stand-in Intermediate CA", intermediateKey, true)
            .Create(root, notBefore, notAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(intermediateKey);
        using var leaf = Request("CN=Stand-in Transaction Signer", _signingKey, false)
            .Create(intermediate, notBefore, notAfter, RandomNumberGenerator.GetBytes(8));

        _chain = [Convert.ToBase64String(leaf.RawData), Convert.ToBase64String(intermediate.RawData), Convert.ToBase64String(root.RawData)];
    }

    /// <summary>Base64 DER of this stand-in's root certificate, for AppleAuthSettings.RootCaG3Cert.</summary>
    public string RootCertificate => _chain[2];

    /// <summary>Records a purchase in the sandbox or in production; for tests only.</summary>
    public void RecordTransaction(bool sandbox, string transactionId, string payloadJson)
        => _transactions[(sandbox, transactionId)] = payloadJson;

    /// <summary>A JWS over the payload JSON, signed with ES256 and carrying this stand-in's x5c chain.</summary>
    public string SignTransaction(string payloadJson)
    {
        var header = JsonSerializer.Serialize(new { alg = "ES256", x5c = _chain });
        var signingInput = $"{Base64UrlEncoder.Encode(header)}.{Base64UrlEncoder.Encode(payloadJson)}";
        var signature = _signingKey.SignData(Encoding.UTF8.GetBytes(signingInput), HashAlgorithmName.SHA256);
        return $"{signingInput}.{Base64UrlEncoder.Encode(signature)}";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri.AbsolutePath;
        // Only Get Transaction Info is answered; every other path or method gets a bare 404,
        // unlike Apple's server, which serves other endpoints too.
        if (request.Method != HttpMethod.Get || !path.StartsWith(TransactionsPath))
            return new HttpResponseMessage(HttpStatusCode.NotFound);

        var authorization = request.Headers.Authorization;
        if (authorization?.Scheme != "Bearer" || !await IsValidTokenAsync(authorization.Parameter))
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        var sandbox = request.RequestUri.Host.Contains("sandbox");
        var transactionId = Uri.UnescapeDataString(path[TransactionsPath.Length..]);
        // A transaction is found only if RecordTransaction stored it under the same environment
        // and id, whereas Apple's server returns real purchases.
        if (_transactions.TryGetValue((sandbox, transactionId), out var payloadJson))
            return Json(HttpStatusCode.OK, new { signedTransactionInfo = SignTransaction(payloadJson) });

        return Json(HttpStatusCode.NotFound, new { errorCode = 4040010, errorMessage = "Transaction id not found." });
    }

    private async Task<bool> IsValidTokenAsync(string token)
    {
        if (string.IsNullOrEmpty(token))
            return false;

        var result = await new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = _apiKey,
            ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = true,
        });
        return result.IsValid;
    }

    private static CertificateRequest Request(string subject, ECDsa key, bool authority)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            authority ? X509KeyUsageFlags.KeyCertSign : X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request;
    }

    private static HttpResponseMessage Json(HttpStatusCode status, object body)
        => new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
}
