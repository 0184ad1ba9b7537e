/*
 * Listens to the library's meter while one message is sent and one fails. It then checks the sent
 * counter, the duration histogram and the failure counter from the same run. Parallel runs are
 * disabled because any other send in the process would add measurements to the same list.
 */
using System.Diagnostics.Metrics;
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Sanquhar.Tests;

// The meter is shared by every EmailMetrics, so no other send may run beside this test.
[CollectionDefinition(nameof(MetricsTests), DisableParallelization = true)]
[Collection(nameof(MetricsTests))]
public class MetricsTests
{
    [Fact]
    public async Task SendAsync_records_sent_count_duration_and_failures()
    {
        using var host = new MailHost();
        using var services = host.Build();
        var mail = services.GetRequiredService<IMailService>();
        var seen = new List<(string Name, double Value, Dictionary<string, object?> Tags)>();
        using var listener = new MeterListener();
        // Only instruments of the Lorvivio.Sanquhar meter are enabled, so measurements from other
        // meters never reach seen.
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == "Lorvivio.Sanquhar") l.EnableMeasurementEvents(instrument);
        };
        // Counters publish long values and the histogram publishes double values, so both
        // callbacks are needed. The tags are copied into a dictionary because the span is valid
        // only during the callback.
        listener.SetMeasurementEventCallback<long>((i, value, tags, _) => seen.Add((i.Name, value, new(tags.ToArray()))));
        listener.SetMeasurementEventCallback<double>((i, value, tags, _) => seen.Add((i.Name, value, new(tags.ToArray()))));
        listener.Start();

        // The message has two recipients, which should give one sent measurement with the value 2.
        await mail.SendAsync(new MailMessage { To = { "a@example.com", "b@example.com" }, Body = "hi" });
        // A message with no recipients fails with InvalidOperationException, which produces the
        // failure count and a second duration tagged false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => mail.SendAsync(new MailMessage()));

        var sent = Assert.Single(seen, m => m.Name == "sanquhar.emails.sent");
        Assert.Equal(2, sent.Value);
        Assert.Equal("smtp", sent.Tags["provider"]);
        var durations = seen.Where(m => m.Name == "sanquhar.email.send.duration").ToList();
        // The successful send is recorded first, so the durations read true and then false in that
        // order.
        Assert.Equal([true, false], durations.Select(m => m.Tags["success"]));
        var failed = Assert.Single(seen, m => m.Name == "sanquhar.emails.failed");
        Assert.Equal("InvalidOperationException", failed.Tags["error_type"]);
    }
}
