/*
 * Tests the SMTP health check against a running fake server and against a port that is closed,
 * then tests the retry, circuit breaker and timeout pipelines from ResiliencePolicies one at a
 * time and combined. The resilience tests count calls in a local variable, so the assertions can
 * show how many attempts a pipeline made. The slow operations pass the pipeline's token to
 * Task.Delay, so a timeout cancels the wait instead of letting it run for 30 seconds.
 */
using System.Net;
using System.Net.Sockets;
using Lorvivio.Sanquhar.Resilience;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Polly.CircuitBreaker;
using Polly.Timeout;

namespace Lorvivio.Sanquhar.Tests;

public class HealthAndResilienceTests
{
    [Fact]
    public async Task SmtpHealthCheck_is_healthy_against_the_server_and_unhealthy_on_a_closed_port()
    {
        using var host = new MailHost();
        // Port 0 makes the OS pick a free port; stopping the listener at once leaves a port number
        // with nothing listening on it when the health check dials it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var running = host.Build();
        // Both providers share one host and its template folder; only the closed one overrides the
        // port setting.
        using var closed = host.Build(("Sanquhar:Smtp:Port", closedPort.ToString()));

        var healthy = await running.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        var unhealthy = await closed.GetRequiredService<HealthCheckService>().CheckHealthAsync();

        Assert.Equal(HealthStatus.Healthy, healthy.Entries["sanquhar_smtp"].Status);
        Assert.Equal(HealthStatus.Unhealthy, unhealthy.Entries["sanquhar_smtp"].Status);
        // The unhealthy entry has to carry the connection error, not just the status.
        Assert.NotNull(unhealthy.Entries["sanquhar_smtp"].Exception);
    }

    [Fact]
    public async Task Retry_runs_the_operation_again()
    {
        var calls = 0;
        // With one retry allowed, the first call throws IOException and the second returns calls,
        // which is then 2, so a result of 2 means exactly one retry ran.
        var result = await ResiliencePolicies.CreateRetryPolicy<int>(1)
            .ExecuteAsync(_ => ++calls == 1 ? throw new IOException() : ValueTask.FromResult(calls));

        Assert.Equal(2, result);
    }

    [Fact]
    public async Task Circuit_breaker_opens_once_the_threshold_of_calls_failed()
    {
        var pipeline = ResiliencePolicies.CreateCircuitBreakerPolicy<int>(failureThreshold: 2);
        var calls = 0;
        ValueTask<int> Fail(CancellationToken _) { calls++; throw new IOException(); }

        await Assert.ThrowsAsync<IOException>(() => pipeline.ExecuteAsync(Fail).AsTask());
        // One failed call is below the minimum throughput, so the circuit stays closed.
        await Assert.ThrowsAsync<IOException>(() => pipeline.ExecuteAsync(Fail).AsTask());
        // The third call is refused by the open circuit before Fail runs, which is why the count
        // stays at 2.
        await Assert.ThrowsAsync<BrokenCircuitException>(() => pipeline.ExecuteAsync(Fail).AsTask());
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task Timeout_cancels_a_slow_operation()
    {
        var pipeline = ResiliencePolicies.CreateTimeoutPolicy<int>(TimeSpan.FromMilliseconds(100));

        // The delay observes the pipeline's token, so after 100 ms it is cancelled, and the
        // pipeline reports it as TimeoutRejectedException.
        await Assert.ThrowsAsync<TimeoutRejectedException>(() => pipeline.ExecuteAsync(async token =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30), token);
            return 1;
        }).AsTask());
    }

    [Fact]
    public async Task Combined_policy_retries_through_the_breaker_within_the_timeout()
    {
        var calls = 0;
        var pipeline = ResiliencePolicies.CreateCombinedPolicy<int>(maxRetryAttempts: 1, circuitBreakerThreshold: 2);

        // One IOException is retried once and the second call returns 2; a single failure does not
        // open a breaker with a threshold of 2.
        Assert.Equal(2, await pipeline.ExecuteAsync(_ => ++calls == 1 ? throw new IOException() : ValueTask.FromResult(calls)));
        // A second combined pipeline with a 100 ms timeout shows that the timeout still ends a
        // slow call inside the combined pipeline.
        var slow = ResiliencePolicies.CreateCombinedPolicy<int>(maxRetryAttempts: 1, timeout: TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAsync<TimeoutRejectedException>(() => slow.ExecuteAsync(async token =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30), token);
            return 1;
        }).AsTask());
    }
}
