namespace Lorvivio.Sanquhar.Configuration;

/// <summary>
/// Configuration for Polly resilience pipelines.
/// </summary>
public class ResilienceOptions
{
    /// <summary>
    /// Enable resilience pipelines (retry + circuit breaker).
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of retry attempts. Default: 3.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Circuit breaker failure threshold. Default: 5.
    /// </summary>
    public int CircuitBreakerThreshold { get; set; } = 5;

    /// <summary>
    /// Circuit breaker break duration in seconds. Default: 30.
    /// </summary>
    public int CircuitBreakerBreakDurationSeconds { get; set; } = 30;

    /// <summary>
    /// Timeout for operations in seconds. Default: 30.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
