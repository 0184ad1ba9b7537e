namespace Lorvivio.Sanquhar.Models;

/// <summary>
/// Represents a file attachment to include in an email
/// </summary>
public class MailAttachment
{
    /// <summary>
    /// File name of the attachment
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Binary content of the attachment
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// MIME content type for the attachment (e.g., application/pdf)
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";
}
