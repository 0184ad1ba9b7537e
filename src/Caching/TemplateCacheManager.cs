/*
 * Stores template strings in the template IMemoryCache and keeps its own running count of entries,
 * because IMemoryCache cannot enumerate them. Writes are serialised by a semaphore. Each entry
 * costs one size unit and registers an eviction callback that decrements the count, so removals,
 * expiries and replacements all lower it. Reads and removals go straight to the cache without
 * taking the lock.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lorvivio.Sanquhar.Configuration;

namespace Lorvivio.Sanquhar.Caching;

/// <summary>
/// Manages template caching.
/// </summary>
public interface ITemplateCacheManager
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value, TimeSpan? expiration = null);
    Task InvalidateAsync(string key);
    Task ClearAllAsync();
    int GetCacheCount();
}

public class TemplateCacheManager : ITemplateCacheManager
{
    private readonly IMemoryCache _cache;
    private readonly ILogger<TemplateCacheManager> _logger;
    private readonly SanquharOptions _options;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Changed through Interlocked because eviction callbacks run outside the semaphore.
    /// </summary>
    private int _currentCount; // Track cached templates manually

    public TemplateCacheManager(
        IMemoryCache cache,
        IOptions<SanquharOptions> options,
        ILogger<TemplateCacheManager> logger)
    {
        _cache = cache;
        _options = options.Value;
        _logger = logger;
    }

    public Task<string?> GetAsync(string key)
    {
        // The generic TryGetValue also returns false when the key holds a value that is not a
        // string.
        if (_cache.TryGetValue(key, out string? value))
        {
            _logger.LogDebug("Cache hit for key: {Key}", key);
            return Task.FromResult(value);
        }

        _logger.LogDebug("Cache miss for key: {Key}", key);
        return Task.FromResult<string?>(null);
    }

    public async Task SetAsync(string key, string value, TimeSpan? expiration = null)
    {
        await _lock.WaitAsync();
        try
        {
            // Check if adding would exceed limit before setting
            if (_currentCount >= _options.TemplateCacheSizeLimit)
            {
                // Reaching the limit only logs a warning, and only for a new key; the entry is
                // still written below. For example, with a limit of 100 and 100 counted entries, a
                // new key logs the warning but overwriting an existing key does not.
                if (!_cache.TryGetValue(key, out _))
                {
                    _logger.LogWarning(
                        "Template cache size limit reached ({Limit}). Consider increasing the limit.",
                        _options.TemplateCacheSizeLimit);
                }
            }

            var entryOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = expiration ?? TimeSpan.FromMinutes(_options.TemplateCacheExpirationMinutes),
                Size = 1 // Count each template as 1 unit
            };

            // Track evictions
            entryOptions.RegisterPostEvictionCallback((evictedKey, _, reason, _) =>
            {
                // Fires for every eviction reason, including Replaced when SetAsync overwrites a
                // key, so an overwrite increments the count and the old entry's callback
                // decrements it.
                Interlocked.Decrement(ref _currentCount);
                _logger.LogDebug(
                    "Template evicted from cache. Key: {Key}, Reason: {Reason}",
                    evictedKey, reason);
            });

            _cache.Set(key, value, entryOptions);
            Interlocked.Increment(ref _currentCount);
            _logger.LogDebug("Template cached. Key: {Key}, Expiration: {Expiration}",
                key, entryOptions.AbsoluteExpirationRelativeToNow);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task InvalidateAsync(string key)
    {
        // Removing a cached key triggers its eviction callback, which lowers the count; removing
        // an absent key changes nothing.
        _cache.Remove(key);
        _logger.LogInformation("Template invalidated from cache: {Key}", key);
        return Task.CompletedTask;
    }

    public Task ClearAllAsync()
    {
        // MemoryCache doesn't support clearing all entries directly
        // This is a no-op as IMemoryCache cannot enumerate all keys
        _logger.LogWarning(
            "ClearAllAsync called, but IMemoryCache doesn't support clearing all entries. " +
            "Consider restarting the application or using distributed cache.");
        return Task.CompletedTask;
    }

    public int GetCacheCount()
    {
        return _currentCount;
    }
}
