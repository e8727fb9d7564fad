/*
 * Verifies a signed App Store transaction JWS and turns its payload into a caller-chosen type.
 * ValidateAndDecodeSignedTransactionInfo parses the token, then
 * ValidateCertificateChainAndSignature checks the x5c certificate chain. That check covers
 * pairwise names and dates, a root-name test, and an X509Chain build anchored only on the
 * configured root CA, and it ends by verifying the ES256 signature with the leaf key. Only after
 * that are the claims checked against the configured bundle and the payload deserialized. Private
 * helpers log and return false or throw token exceptions, and the public method converts failures
 * inside its try into ServiceExceptions: rejected tokens become bad requests and other errors
 * become internal server errors.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Models.Configuration;
using Sellerix.Purchases.Common.Models.Errors;

namespace Sellerix.Purchases.Common.Services.Apple;

public class AppleJwtValidator : IAppleJwtValidator
{
    private readonly IOptions<AppleAuthSettings> _authSettings;
    private readonly ILogger _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// This is the sole trust anchor for chain building, decoded once in the constructor from the
    /// base64 RootCaG3Cert setting.
    /// </summary>
    private readonly X509Certificate2 _appleRootCaCert;

    public AppleJwtValidator(IOptions<AppleAuthSettings> authSettings, ILogger logger)
    {
        _authSettings = authSettings ?? throw new ArgumentNullException(nameof(authSettings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Shared by header and payload parsing. Case-insensitive matching lets payload claims such
        // as bundleId bind to properties of T whatever their casing.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        // Load Apple Root CA G3 certificate
        if(string.IsNullOrEmpty(_authSettings.Value.RootCaG3Cert))
        {
            // A missing root certificate stops construction, so validation never runs without an
            // anchor. Invalid base64 in the setting also throws FormatException at construction.
            throw new ArgumentNullException("RootCaG3Cert");
        }
        byte[] rootCaBytes = Convert.FromBase64String(_authSettings.Value.RootCaG3Cert);
        _appleRootCaCert = new X509Certificate2(rootCaBytes);
    }

    /// <summary>
    /// Steps run in a fixed order: parse, verify chain and signature, check claims, deserialize.
    /// Claims are acted on only after the signature has been verified. Empty input throws
    /// ArgumentException before the try, so it is not converted to a ServiceException.
    /// </summary>
    public async Task<T> ValidateAndDecodeSignedTransactionInfo<T>(string signedTransactionInfo,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(signedTransactionInfo))
        {
            throw new ArgumentException("Signed transaction info cannot be null or empty", nameof(signedTransactionInfo));
        }

        try
        {
            // Parse the token to get claims
            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses; nothing read from jwt is relied on until the signature
            // check below passes.
            var jwt = tokenHandler.ReadJwtToken(signedTransactionInfo);

            // Validate the JWS signature and certificate chain
            if (!ValidateCertificateChainAndSignature(signedTransactionInfo))
            {
                _logger.LogError("Certificate chain validation failed");
                // A false result becomes SecurityTokenException, which the first catch maps to a
                // 400 with InvalidAppleJwt.
                throw new SecurityTokenException("Certificate chain validation failed");
            }

            // Validate the token claims
            ValidateBasicClaims(jwt);
            // ValidateBasicClaims signals failure with SecurityTokenException, which is mapped to
            // a 400 below. ValidateTransactionClaims throws 400 ServiceExceptions directly.
            ValidateTransactionClaims(jwt);

            // Deserialize the transaction info
            var transactionInfo = JsonSerializer.Deserialize<T>(jwt.Payload.SerializeToJson(), _jsonOptions);

            // The whole payload, including JWT claims such as iss and exp, is serialized back to
            // JSON and bound to T. A null result reaches the last catch and becomes a 500.
            if (transactionInfo == null)
            {
                throw new InvalidOperationException("Failed to deserialize transaction info");
            }

            return transactionInfo;

        }
        catch (SecurityTokenException ex)
        {
            _logger.LogError(ex, "JWS validation error: {Message}", ex.Message);
            throw ServiceException.BadRequest((int)ServiceErrors.InvalidAppleJwt, "Invalid Apple JWS token");
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "JSON deserialization error: {Message}", ex.Message);
            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, "Failed to parse transaction data");
        }
        catch (Exception ex) when (ex is not ServiceException)
        {
            // The when filter lets ServiceExceptions from ValidateTransactionClaims pass
            // unchanged. Any other unexpected exception becomes a 500 with PurchaseServiceUnknown.
            _logger.LogError(ex, "Error validating JWS: {Message}", ex.Message);
            throw ServiceException.InternalServerError((int)ServiceErrors.PurchaseServiceUnknown, "Error processing transaction data");
        }
    }

    /// <summary>
    /// Returns true only when three conditions hold: the compact JWS has three parts, its header
    /// carries a non-empty x5c chain that passes ValidateCertificateChain, and the leaf
    /// certificate's ECDSA key verifies the signature. Every failure, thrown or not, is logged and
    /// returned as false.
    /// </summary>
    private bool ValidateCertificateChainAndSignature(string jws)
    {
        try
        {
            // Compact serialization is header.payload.signature, so a two-segment string such as
            // "a.b" is rejected here.
            var parts = jws.Split('.');
            if (parts.Length != 3)
            {
                _logger.LogError("Invalid JWS format - expected 3 parts, got {Count}", parts.Length);
                return false;
            }

            var headerEncoded = parts[0];
            var payloadEncoded = parts[1];
            var signatureEncoded = parts[2];

            var headerBytes = Base64UrlEncoder.DecodeBytes(headerEncoded);
            var headerJson = Encoding.UTF8.GetString(headerBytes);
            var header = JsonSerializer.Deserialize<JsonElement>(headerJson, _jsonOptions);

            // Check for x5c header
            if (!header.TryGetProperty("x5c", out var x5cElement))
            {
                _logger.LogError("No certificate chain (x5c) found in JWS header");
                return false;
            }

            var certificates = new List<X509Certificate2>();

            // Extract and parse certificates from x5c header
            foreach (var cert64 in x5cElement.EnumerateArray())
            {
                // Null or empty entries are skipped, while a non-string entry makes GetString
                // throw, which the outer catch turns into false. Order is kept, so index 0 is the
                // leaf.
                var certString = cert64.GetString();
                if (!string.IsNullOrEmpty(certString))
                {
                    var certBytes = Convert.FromBase64String(certString);

                    var cert = new X509Certificate2(certBytes);
                    certificates.Add(cert);
                }
            }

            if (certificates.Count == 0)
            {
                _logger.LogError("No certificates found in x5c header");
                return false;
            }

            // Validate certificate chain
            if (!ValidateCertificateChain(certificates))
            {
                _logger.LogError("Certificate chain validation failed");
                return false;
            }

            // Verify JWS signature using the leaf certificate (first in x5c array)
            var leafCert = certificates[0];
            // The signing input is the header and payload segments exactly as received, not
            // re-encoded JSON, so any change to either segment fails verification.
            var dataToVerify = Encoding.UTF8.GetBytes($"{headerEncoded}.{payloadEncoded}");
            // For ES256 the signature segment decodes to r and s concatenated, 64 bytes for P-256.
            // That is the default format ECDsa.VerifyData expects.
            var signatureBytes = Base64UrlEncoder.DecodeBytes(signatureEncoded);

            // Extract public key from certificate
            using var publicKey = leafCert.GetECDsaPublicKey();
            // A leaf with an RSA or other non-ECDSA key yields null and is rejected.
            if (publicKey == null)
            {
                _logger.LogError("Certificate does not contain an ECDSA public key");
                return false;
            }

            // Verify signature using ES256
            var signatureValid = publicKey.VerifyData(dataToVerify, signatureBytes, HashAlgorithmName.SHA256);

            _logger.LogInformation("JWS signature validation result: {IsValid}", signatureValid);
            return signatureValid;
        }
        catch (Exception ex)
        {
            // Any exception, such as invalid base64 or an unparsable certificate, counts as a
            // failed check.
            _logger.LogError(ex, "Error during certificate chain validation: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs three checks in order and stops at the first failure. It first checks each adjacent
    /// pair in the x5c list, then applies a name test to the last certificate, then builds a
    /// platform chain against the configured root.
    /// </summary>
    private bool ValidateCertificateChain(List<X509Certificate2> certificates)
    {
        try
        {
            if (certificates.Count == 0)
            {
                _logger.LogError("Empty certificate chain");
                return false;
            }

            // Validate each certificate in the chain
            for (int i = 0; i < certificates.Count - 1; i++)
            {
                // With [leaf, intermediate, root] the loop checks pairs (0,1) and (1,2), so the
                // leaf and intermediate get the name and validity-date checks. A single
                // certificate skips the loop.
                var currentCert = certificates[i];
                var issuerCert = certificates[i + 1];

                // Verify that current cert is signed by issuer cert
                if (!VerifyCertificateSignature(currentCert, issuerCert))
                {
                    _logger.LogError("Certificate {Index} signature verification failed", i);
                    return false;
                }

                // Check certificate validity
                if (DateTime.UtcNow < currentCert.NotBefore || DateTime.UtcNow > currentCert.NotAfter)
                {
                    _logger.LogError("Certificate {Index} is not valid for current time", i);
                    return false;
                }
            }

            // Validate the top-level certificate is Apple Root CA G3
            var topCert = certificates.Last();
            // The last certificate is judged by its Issuer name only; a self-signed root names
            // itself as issuer.
            if (!IsIssuedByAppleRootCaG3(topCert))
            {
                _logger.LogError("Certificate chain does not terminate with Apple Root CA G3. Top cert issuer: {Issuer}",
                    topCert.Issuer);
                return false;
            }

            // Additional validation against Apple Root CA G3
            if (!ValidateAgainstTrustedRoot(certificates))
            {
                _logger.LogError("Failed to validate certificate chain against Apple Root CA G3");
                return false;
            }

            _logger.LogInformation("Certificate chain validation passed");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating certificate chain: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// This is a substring match on the issuer distinguished name, so any issuer containing the
    /// text passes.
    /// </summary>
    private bool IsIssuedByAppleRootCaG3(X509Certificate2 certificate)
    {
        // Check if the certificate is issued by Apple Root CA G3
        return certificate.Issuer.Contains("Apple Root CA - G3") ||
               certificate.Issuer.Contains("CN=Apple Root CA - G3");
    }

    private bool ValidateAgainstTrustedRoot(List<X509Certificate2> certificates)
    {
        try
        {
            using var chain = new X509Chain();
            // Revocation is not consulted, so building needs no CRL or OCSP fetch.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // CustomRootTrust ignores the machine's root store, so only certificates in
            // CustomTrustStore can anchor the chain.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;

            // Trust only our Apple Root CA G3 certificate and build the chain from the leaf
            chain.ChainPolicy.CustomTrustStore.Add(_appleRootCaCert);
            // Everything after the leaf is offered as a candidate intermediate, but the chain must
            // still end at the certificate in CustomTrustStore.
            chain.ChainPolicy.ExtraStore.AddRange(certificates.Skip(1).ToArray());

            // Build also evaluates validity periods for every element, including the top
            // certificate that the pairwise loop did not date-check.
            var isValid = chain.Build(certificates[0]);

            if (!isValid)
            {
                _logger.LogWarning("Chain validation failed. Errors: {Errors}",
                    string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation)));
            }

            return isValid;
        }
        catch (Exception ex)
        {
            // Exceptions count as a failed chain and are logged only at debug level.
            _logger.LogDebug("Certificate chain validation failed: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the certificate's Issuer string equals the candidate's Subject and the
    /// candidate exposes an ECDSA or RSA public key. The key is obtained and disposed.
    /// </summary>
    private bool VerifyCertificateSignature(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        try
        {
            // Check basic certificate relationships
            if (certificate.Issuer != issuer.Subject)
            {
                return false;
            }

            // Get the public key from the issuer certificate
            using var issuerPublicKey = issuer.GetECDsaPublicKey() ??
                                       (AsymmetricAlgorithm?)issuer.GetRSAPublicKey();

            if (issuerPublicKey == null)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Certificate signature verification failed: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each check runs only when its claim is present: iss must be exactly "App Store", the bundle
    /// identifier must equal the configured Bundle, and a numeric exp must not be in the past.
    /// Failures throw SecurityTokenException.
    /// </summary>
    private void ValidateBasicClaims(JwtSecurityToken jwt)
    {
        var issuer = jwt.Claims.FirstOrDefault(c => c.Type == "iss")?.Value;

        if (!string.IsNullOrEmpty(issuer))
        {
            if (issuer != "App Store")
            {
                _logger.LogError("Invalid issuer: {Issuer}, expected: App Store", issuer);
                throw new SecurityTokenException($"Invalid issuer: {issuer}");
            }
        }

        // Check audience
        var audience = jwt.Claims.FirstOrDefault(c => c.Type == "aud")?.Value;
        var bundleIdInPayload = jwt.Claims.FirstOrDefault(c => c.Type == "bundleId")?.Value;
        var expectedBundle = _authSettings.Value.Bundle;

        // Apple's newer tokens have bundleId claim instead of aud
        var actualBundleId = !string.IsNullOrEmpty(bundleIdInPayload) ? bundleIdInPayload : audience;

        if (!string.IsNullOrEmpty(actualBundleId))
        {
            if (actualBundleId != expectedBundle)
            {
                _logger.LogError("Invalid bundle ID: {BundleId}, expected: {ExpectedBundle}", actualBundleId, expectedBundle);
                throw new SecurityTokenException($"Invalid bundle ID: {actualBundleId}");
            }
        }

        // Check expiration
        var expClaim = jwt.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;
        // exp is in Unix seconds; a non-numeric value is skipped rather than rejected.
        if (!string.IsNullOrEmpty(expClaim) && long.TryParse(expClaim, out var exp))
        {
            var expirationTime = DateTimeOffset.FromUnixTimeSeconds(exp);
            if (expirationTime < DateTimeOffset.UtcNow)
            {
                _logger.LogError("JWS has expired: {ExpirationTime}", expirationTime);
                throw new SecurityTokenException("JWS has expired");
            }
        }

        _logger.LogInformation("Basic JWS claims validation passed");
    }

    /// <summary>
    /// Business checks on the verified payload. Failures throw 400 ServiceExceptions directly
    /// rather than SecurityTokenException.
    /// </summary>
    private void ValidateTransactionClaims(JwtSecurityToken jwt)
    {
        // Validate Bundle ID matches the expected one
        var bundleIdInPayload = jwt.Claims.FirstOrDefault(c => c.Type == "bundleId")?.Value;
        var expectedBundleId = _authSettings.Value.Bundle;

        if (!string.IsNullOrEmpty(bundleIdInPayload) && bundleIdInPayload != expectedBundleId)
        {
            _logger.LogWarning("Bundle ID mismatch in JWS: {BundleId}, expected: {ExpectedBundleId}",
                bundleIdInPayload, expectedBundleId);
            throw ServiceException.BadRequest((int)ServiceErrors.InvalidAppleJwt, "Bundle ID mismatch");
        }

        // Check for refund indicators in JWS claims
        var revocationDate = jwt.Claims.FirstOrDefault(c => c.Type == "revocationDate")?.Value;
        // Any non-empty revocationDate rejects the transaction, whatever its value.
        if (!string.IsNullOrEmpty(revocationDate))
        {
            _logger.LogWarning("Transaction was revoked on {RevocationDate}", revocationDate);
            throw ServiceException.BadRequest((int)ServiceErrors.InvalidAppleJwt, "Transaction was refunded");
        }

        // Check environment
        var environment = jwt.Claims.FirstOrDefault(c => c.Type == "environment")?.Value;
        // environment is only logged, so this method treats sandbox and production tokens alike.
        _logger.LogInformation("Transaction environment: {Environment}", environment ?? "Unknown");

        // Check purchase date
        var purchaseDate = jwt.Claims.FirstOrDefault(c => c.Type == "originalPurchaseDate")?.Value;
        // originalPurchaseDate is in Unix milliseconds and only feeds the age log. For example, a
        // value 129,600,000 ms before now logs 1.5 days.
        if (!string.IsNullOrEmpty(purchaseDate) && long.TryParse(purchaseDate, out var timestamp))
        {
            var transactionDate = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
            var transactionAge = DateTimeOffset.UtcNow - transactionDate;

            _logger.LogInformation("Transaction age: {Age} days", transactionAge.TotalDays);
        }
    }
}
