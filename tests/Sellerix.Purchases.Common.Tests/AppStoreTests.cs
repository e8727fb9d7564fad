/*
 * Tests the App Store path against AppStoreServerApiHandler: ES256 bearer tokens, their memory
 * cache, validation of signed transactions against the configured root, and transaction lookups
 * whose Apple errors become ServiceException codes. Service wires the token provider, MemoryCache,
 * AppleJwtValidator and AppleTransactionInfoService over an HttpClient on a chosen handler, and
 * also returns the cache so a test can read or reset it. RedisAndRegistrationTests reuses
 * Settings.
 */
using System.Net;
using System.Security.Cryptography;
using AppStoreServerApi;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Sellerix.Purchases.Common.Models.Apple;
using Sellerix.Purchases.Common.Models.Configuration;
using Sellerix.Purchases.Common.Models.Errors;
using Sellerix.Purchases.Common.Services.Apple;
using Xunit;

namespace Sellerix.Purchases.Common.Tests;

public class AppStoreTests
{
    /// <summary>
    /// The API key goes in as base64 PKCS#8; rootCert may stay null where no signed transaction is
    /// validated. The 1200-second lifetime is what the expiry check below measures.
    /// </summary>
    internal static AppleAuthSettings Settings(ECDsa apiKey, string rootCert = null) => new()
    {
        PrivateKey = Convert.ToBase64String(apiKey.ExportPkcs8PrivateKey()),
        Issuer = "issuer-id",
        Audience = "appstoreconnect-v1",
        Bundle = "com.game",
        KeyId = "KEY123",
        TokenLifetimeSeconds = 1200,
        RootCaG3Cert = rootCert,
    };

    /// <summary>
    /// extra is spliced in before the closing brace, so a comma and one more field add that field;
    /// bundleId equals the Bundle of Settings.
    /// </summary>
    private static string Payload(string id, string extra = "")
        => $$"""{"originalTransactionId":"{{id}}","productId":"coins","bundleId":"com.game"{{extra}}}""";

    private readonly ECDsa _apiKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly AppStoreServerApiHandler _appStore;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own API key, its own
    /// certificate chain and no recorded transactions.
    /// </summary>
    public AppStoreTests() => _appStore = new AppStoreServerApiHandler(_apiKey);

    /// <summary>
    /// apiKey signs the bearer tokens while the handler keeps trusting _apiKey, so passing any
    /// other key makes every lookup unauthorized.
    /// </summary>
    private (AppleTransactionInfoService Service, MemoryCachedAuthorizationTokenProvider Tokens) Service(ECDsa apiKey, HttpMessageHandler handler)
    {
        var options = Options.Create(Settings(apiKey, _appStore.RootCertificate));
        var tokens = new MemoryCachedAuthorizationTokenProvider(
            new AppleAuthorizationTokenProvider(options, NullLogger.Instance), new MemoryCache(new MemoryCacheOptions()), NullLogger.Instance);
        var service = new AppleTransactionInfoService(new HttpClient(handler), tokens, new AppleJwtValidator(options, NullLogger.Instance),
            Options.Create(new AppleTransactionSettings()), NullLogger.Instance);
        return (service, tokens);
    }

    private Task<TransactionInfo> Validate(string jws)
        => new AppleJwtValidator(Options.Create(Settings(_apiKey, _appStore.RootCertificate)), NullLogger.Instance)
            .ValidateAndDecodeSignedTransactionInfo<TransactionInfo>(jws, CancellationToken.None);

