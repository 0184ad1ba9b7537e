/*
 * Records sending metrics on System.Diagnostics.Metrics under a meter named after the library:
 * a counter of sent e-mails, a counter of failed sends and a histogram of send durations in
 * milliseconds, each tagged with the provider and, where given, success or error type.
 */
using System.Diagnostics.Metrics;

namespace Lorvivio.Sanquhar.Telemetry;

/// <summary>
/// Email sending metrics.
/// </summary>
public class EmailMetrics
{
    private static readonly Meter _meter = new("Lorvivio.Sanquhar");

    private readonly Counter<long> _emailsSent =
        _meter.CreateCounter<long>("sanquhar.emails.sent", "{email}", "Number of e-mails sent");

    private readonly Counter<long> _emailsFailed =
        _meter.CreateCounter<long>("sanquhar.emails.failed", "{email}", "Number of failed sends");

    private readonly Histogram<double> _sendDuration =
        _meter.CreateHistogram<double>("sanquhar.email.send.duration", "ms", "Duration of a send");

    public void RecordEmailSent(string provider, int count)
    {
        _emailsSent.Add(count, new KeyValuePair<string, object?>("provider", provider));
    }

    public void RecordSendDuration(double milliseconds, string provider, bool success)
    {
        _sendDuration.Record(milliseconds,
            new KeyValuePair<string, object?>("provider", provider),
            new KeyValuePair<string, object?>("success", success));
    }

    public void RecordEmailFailed(string provider, string errorType)
    {
        _emailsFailed.Add(1,
            new KeyValuePair<string, object?>("provider", provider),
            new KeyValuePair<string, object?>("error_type", errorType));
    }
}
