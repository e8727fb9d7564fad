using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.JsonWebTokens;
using Sellerix.Purchases.Common.Extensions;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Services.Apple;
using Sellerix.Redis.Configuration;
using StackExchange.Redis;
using Xunit;

namespace Sellerix.Purchases.Common.Tests;

/// <summary>Against the Redis on 127.0.0.1:6379 that the test command starts.</summary>
public class RedisAndRegistrationTests
{
    private const string Redis = "127.0.0.1:6379";

    private static IConfiguration Configuration()
    {
        // Issuer and KeyId get values unlike those of AppStoreTests, so the registration test can
        // tell they came from this section.
        var settings = AppStoreTests.Settings(ECDsa.Create(ECCurve.NamedCurves.nistP256));
        return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Apple:Auth:PrivateKey"] = settings.PrivateKey,
            ["Apple:Auth:Issuer"] = "registered-issuer",
            ["Apple:Auth:Audience"] = settings.Audience,
            ["Apple:Auth:Bundle"] = settings.Bundle,
            ["Apple:Auth:KeyId"] = "REGISTERED",
            ["Apple:Auth:TokenLifetimeSeconds"] = "600",
        }).Build();
    }

    /// <summary>
    /// Registers the plain ILogger that Program.cs also registers.
    /// </summary>
    private static IServiceCollection Services() => new ServiceCollection()
        .AddLogging()
        .AddSingleton(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Purchases"));

    [Fact]
    public async Task Registered_token_provider_uses_the_Apple_Auth_section()
    {
        var provider = Services().AddAppleAppStoreServices(Configuration()).BuildServiceProvider();

        var token = new JsonWebToken(await provider.GetRequiredService<IAuthorizationTokenProvider>().GetTokenAsync(CancellationToken.None));

        Assert.Equal(("REGISTERED", "registered-issuer"), (token.Kid, token.Issuer));
    }

    [Fact]
    public async Task Registered_Redis_cache_holds_the_token_under_iosJwt_until_reset()
    {
        var provider = Services().AddAppleAppStoreServicesWithCaching(Configuration(), Redis).BuildServiceProvider();
        var tokens = provider.GetRequiredService<ICachedAuthorizationTokenProvider>();
        var database = provider.GetRequiredService<RedisLazy>().Value;
        // Clears any iosJwt left by an earlier test or run.
        await tokens.ResetCache();

        var first = await tokens.GetTokenAsync(CancellationToken.None);

        Assert.Equal(first, await tokens.GetTokenAsync(CancellationToken.None));
        Assert.Equal(first, (string)await database.StringGetAsync("iosJwt"));
        // The key must carry an expiry of at most 30 minutes rather than persist.
        Assert.InRange((await database.KeyTimeToLiveAsync("iosJwt")).Value, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1800));
        await tokens.ResetCache();
        // Reset deletes the key itself, and the next call makes a new token.
        Assert.False(await database.KeyExistsAsync("iosJwt"));
        Assert.NotEqual(first, await tokens.GetTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Redis_token_provider_caches_under_its_key_until_reset()
    {
        // Built by hand without the container; the connection opens on the first use of Value.
        var redis = new RedisLazy(new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(Redis)));
        var inner = Services().AddAppleAppStoreServices(Configuration()).BuildServiceProvider().GetRequiredService<IAuthorizationTokenProvider>();
        // Wraps the uncached provider from the plain registration, so only
        // RedisAuthorizationTokenProvider adds caching here.
        var tokens = new RedisAuthorizationTokenProvider(inner, redis, NullLogger.Instance);
        await tokens.ResetCache();

        var first = await tokens.GetTokenAsync(CancellationToken.None);

        Assert.Equal(first, await tokens.GetTokenAsync(CancellationToken.None));
        Assert.Equal(first, (string)await redis.Value.StringGetAsync("iosJwt"));
        await tokens.ResetCache();
        Assert.False(await redis.Value.KeyExistsAsync("iosJwt"));
    }
}
