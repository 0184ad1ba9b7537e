using Lorvivio.Sanquhar.Models;

namespace Lorvivio.Sanquhar.Services;

/// <summary>
/// Provides high-level email sending functionality.
/// </summary>
public interface IMailService
{
    /// <summary>
    /// Sends an email using the provided message.
    /// </summary>
    Task SendAsync(MailMessage message);

    /// <summary>
    /// Creates and sends an email using a Razor template.
    /// </summary>
    /// <typeparam name="TModel">The type of the template model.</typeparam>
    /// <param name="templateName">Template name without extension.</param>
    /// <param name="model">Data to pass to the template.</param>
    /// <param name="recipients">Email addresses to send to.</param>
    Task SendFromTemplateAsync<TModel>(string templateName, TModel model, params string[] recipients);

    /// <summary>
    /// Creates an email message from a template without sending it.
    /// </summary>
    Task<MailMessage> CreateFromTemplateAsync<TModel>(string templateName, TModel model);
}
