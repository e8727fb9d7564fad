/*
 * Builds an AppleTransactionInfoService by hand, without a dependency injection container. It
 * creates an HttpClient with a 30-second timeout and a JSON Accept header, wraps the settings in
 * IOptions, puts the authorization token provider behind an in-memory cache, and adds a JWT
 * validator. The second overload only packs loose strings into AppleAuthSettings. Each call makes
 * its own HttpClient and MemoryCache, so services from separate calls do not share cached tokens.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using Sellerix.Purchases.Common.Models.Configuration;
using System.Net.Http;
using System;

namespace Sellerix.Purchases.Common.Services.Apple;

public static class AppleTransactionInfoServiceFactory
{
    public static AppleTransactionInfoService Create(AppleAuthSettings appleAuthSettings, ILogger? logger = null)
    {
        // MemoryCachedAuthorizationTokenProvider throws on a null logger, so a missing logger is
        // replaced with a no-op one.
        logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        // Create HttpClient
        var httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

        // Create IOptions wrappers
        var appleAuthOptions = Options.Create(appleAuthSettings);
        // Transaction settings are always defaults here; neither overload can configure them.
        var appleTransactionOptions = Options.Create(new AppleTransactionSettings());

        // Create authorization token provider
        var tokenProvider = new AppleAuthorizationTokenProvider(appleAuthOptions, logger);

        // Create memory cached token provider
        var memoryCache = new MemoryCache(new MemoryCacheOptions());
        // Uses the cache's default expiration of 25 minutes.
        var cachedTokenProvider = new MemoryCachedAuthorizationTokenProvider(tokenProvider, memoryCache, logger);

        // Create JWT validator
        var jwtValidator = new AppleJwtValidator(appleAuthOptions, logger);

        // Create the service
        return new AppleTransactionInfoService(
            httpClient,
            cachedTokenProvider,
            jwtValidator,
            appleTransactionOptions,
            logger);
    }

    // Convenience method for simpler initialization
    public static AppleTransactionInfoService Create(
        string bundleId,
        string applePrivateKey,
        string appleIssuer,
        string appleKeyId,
        string appleAudience,
        string appleRootCaG3Cert,
        int tokenLifetimeSecond,
        ILogger? logger = null)
    {
        // tokenLifetimeSecond becomes TokenLifetimeSeconds.
        var settings = new AppleAuthSettings
        {
            Bundle = bundleId,
            PrivateKey = applePrivateKey,
            Issuer = appleIssuer,
            KeyId = appleKeyId,
            Audience = appleAudience,
            TokenLifetimeSeconds = tokenLifetimeSecond,
            RootCaG3Cert = appleRootCaG3Cert
        };

        return Create(settings, logger);
    }
}
