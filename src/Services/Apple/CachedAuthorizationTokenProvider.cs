namespace Sellerix.Purchases.Common.Services.Apple;

using System;
using System.Threading;
using System.Threading.Tasks;
using Interfaces;
using Sellerix.Redis.Configuration;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

/// <summary>
/// Decorator for authorization token provider that adds caching capabilities
/// </summary>
public class CachedAuthorizationTokenProvider : ICachedAuthorizationTokenProvider
{
    /// <summary>
    /// Only this provider's GetTokenAsync is called, so tokens come from it alone and the cache
    /// decides how often it runs.
    /// </summary>
    private readonly IAuthorizationTokenProvider _tokenProvider;
    private readonly ILogger<CachedAuthorizationTokenProvider> _logger;
    private readonly RedisLazy _redis;
    private readonly string _cacheKey = "iosJwt";
    /// <summary>
    /// 1800 seconds is thirty minutes; after that Redis drops the key and the next call makes a new
    /// token.
    /// </summary>
    private readonly int _lifeTimeSec = 1800;

    /// <summary>
    /// Constructs a new instance of <see cref="CachedAuthorizationTokenProvider"/>
    /// </summary>
    /// <param name="tokenProvider">Underlying token provider to generate tokens</param>
    /// <param name="redis">Redis instance</param>
    /// <param name="logger">Logger instance</param>
    /// <exception cref="ArgumentNullException">Thrown when the token provider or the logger is null</exception>
    public CachedAuthorizationTokenProvider(
        IAuthorizationTokenProvider tokenProvider,
        RedisLazy redis,
        ILogger<CachedAuthorizationTokenProvider> logger)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Unlike the other two arguments, redis is not checked for null here.
        _redis = redis;
    }
    public async Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Try to get token from cache first
            var cachedToken = await _redis.Value.StringGetAsync(_cacheKey);
            // A missing or expired key gives no value, which falls through to making a new token.
            if (cachedToken.HasValue)
            {
                _logger.LogDebug("Using cached Apple authorization token");
                return cachedToken;
            }

            // If not in cache, get a new token
            _logger.LogDebug("Cache miss - generating new Apple authorization token");
            // The new token is returned only after it has been written, so a failed cache write
            // surfaces as an error.
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);
            
            // Cache the new token
            await _redis.Value.StringSetAsync(_cacheKey, token, TimeSpan.FromSeconds(_lifeTimeSec));
            _logger.LogDebug("Cached Apple authorization token for {Seconds} seconds", _lifeTimeSec);
            
            return token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get cached Apple authorization token");
            // The error is logged and rethrown unchanged, so callers still see the original
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Resets the cache for the authorization token
    /// </summary>
    /// <returns>A task that completes when the cached token has been removed</returns>
    public Task ResetCache()
    {
        _logger.LogInformation("Resetting cached Apple authorization token");
        // Deleting the key makes the next GetTokenAsync call make a new token.
        return _redis.Value.KeyDeleteAsync(_cacheKey);
    }
}
