/*
 * Wraps another token provider and keeps its token in an IMemoryCache under a fixed key, so calls
 * within the expiration window reuse one token instead of generating a new one. The entry has an
 * absolute expiration (25 minutes by default) and no sliding window, so heavy use does not extend
 * it. ResetCache removes the entry so the next GetTokenAsync generates a fresh token. Every
 * instance sharing the same IMemoryCache shares the single entry.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Sellerix.Purchases.Common.Interfaces;

namespace Sellerix.Purchases.Common.Services.Apple;

public class MemoryCachedAuthorizationTokenProvider : ICachedAuthorizationTokenProvider
{
    private readonly IAuthorizationTokenProvider _tokenProvider;
    private readonly ILogger _logger;
    private readonly IMemoryCache _memoryCache;
    private readonly TimeSpan _cacheExpiration;
    private readonly string _cacheKey = "apple_ios_jwt_token";

    public MemoryCachedAuthorizationTokenProvider(
        IAuthorizationTokenProvider tokenProvider,
        IMemoryCache memoryCache,
        ILogger logger,
        int cacheExpirationMinutes = 25
    )
    {
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // For example 25 gives a 25-minute lifetime; zero or a negative value makes the later
        // cache Set throw, because an absolute relative expiration must be positive.
        _cacheExpiration = TimeSpan.FromMinutes(cacheExpirationMinutes);
    }

    public async Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Try to get cached token from memory
            if (_memoryCache.TryGetValue(_cacheKey, out string? cachedToken))
            {
                _logger.LogDebug("Using cached Apple authorization token from memory");
                // The stored value is always a token from the inner provider, so it is assumed
                // non-null.
                return cachedToken!;
            }

            _logger.LogDebug("Cache miss - generating new Apple authorization token");

            // Generate new token
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);

            // Cache in memory
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = _cacheExpiration,
                SlidingExpiration = null, // No sliding expiration
                Priority = CacheItemPriority.High
            };

            // High priority makes the entry less likely to be evicted under memory pressure before
            // it expires.
            _memoryCache.Set(_cacheKey, token, cacheOptions);
            _logger.LogDebug("Cached Apple authorization token for {Minutes} minutes", _cacheExpiration.TotalMinutes);

            return token;
        }
        catch (Exception ex)
        {
            // Nothing is cached when token generation fails; the error is logged and rethrown to
            // the caller.
            _logger.LogError(ex, "Failed to get cached Apple authorization token");
            throw;
        }
    }

    public Task ResetCache()
    {
        _logger.LogInformation("Resetting cached Apple authorization token");
        _memoryCache.Remove(_cacheKey);
        // Removal is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
