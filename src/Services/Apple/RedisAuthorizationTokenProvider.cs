/*
 * Caches the Apple authorization token in Redis so processes using the same Redis share one token.
 * GetTokenAsync reads the fixed key, and on a miss asks the wrapped provider and stores the result
 * with a 30-minute expiry. ResetCache deletes the key, forcing regeneration on the next call.
 */
using Microsoft.Extensions.Logging;
using Sellerix.Purchases.Common.Interfaces;
using Sellerix.Redis.Configuration;

namespace Sellerix.Purchases.Common.Services.Apple;

public class RedisAuthorizationTokenProvider : ICachedAuthorizationTokenProvider
{
    private readonly IAuthorizationTokenProvider _tokenProvider;
    private readonly ILogger _logger;
    private readonly RedisLazy _redis;
    private readonly string _cacheKey = "iosJwt";
    /// <summary>
    /// 30 * 60 = 1800 seconds.
    /// </summary>
    private readonly int _lifeTimeSec = 30 * 60;

    public RedisAuthorizationTokenProvider(IAuthorizationTokenProvider tokenProvider, RedisLazy redis, ILogger logger)
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _redis = redis;
    }

    public async Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Try to get cached token
            var cachedToken = await _redis.Value.StringGetAsync(_cacheKey);

            // A missing or expired key reads as no value and falls through to generating a new
            // token.
            if (cachedToken.HasValue)
            {
                _logger.LogDebug("Using cached Apple authorization token");
                return cachedToken.ToString();
            }

            _logger.LogDebug("Cache miss - generating new Apple authorization token");

            // Generate new token
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);

            // Cache the token
            await _redis.Value.StringSetAsync(_cacheKey, token, TimeSpan.FromSeconds(_lifeTimeSec));
            _logger.LogDebug("Cached Apple authorization token for {Seconds} seconds", _lifeTimeSec);

            return token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get cached Apple authorization token");
            // Redis errors are not worked around by generating an uncached token; the exception
            // reaches the caller after logging.
            throw;
        }
    }

    public Task ResetCache()
    {
        _logger.LogInformation("Resetting cached Apple authorization token");
        // The bool result of the delete, which says whether the key existed, is dropped because
        // the method returns a plain Task.
        return _redis.Value.KeyDeleteAsync(_cacheKey);
    }
}
