/*
 * Builds a short-lived ES256 JSON Web Token from AppleAuthSettings. The base64 PKCS#8 private key
 * signs it, KeyId is set on the signing key, Issuer and Audience fill iss and aud, and Bundle
 * becomes a bid claim. Settings are read through IOptions on every call and nothing is cached
 * here. Each call therefore signs a new token that expires at the current UTC time plus
 * TokenLifetimeSeconds.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Models.Configuration;
using System.Globalization;
using System.Security.Cryptography;


namespace Sellerix.Purchases.Common.Services.Apple;

public class AppleAuthorizationTokenProvider : IAuthorizationTokenProvider
{
    private readonly IOptions<AppleAuthSettings> _options;
    private readonly ILogger _logger;

    public AppleAuthorizationTokenProvider(
        IOptions<AppleAuthSettings> options,
        ILogger logger)
    {
        // Null options or logger fail at construction rather than on the first token request.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Generates a JWT token for authenticating with the Apple App Store Connect API
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation</param>
    /// <returns>A signed JWT token string</returns>
    public Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Import the EC private key
            var ecKey = ECDsa.Create();
            // The key is stored as base64 of PKCS#8 DER. Malformed base64 or key bytes throw here
            // and are wrapped by the catch below.
            ecKey?.ImportPkcs8PrivateKey(Convert.FromBase64String(_options.Value.PrivateKey), out _);

            var jwtTokenHandler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
            // For example, a TokenLifetimeSeconds of 1200 sets the expiry 20 minutes after now.
            var expiration = DateTime.UtcNow.AddSeconds(_options.Value.TokenLifetimeSeconds);

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = _options.Value.Issuer,
                Audience = _options.Value.Audience,
                Claims = new Dictionary<string, object>
                {
                    { "bid", _options.Value.Bundle }
                },
                Expires = expiration,
                SigningCredentials = new SigningCredentials(
                    new ECDsaSecurityKey(ecKey) { KeyId = _options.Value.KeyId },
                    SecurityAlgorithms.EcdsaSha256)
            };

            var token = jwtTokenHandler.CreateToken(tokenDescriptor);

            _logger.LogDebug("Generated Apple authorization token with expiration {Expiration}", expiration.ToString(CultureInfo.InvariantCulture));

            // The work is synchronous, and the already-completed task only satisfies the async
            // interface.
            return Task.FromResult(token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate Apple authorization token: {Error}", ex.Message);
            // Every failure, including bad settings, reaches callers as InvalidOperationException
            // with the original exception as its inner exception.
            throw new InvalidOperationException("Failed to generate Apple authorization token", ex);
        }
    }
}
