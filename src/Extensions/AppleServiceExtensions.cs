/*
 * Registers Apple App Store authorization services for dependency injection. The basic variant
 * binds the Apple:Auth settings and adds a singleton token provider. The caching variant first
 * calls the basic one, then adds a lazily connected Redis multiplexer and a singleton wrapper that
 * caches tokens.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Purchases.Common.Models.Apple;
using ICachedAuthorizationTokenProvider = Sellerix.Purchases.Common.Interfaces.ICachedAuthorizationTokenProvider;
using Sellerix.Purchases.Common.Models.Configuration;
using Sellerix.Purchases.Common.Services.Apple;
using Sellerix.Redis.Configuration;
using StackExchange.Redis;

namespace Sellerix.Purchases.Common.Extensions;

public static class AppleServiceExtensions
{
    public static IServiceCollection AddAppleAppStoreServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Settings bind from the Apple:Auth section; if keys are missing, the options keep their
        // default values instead of failing here.
        services.Configure<AppleAuthSettings>(configuration.GetSection("Apple:Auth"));

        services.AddSingleton<IAuthorizationTokenProvider, AppleAuthorizationTokenProvider>();

        return services;
    }

    public static IServiceCollection AddAppleAppStoreServicesWithCaching(
        this IServiceCollection services,
        IConfiguration configuration,
        string redisConnectionString)
    {
        // Бизнес-логику регистрируем как раньше
        services.AddAppleAppStoreServices(configuration);

        // Регистрируем Redis multiplexer через Lazy
        services.AddSingleton(_ => new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(redisConnectionString)));
        // The Lazy delays Connect until Value is first read, so registering opens no Redis
        // connection, and all consumers share one multiplexer.
        services.AddSingleton(sp => new RedisLazy(sp.GetRequiredService<Lazy<ConnectionMultiplexer>>()));

        // Регистрируем обертку
        services.AddSingleton<ICachedAuthorizationTokenProvider, CachedAuthorizationTokenProvider>();

        return services;
    }
}
