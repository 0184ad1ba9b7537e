/*
 * Builds Polly resilience pipelines for send operations: separate retry, circuit-breaker and
 * timeout factories plus one that stacks all three. Every call builds a new pipeline, so
 * circuit-breaker state is shared only by callers that reuse the same returned instance. The
 * standalone factories report retries, state changes and timeouts on the console, while the
 * combined one has no callbacks. The retry base delay and breaker sampling window are fixed;
 * timeout and break duration default to 30 seconds.
 */
using Polly;
using Polly.Retry;

namespace Lorvivio.Sanquhar.Resilience;

/// <summary>
/// Provides standardized resilience policies for email sending operations
/// </summary>
public static class ResiliencePolicies
{
    /// <summary>
    /// Creates a retry policy with exponential backoff and jitter
    /// </summary>
    /// <param name="maxRetryAttempts">Maximum number of retry attempts</param>
    /// <returns>A resilience pipeline with retry policy</returns>
    public static ResiliencePipeline<T> CreateRetryPolicy<T>(int maxRetryAttempts = 3)
    {
        // With the default 3 retries the operation runs at most four times; exponential base
        // delays of about 1 s, 2 s and 4 s are spread by jitter so many failing senders don't
        // retry in step.
        var retryOptions = new RetryStrategyOptions<T>
        {
            MaxRetryAttempts = maxRetryAttempts,
            Delay = TimeSpan.FromSeconds(1),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            OnRetry = args =>
            {
                // Written to the console, not to an ILogger, so these lines bypass the
                // application's logging configuration.
                Console.WriteLine($"Retry attempt {args.AttemptNumber} after {args.RetryDelay}");
                return ValueTask.CompletedTask;
            }
        };

        return new ResiliencePipelineBuilder<T>()
            .AddRetry(retryOptions)
            .Build();
    }

    /// <summary>
    /// Creates a circuit breaker policy
    /// </summary>
    /// <param name="failureThreshold">Number of failures before opening circuit</param>
    /// <param name="breakDuration">Duration to keep circuit open</param>
    /// <returns>A resilience pipeline with circuit breaker policy</returns>
    public static ResiliencePipeline<T> CreateCircuitBreakerPolicy<T>(
        int failureThreshold = 5,
        TimeSpan? breakDuration = null)
    {
        // Opens once at least failureThreshold calls were seen in the rolling 30 s window and half
        // or more failed: with the default 5, three failures in five calls (ratio 0.6) open it,
        // while four failures in four calls don't, since throughput is below 5.
        var circuitBreakerOptions = new Polly.CircuitBreaker.CircuitBreakerStrategyOptions<T>
        {
            FailureRatio = 0.5, // 50% failure rate
            SamplingDuration = TimeSpan.FromSeconds(30),
            MinimumThroughput = failureThreshold,
            BreakDuration = breakDuration ?? TimeSpan.FromSeconds(30),
            OnOpened = args =>
            {
                // While open, calls are rejected at once for breakDuration; a trial call then
                // half-opens the circuit, and its outcome closes or reopens it.
                Console.WriteLine($"Circuit breaker opened at {DateTime.UtcNow}");
                return ValueTask.CompletedTask;
            },
            OnClosed = args =>
            {
                Console.WriteLine($"Circuit breaker closed at {DateTime.UtcNow}");
                return ValueTask.CompletedTask;
            },
            OnHalfOpened = args =>
            {
                Console.WriteLine($"Circuit breaker half-opened at {DateTime.UtcNow}");
                return ValueTask.CompletedTask;
            }
        };

        return new ResiliencePipelineBuilder<T>()
            .AddCircuitBreaker(circuitBreakerOptions)
            .Build();
    }

    /// <summary>
    /// Creates a timeout policy
    /// </summary>
    /// <param name="timeout">Timeout duration</param>
    /// <returns>A resilience pipeline with timeout policy</returns>
    public static ResiliencePipeline<T> CreateTimeoutPolicy<T>(TimeSpan? timeout = null)
    {
        // The timeout cancels the operation's cancellation token after the limit; the operation
        // stops only if it observes that token.
        return new ResiliencePipelineBuilder<T>()
            .AddTimeout(new Polly.Timeout.TimeoutStrategyOptions
            {
                Timeout = timeout ?? TimeSpan.FromSeconds(30),
                OnTimeout = args =>
                {
                    Console.WriteLine($"Operation timed out after {args.Timeout}");
                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    /// <summary>
    /// Creates a combined policy with retry, circuit breaker, and timeout
    /// </summary>
    /// <param name="maxRetryAttempts">Maximum number of retry attempts</param>
    /// <param name="circuitBreakerThreshold">Circuit breaker failure threshold</param>
    /// <param name="timeout">Timeout duration</param>
    /// <param name="breakDuration">Circuit breaker break duration</param>
    /// <returns>A resilience pipeline with combined policies</returns>
    public static ResiliencePipeline<T> CreateCombinedPolicy<T>(
        int maxRetryAttempts = 3,
        int circuitBreakerThreshold = 5,
        TimeSpan? timeout = null,
        TimeSpan? breakDuration = null)
    {
        // No OnRetry callback here, so retries in the combined pipeline are silent.
        var retryOptions = new RetryStrategyOptions<T>
        {
            MaxRetryAttempts = maxRetryAttempts,
            Delay = TimeSpan.FromSeconds(1),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true
        };

        var circuitBreakerOptions = new Polly.CircuitBreaker.CircuitBreakerStrategyOptions<T>
        {
            FailureRatio = 0.5,
            SamplingDuration = TimeSpan.FromSeconds(30),
            MinimumThroughput = circuitBreakerThreshold,
            BreakDuration = breakDuration ?? TimeSpan.FromSeconds(30)
        };

        // Strategies nest in the order added: the timeout is outermost and bounds all attempts
        // plus retry delays (with three retries about 7 s of delay comes out of the same 30 s),
        // and each attempt passes through the breaker, whose rejections propagate up to the retry
        // strategy.
        return new ResiliencePipelineBuilder<T>()
            .AddTimeout(new Polly.Timeout.TimeoutStrategyOptions
            {
                Timeout = timeout ?? TimeSpan.FromSeconds(30)
            })
            .AddRetry(retryOptions)
            .AddCircuitBreaker(circuitBreakerOptions)
            .Build();
    }
}
