/*
 * Abstracts the transport that delivers a composed message; UseSmtp registers the SMTP
 * implementation.
 */
using Lorvivio.Sanquhar.Models;

namespace Lorvivio.Sanquhar.Sending;

/// <summary>
/// Sends mail messages via configured provider (SMTP, SendGrid, etc).
/// </summary>
public interface IMailSender
{
    Task SendAsync(MailMessage message);
}
