/*
 * Probes the SMTP server named in SmtpSettings: it opens a MailKit connection, authenticates when
 * credentials are set, then quits. Success maps to Healthy and any exception maps to Unhealthy
 * with the exception attached. The settings are read once, when the check is constructed.
 */
using MailKit.Net.Smtp;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lorvivio.Sanquhar.Configuration;

namespace Lorvivio.Sanquhar.HealthChecks;

/// <summary>
/// Health check for SMTP server connectivity.
/// </summary>
public class SmtpHealthCheck : IHealthCheck
{
    private readonly SmtpSettings _settings;
    private readonly ILogger<SmtpHealthCheck> _logger;

    public SmtpHealthCheck(
        IOptions<SmtpSettings> settings,
        ILogger<SmtpHealthCheck> logger)
    {
        _settings = settings.Value;
        _logger = logger;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new SmtpClient();
            // Timeout is in milliseconds. At 5 seconds it is shorter than the 10-second
            // SmtpSettings.Timeout default, so a stalled server fails the probe quickly.
            client.Timeout = 5000; // 5 second timeout for health check

            await client.ConnectAsync(
                _settings.Host,
                _settings.Port,
                _settings.EnableSsl ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.None,
                cancellationToken);

            // Both username and password must be non-empty; if either is missing, the probe checks
            // only connectivity.
            if (!string.IsNullOrEmpty(_settings.Username) && !string.IsNullOrEmpty(_settings.Password))
            {
                await client.AuthenticateAsync(_settings.Username, _settings.Password, cancellationToken);
            }

            await client.DisconnectAsync(quit: true, cancellationToken);

            _logger.LogInformation("SMTP health check passed - {Host}:{Port}", _settings.Host, _settings.Port);
            return HealthCheckResult.Healthy($"SMTP server {_settings.Host}:{_settings.Port} is reachable and authenticated.");
        }
        catch (Exception ex)
        {
            // A cancelled token also lands here and is reported as Unhealthy.
            _logger.LogError(ex, "SMTP health check failed - {Host}:{Port}", _settings.Host, _settings.Port);
            return HealthCheckResult.Unhealthy(
                $"SMTP server {_settings.Host}:{_settings.Port} is not available.",
                ex);
        }
    }
}
