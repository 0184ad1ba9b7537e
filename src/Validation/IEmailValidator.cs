namespace Lorvivio.Sanquhar.Validation;

/// <summary>
/// Validates email addresses.
/// </summary>
public interface IEmailValidator
{
    /// <summary>
    /// Validates an email address according to RFC 5321 SMTP specification.
    /// </summary>
    bool IsValid(string email);
}
