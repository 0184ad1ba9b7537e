/*
 * Checks an address against the RFC 5321 limits: one '@', a local part of 1 to 64 characters
 * written as dot-separated atoms, and a domain of at most 255 characters made of dot-separated
 * labels of letters, digits and inner hyphens, the whole path at most 254 characters.
 */
namespace Lorvivio.Sanquhar.Validation;

/// <summary>
/// Validates email addresses by the RFC 5321 length and syntax rules.
/// </summary>
public class EmailValidator : IEmailValidator
{
    private const string AtomSpecials = "!#$%&'*+-/=?^_`{|}~";

    /// <inheritdoc/>
    public bool IsValid(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254)
        {
            return false;
        }

        var at = email.IndexOf('@');
        if (at < 0 || at != email.LastIndexOf('@'))
        {
            return false;
        }

        var local = email[..at];
        var domain = email[(at + 1)..];
        if (local.Length is 0 or > 64 || domain.Length is 0 or > 255)
        {
            return false;
        }

        return local.Split('.').All(atom => atom.Length > 0 &&
                   atom.All(c => char.IsAsciiLetterOrDigit(c) || AtomSpecials.Contains(c)))
               && domain.Split('.').All(label => label.Length is > 0 and <= 63 &&
                   label[0] != '-' && label[^1] != '-' &&
                   label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }
}
