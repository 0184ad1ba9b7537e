namespace Lorvivio.Sanquhar.Rendering;

/// <summary>
/// Renders email templates to HTML strings.
/// </summary>
public interface ITemplateRenderer
{
    /// <summary>
    /// Renders a template with the provided model.
    /// </summary>
    /// <typeparam name="TModel">The type of the model.</typeparam>
    /// <param name="templateName">The name of the template (without extension). Example: "Welcome", "PasswordReset".</param>
    /// <param name="model">The data model to pass to the template.</param>
    /// <returns>The rendered HTML string.</returns>
    Task<string> RenderAsync<TModel>(string templateName, TModel model);
}