    [Fact]
    public async Task Bearer_token_is_ES256_with_the_settings_claims()
    {
        var token = await new AppleAuthorizationTokenProvider(Options.Create(Settings(_apiKey)), NullLogger.Instance).GetTokenAsync(CancellationToken.None);

        var result = await new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = new ECDsaSecurityKey(ECDsa.Create(_apiKey.ExportParameters(false))),
            ValidIssuer = "issuer-id",
            ValidAudience = "appstoreconnect-v1",
        });
        Assert.True(result.IsValid);
        var jwt = (JsonWebToken)result.SecurityToken;
        Assert.Equal(("ES256", "KEY123", "com.game"), (jwt.Alg, jwt.Kid, jwt.GetClaim("bid").Value));
        // With a 1200-second lifetime, expiry must fall between now plus 1190 and now plus 1201
        // seconds, leaving room for time spent in the test and whole-second rounding.
        Assert.InRange(jwt.ValidTo, DateTime.UtcNow.AddSeconds(1190), DateTime.UtcNow.AddSeconds(1201));
    }

    [Fact]
    public async Task Bearer_token_from_a_bad_key_gives_InvalidOperationException()
    {
        var settings = Settings(_apiKey);
        // An RSA key still parses as PKCS#8 but is not an EC key, and the provider must fail with
        // InvalidOperationException instead of signing.
        settings.PrivateKey = Convert.ToBase64String(RSA.Create(2048).ExportPkcs8PrivateKey());

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new AppleAuthorizationTokenProvider(Options.Create(settings), NullLogger.Instance).GetTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Memory_cache_reuses_the_token_until_reset()
    {
        var (_, tokens) = Service(_apiKey, _appStore);

        var first = await tokens.GetTokenAsync(CancellationToken.None);
        Assert.Equal(first, await tokens.GetTokenAsync(CancellationToken.None));
        await tokens.ResetCache();
        // After the reset a new token is made; it differs from the first even within the same
        // second because ECDSA signatures use a random nonce.
        Assert.NotEqual(first, await tokens.GetTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Signed_transaction_from_the_configured_root_is_decoded()
    {
        var info = await Validate(_appStore.SignTransaction(Payload("1000")));

        Assert.Equal(("1000", "coins"), (info.OriginalTransactionId, info.ProductId));
    }

    [Fact]
    public async Task Signed_transaction_that_fails_a_check_gives_4002()
    {
        // Split into header, payload and signature so the first case can put another payload under
        // the old signature. The others are signed by a second handler whose root is not the
        // configured one, carry a revocationDate, or name another bundle; each must give 4002.
        var jws = _appStore.SignTransaction(Payload("1000")).Split('.');
        string[] refused =
        [
            $"{jws[0]}.{Base64UrlEncoder.Encode(Payload("2000"))}.{jws[2]}",
            new AppStoreServerApiHandler(_apiKey).SignTransaction(Payload("1000")),
            _appStore.SignTransaction(Payload("1000", ""","revocationDate":1700000000000""")),
            _appStore.SignTransaction(Payload("1000").Replace("com.game", "com.other")),
        ];

        foreach (var signed in refused)
            Assert.Equal(4002, (await Assert.ThrowsAsync<ServiceException>(() => Validate(signed))).ErrorCode);
    }

    [Fact]
    public async Task Lookup_finds_sandbox_then_production_transactions()
    {
        // The handler keeps sandbox and production records apart by host, so each id exists in one
        // environment only and the lookup must reach it there; an id in neither gives 5000.
        _appStore.RecordTransaction(true, "sandbox-1", Payload("sandbox-1"));
        _appStore.RecordTransaction(false, "prod-1", Payload("prod-1"));
        var (service, _) = Service(_apiKey, _appStore);

        Assert.Equal("sandbox-1", (await service.GetTransactionInfoAsync("sandbox-1", CancellationToken.None)).OriginalTransactionId);
        Assert.Equal("prod-1", (await service.GetTransactionInfoAsync("prod-1", CancellationToken.None)).OriginalTransactionId);
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => service.GetTransactionInfoAsync("unknown", CancellationToken.None));
        Assert.Equal(5000, unknown.ErrorCode);
    }

    [Fact]
    public async Task Unauthorized_lookup_resets_the_token_cache_and_gives_5001()
    {
        _appStore.RecordTransaction(true, "sandbox-1", Payload("sandbox-1"));
        // The service signs with a fresh key the handler does not trust, so the lookup gets 401;
        // the token is cached first so the test can see that the failure replaced it.
        var (service, tokens) = Service(ECDsa.Create(ECCurve.NamedCurves.nistP256), _appStore);
        var token = await tokens.GetTokenAsync(CancellationToken.None);

        var error = await Assert.ThrowsAsync<ServiceException>(() => service.GetTransactionInfoAsync("sandbox-1", CancellationToken.None));

        Assert.Equal(5001, error.ErrorCode);
        Assert.NotEqual(token, await tokens.GetTokenAsync(CancellationToken.None));
    }

    /// <summary>
    /// ErrorHandler answers every request with HTTP 400 and the given Apple code: 4290000 must
    /// become 5001 and 4000006 must become 5000.
    /// </summary>
    [Theory]
    [InlineData(4290000, 5001)]
    [InlineData(4000006, 5000)]
    public async Task Apple_error_codes_map_to_service_errors(int appleCode, int serviceCode)
    {
        var (service, _) = Service(_apiKey, new ErrorHandler(appleCode));

        var error = await Assert.ThrowsAsync<ServiceException>(() => service.GetTransactionInfoAsync("1", CancellationToken.None));

        Assert.Equal(serviceCode, error.ErrorCode);
    }

    [Fact]
    public async Task Factory_without_a_logger_builds_a_working_service()
    {
        var settings = Settings(_apiKey, _appStore.RootCertificate);
        // The factory takes the settings as separate values and no handler, so only its
        // JwtValidator is exercised.
        var service = AppleTransactionInfoServiceFactory.Create(settings.Bundle, settings.PrivateKey, settings.Issuer, settings.KeyId,
            settings.Audience, settings.RootCaG3Cert, settings.TokenLifetimeSeconds);

        var info = await service.JwtValidator.ValidateAndDecodeSignedTransactionInfo<TransactionInfo>(
            _appStore.SignTransaction(Payload("1000")), CancellationToken.None);

        Assert.Equal("1000", info.OriginalTransactionId);
    }

    /// <summary>
    /// Ignores the request and answers HTTP 400 with a JSON body of errorCode and errorMessage.
    /// </summary>
    private class ErrorHandler(int errorCode) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent($$"""{"errorCode":{{errorCode}},"errorMessage":"error"}"""),
            });
    }
}
