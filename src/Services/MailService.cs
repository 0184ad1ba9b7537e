/*
 * Turns a named template and a model into a message, and sends messages through the injected
 * sender with logging and optional metrics around each send. CreateFromTemplateAsync renders up to
 * three templates that share one name stem (body, "_Subject", "_Text") and takes the sender fields
 * from MailSettings. SendFromTemplateAsync chains that with adding recipients and SendAsync.
 * SendAsync rejects a message with no To entries and times the send, and every public method logs
 * a failure before rethrowing it unchanged.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lorvivio.Sanquhar.Configuration;
using Lorvivio.Sanquhar.Logging;
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Rendering;
using Lorvivio.Sanquhar.Sending;
using Lorvivio.Sanquhar.Telemetry;

namespace Lorvivio.Sanquhar.Services;

/// <summary>
/// Implementation of the mail service
/// </summary>
public class MailService : IMailService
{
    private readonly ITemplateRenderer _templateRenderer;
    private readonly IMailSender _mailSender;
    private readonly ILogger<MailService> _logger;
    private readonly MailSettings _settings;
    /// <summary>
    /// Optional; when no EmailMetrics is supplied, every metric call below is skipped through the
    /// null-conditional operator.
    /// </summary>
    private readonly EmailMetrics? _metrics;

    /// <summary>
    /// Initializes a new instance of the MailService class
    /// </summary>
    public MailService(
        ITemplateRenderer templateRenderer,
        IMailSender mailSender,
        IOptions<MailSettings> settings,
        ILogger<MailService> logger,
        EmailMetrics? metrics = null)
    {
        _templateRenderer = templateRenderer;
        _mailSender = mailSender;
        _logger = logger;
        _settings = settings.Value;
        _metrics = metrics;
    }

    /// <inheritdoc/>
    public async Task<Models.MailMessage> CreateFromTemplateAsync<TModel>(string templateName, TModel model)
    {
        try
        {
            _logger.LogInformation("Creating email from template {TemplateName}", templateName);

            // Render the template
            var body = await _templateRenderer.RenderAsync(templateName, model);

            // Try to get the subject from a matching template with _Subject suffix
            string subject;
            try
            {
                // For templateName "Welcome" this renders "Welcome_Subject" with the same model;
                // Trim removes surrounding whitespace and line breaks from the template file so
                // they don't reach the Subject header.
                subject = await _templateRenderer.RenderAsync($"{templateName}_Subject", model);
                subject = subject.Trim();
            }
            catch (FileNotFoundException)
            {
                _logger.LogWarning("Subject template not found for {TemplateName}, using default subject", templateName);
                // E.g. "Welcome" yields the subject "Email from Welcome".
                subject = $"Email from {templateName}";
            }

            // Try to get plain text version
            string? plainTextBody = null;
            try
            {
                // A missing "_Text" file leaves plainTextBody null; any other rendering error
                // propagates, as with the subject.
                plainTextBody = await _templateRenderer.RenderAsync($"{templateName}_Text", model);
            }
            catch (FileNotFoundException)
            {
                _logger.LogDebug("Plain text template not found for {TemplateName}, HTML-only email will be sent", templateName);
                // Plain text is optional - HTML-only emails are fine
            }

            // Create the mail message
            var message = new Models.MailMessage
            {
                HtmlBody = body,
                Body = plainTextBody ?? string.Empty, // Use plain text if available, otherwise empty
                Subject = subject,
                From = _settings.DefaultFrom,
                ReplyTo = _settings.DefaultReplyTo
            };

            _logger.LogInformation("Successfully created email from template {TemplateName}", templateName);
            return message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating email from template {TemplateName}", templateName);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task SendAsync(Models.MailMessage message)
    {
        // One GUID ties the started, succeeded and failed log entries of a single send together.
        var operationId = Guid.NewGuid().ToString();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogEmailSendingStarted(operationId);

            // Validate that there are recipients
            if (message.To.Count == 0)
            {
                // Only To is checked, so a message with Cc or Bcc but an empty To is rejected; the
                // throw sits inside the try and is logged and counted as an
                // "InvalidOperationException" failure.
                throw new InvalidOperationException("Cannot send email without recipients");
            }

            // Send the email
            await _mailSender.SendAsync(message);

            stopwatch.Stop();
            _logger.LogEmailSentSuccessfully(operationId, message.To.Count);

            // Record metrics
            _metrics?.RecordEmailSent("smtp", message.To.Count);
            // Duration is recorded on both paths, separated only by the success flag.
            _metrics?.RecordSendDuration(stopwatch.Elapsed.TotalMilliseconds, "smtp", true);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // The short type name, e.g. "ArgumentException", is the failure tag for both the log
            // and the metric.
            var errorType = ex.GetType().Name;
            _logger.LogEmailSendFailed(operationId, errorType, ex);

            // Record failure metrics
            _metrics?.RecordEmailFailed("smtp", errorType);
            _metrics?.RecordSendDuration(stopwatch.Elapsed.TotalMilliseconds, "smtp", false);

            throw;
        }
    }

    /// <inheritdoc/>
    public async Task SendFromTemplateAsync<TModel>(string templateName, TModel model, params string[] recipients)
    {
        try
        {
            // recipients may be empty; the message is still rendered and SendAsync then rejects
            // it.
            _logger.LogInformation("Creating and sending email from template {TemplateName} to {RecipientCount} recipients", templateName, recipients.Length);

            // Create the message
            var message = await CreateFromTemplateAsync(templateName, model);

            // Add recipients
            foreach (var recipient in recipients)
            {
                // Addresses are appended as given, with no trimming or de-duplication.
                message.To.Add(recipient);
            }

            // Send the message
            await SendAsync(message);

            _logger.LogInformation("Email from template {TemplateName} sent successfully", templateName);
        }
        catch (Exception ex)
        {
            // Failures from the inner calls were already logged there; this adds a second entry
            // naming the template.
            _logger.LogError(ex, "Error sending email from template {TemplateName}", templateName);
            throw;
        }
    }
}
