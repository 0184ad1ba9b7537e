namespace Lorvivio.Sanquhar.Configuration;

/// <summary>
/// Configuration settings for mail composition.
/// </summary>
public class MailSettings
{
    /// <summary>
    /// Gets or sets the default "From" email address.
    /// </summary>
    public string DefaultFrom { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the default "From" display name.
    /// </summary>
    public string? DefaultFromName { get; set; }

    /// <summary>
    /// Gets or sets the default "Reply-To" email address.
    /// </summary>
    public string? DefaultReplyTo { get; set; }

    /// <summary>
    /// Gets or sets whether to enable email validation.
    /// </summary>
    public bool EnableEmailValidation { get; set; } = true;
}
