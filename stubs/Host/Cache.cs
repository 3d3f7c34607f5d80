/*
 * Stand-in for the host (EPiServer CMS): the synchronized object cache the add-on reads and fills,
 * with one implementation that keeps entries in a MemoryCache with the given expiry.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;

namespace EPiServer.Framework.Cache;

public enum ReadStrategy
{
    Immediate,
    Wait
}

public enum CacheTimeoutType
{
    Absolute,
    Sliding
}

public class CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
{
    public TimeSpan Expiration { get; } = expiration;
    public CacheTimeoutType TimeoutType { get; } = timeoutType;
}

public interface ISynchronizedObjectInstanceCache
{
    bool TryGet<T>(string key, ReadStrategy readStrategy, [MaybeNullWhen(false)] out T value);
    void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
}

public class MemoryObjectInstanceCache : ISynchronizedObjectInstanceCache
{
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());

    public bool TryGet<T>(string key, ReadStrategy readStrategy, [MaybeNullWhen(false)] out T value) =>
        _cache.TryGetValue(key, out value);

    public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
    {
        var options = new MemoryCacheEntryOptions();
        if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding)
            options.SlidingExpiration = evictionPolicy.Expiration;
        else
            options.AbsoluteExpirationRelativeToNow = evictionPolicy.Expiration;
        _cache.Set(key, value, options);
    }
}

public static class SynchronizedObjectInstanceCacheExtensions
{
    private static readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Returns the cached value, or reads, caches and returns it. With ReadStrategy.Wait concurrent
    /// misses wait for one read instead of each reading.
    /// </summary>
    public static async Task<T> ReadThrough<T>(this ISynchronizedObjectInstanceCache cache, string key,
        Func<Task<T>> readValue, Func<T, CacheEvictionPolicy> evictionPolicy, ReadStrategy readStrategy) where T : notnull
    {
        if (cache.TryGet(key, readStrategy, out T? cached))
            return cached;
        if (readStrategy == ReadStrategy.Wait)
            await _lock.WaitAsync();
        try
        {
            if (cache.TryGet(key, readStrategy, out cached))
                return cached;
            var value = await readValue();
            cache.Insert(key, value, evictionPolicy(value));
            return value;
        }
        finally
        {
            if (readStrategy == ReadStrategy.Wait)
                _lock.Release();
        }
    }
}
