using StackExchange.Redis;

namespace Sellerix.Redis.Configuration;

/// <summary>
/// The Redis database, taken from the shared connection on first use of Value.
/// </summary>
public class RedisLazy(Lazy<ConnectionMultiplexer> connection)
    : Lazy<IDatabase>(() => connection.Value.GetDatabase());
