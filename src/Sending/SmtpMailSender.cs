/*
 * Sends one message per call over its own SMTP connection. It optionally checks every address with
 * the injected validator, converts the library's MailMessage into a MimeKit MimeMessage, then
 * connects, authenticates when credentials are set, sends and disconnects. Conversion fills gaps
 * from MailSettings (sender address and name, reply-to) and maps priority, headers, bodies and
 * attachments. A failure at any step is logged with the recipient list and rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using MailKit.Net.Smtp;
using Lorvivio.Sanquhar.Configuration;
using Lorvivio.Sanquhar.Logging;
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Validation;

namespace Lorvivio.Sanquhar.Sending;

/// <summary>
/// Implementation of the email sender using SMTP
/// </summary>
public class SmtpMailSender : IMailSender
{
    private readonly SmtpSettings _settings;
    private readonly MailSettings _mailSettings;
    private readonly ILogger<SmtpMailSender> _logger;
    private readonly IEmailValidator? _emailValidator;

    /// <summary>
    /// Initializes a new instance of the SmtpMailSender class
    /// </summary>
    public SmtpMailSender(
        IOptions<SmtpSettings> settings,
        IOptions<MailSettings> mailSettings,
        ILogger<SmtpMailSender> logger,
        IEmailValidator? emailValidator = null)
    {
        _settings = settings.Value;
        _mailSettings = mailSettings.Value;
        _logger = logger;
        _emailValidator = emailValidator;
    }

    /// <inheritdoc/>
    public async Task SendAsync(Models.MailMessage message)
    {
        try
        {
            _logger.LogInformation("Preparing to send email to {Recipients}", string.Join(", ", message.To));

            // Validate email addresses if validation is enabled
            if (_mailSettings.EnableEmailValidation && _emailValidator != null)
            {
                // Runs before conversion, so with validation on, a bad address surfaces as
                // ArgumentException rather than a MimeKit parse error.
                ValidateEmailAddresses(message);
            }

            var mimeMessage = ConvertToMimeMessage(message);

            // A new client per message with nothing pooled; the using declaration disposes it even
            // if connect, authenticate or send throws. EnableSsl selects STARTTLS on the
            // configured port; false runs the session with no TLS at all.
            using var client = new SmtpClient();
            // Connect to the SMTP server
            await client.ConnectAsync(_settings.Host, _settings.Port, _settings.EnableSsl ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.None);

            // Authenticate if credentials are provided
            if (!string.IsNullOrEmpty(_settings.Username) && !string.IsNullOrEmpty(_settings.Password))
            {
                // Both username and password must be non-empty; with either missing, the session
                // stays anonymous.
                await client.AuthenticateAsync(_settings.Username, _settings.Password);
            }

            // Send the message
            await client.SendAsync(mimeMessage);
            // true sends QUIT so the server ends the session cleanly before the client is
            // disposed.
            await client.DisconnectAsync(true);

            _logger.LogInformation("Email sent successfully to {Recipients}", string.Join(", ", message.To));
        }
        catch (Exception ex)
        {
            // Covers validation, parsing and SMTP errors alike; an empty To list logs an empty
            // string.
            _logger.LogError(ex, "Failed to send email to {Recipients}", string.Join(", ", message.To));
            throw;
        }
    }

    /// <summary>
    /// Validates all email addresses in the message
    /// </summary>
    /// <param name="message">The message to validate</param>
    private void ValidateEmailAddresses(Models.MailMessage message)
    {
        // With no validator registered, nothing is checked, even when the method is called without
        // the caller's guard.
        if (_emailValidator == null)
        {
            return;
        }

        // Checks run To, Cc, Bcc, then From, and stop at the first invalid address, whose value
        // goes into the exception text.
        foreach (var recipient in message.To)
        {
            if (!_emailValidator.IsValid(recipient))
            {
                throw new ArgumentException($"Invalid recipient email address: {recipient}");
            }
        }

        foreach (var cc in message.Cc)
        {
            if (!_emailValidator.IsValid(cc))
            {
                throw new ArgumentException($"Invalid CC email address: {cc}");
            }
        }

        foreach (var bcc in message.Bcc)
        {
            if (!_emailValidator.IsValid(bcc))
            {
                throw new ArgumentException($"Invalid BCC email address: {bcc}");
            }
        }

        // An empty From is skipped, and the DefaultFrom that ConvertToMimeMessage substitutes for
        // it never passes through the validator.
        if (!string.IsNullOrEmpty(message.From) && !_emailValidator.IsValid(message.From))
        {
            throw new ArgumentException($"Invalid sender email address: {message.From}");
        }
    }

    /// <summary>
    /// Converts our MailMessage to a MimeMessage
    /// </summary>
    private MimeMessage ConvertToMimeMessage(Models.MailMessage message)
    {
        var mimeMessage = new MimeMessage();

        // Set from address
        var fromAddress = string.IsNullOrEmpty(message.From) ? _mailSettings.DefaultFrom : message.From;
        // DefaultFromName is used even when message.From overrides the address; when it is null,
        // the address doubles as the display name.
        var fromName = _mailSettings.DefaultFromName ?? fromAddress;
        mimeMessage.From.Add(new MailboxAddress(fromName, fromAddress));

        // Set to addresses
        foreach (var to in message.To)
        {
            // MailboxAddress.Parse throws a ParseException on unreadable text, which aborts the
            // send even with validation off.
            mimeMessage.To.Add(MailboxAddress.Parse(to));
        }

        // Set cc addresses
        foreach (var cc in message.Cc)
        {
            mimeMessage.Cc.Add(MailboxAddress.Parse(cc));
        }

        // Set bcc addresses
        foreach (var bcc in message.Bcc)
        {
            mimeMessage.Bcc.Add(MailboxAddress.Parse(bcc));
        }

        // Set reply-to address
        var replyTo = message.ReplyTo ?? _mailSettings.DefaultReplyTo;
        // ?? replaces only null: an empty-string ReplyTo gets no default and is then skipped here,
        // so no Reply-To header is written.
        if (!string.IsNullOrEmpty(replyTo))
        {
            mimeMessage.ReplyTo.Add(MailboxAddress.Parse(replyTo));
        }

        // Set subject
        mimeMessage.Subject = message.Subject;

        // Set priority
        mimeMessage.Priority = message.Priority switch
        {
            Models.MailPriority.Low => MessagePriority.NonUrgent,
            Models.MailPriority.High => MessagePriority.Urgent,
            _ => MessagePriority.Normal
        };

        // Add custom headers
        foreach (var header in message.Headers)
        {
            // Custom headers are added after the standard fields, in dictionary enumeration order.
            mimeMessage.Headers.Add(header.Key, header.Value);
        }

        // Create the message body
        var builder = new BodyBuilder();

        // Set HTML body if available
        if (!string.IsNullOrEmpty(message.HtmlBody))
        {
            // Empty bodies stay unset; when both HTML and text are set, BodyBuilder produces a
            // multipart/alternative body.
            builder.HtmlBody = message.HtmlBody;
        }

        // Set text body if available
        if (!string.IsNullOrEmpty(message.Body))
        {
            builder.TextBody = message.Body;
        }

        // Add attachments
        foreach (var attachment in message.Attachments)
        {
            // The ContentType string must parse as a MIME type or the send fails; the model
            // defaults it to application/octet-stream.
            builder.Attachments.Add(
                attachment.FileName,
                attachment.Content,
                MimeKit.ContentType.Parse(attachment.ContentType));
        }

        // Set the body of the message
        mimeMessage.Body = builder.ToMessageBody();

        return mimeMessage;
    }
}
