namespace Lorvivio.Sanquhar.Models;

/// <summary>
/// Represents an email message to be sent
/// </summary>
public class MailMessage
{
    /// <summary>
    /// Subject of the email
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Plain text body of the email
    /// </summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// HTML body of the email
    /// </summary>
    public string HtmlBody { get; set; } = string.Empty;

    /// <summary>
    /// List of recipient email addresses
    /// </summary>
    public List<string> To { get; set; } = new();

    /// <summary>
    /// List of CC email addresses
    /// </summary>
    public List<string> Cc { get; set; } = new();

    /// <summary>
    /// List of BCC email addresses
    /// </summary>
    public List<string> Bcc { get; set; } = new();

    /// <summary>
    /// Sender email address
    /// </summary>
    public string From { get; set; } = string.Empty;

    /// <summary>
    /// Email address to reply to (optional)
    /// </summary>
    public string? ReplyTo { get; set; }

    /// <summary>
    /// Priority level of the email
    /// </summary>
    public MailPriority Priority { get; set; } = MailPriority.Normal;

    /// <summary>
    /// List of attachments to include in the email
    /// </summary>
    public List<MailAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// Custom headers to add to the email
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}
