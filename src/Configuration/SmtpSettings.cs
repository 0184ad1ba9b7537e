namespace Lorvivio.Sanquhar.Configuration;

/// <summary>
/// Configuration settings for SMTP server.
/// </summary>
public class SmtpSettings
{
    /// <summary>
    /// Gets or sets the SMTP server hostname.
    /// </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SMTP server port.
    /// </summary>
    public int Port { get; set; } = 587;

    /// <summary>
    /// Gets or sets the username for SMTP authentication.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the password for SMTP authentication.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether to enable SSL/TLS encryption.
    /// </summary>
    public bool EnableSsl { get; set; } = true;

    /// <summary>
    /// Gets or sets the timeout for SMTP operations in milliseconds.
    /// </summary>
    public int Timeout { get; set; } = 10000;
}
