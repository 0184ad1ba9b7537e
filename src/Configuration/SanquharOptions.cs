namespace Lorvivio.Sanquhar.Configuration;

/// <summary>
/// Global Sanquhar configuration options.
/// </summary>
public class SanquharOptions
{
    /// <summary>
    /// Path to the template directory (relative or absolute).
    /// </summary>
    public string TemplatePath { get; set; } = "EmailTemplates";

    /// <summary>
    /// Enable template caching. Default: true.
    /// </summary>
    public bool EnableTemplateCache { get; set; } = true;

    /// <summary>
    /// Template cache expiration in minutes. Default: 60.
    /// </summary>
    public int TemplateCacheExpirationMinutes { get; set; } = 60;

    /// <summary>
    /// Maximum number of templates to cache. Default: 100.
    /// </summary>
    public int TemplateCacheSizeLimit { get; set; } = 100;

    /// <summary>
    /// Resilience pipeline configuration.
    /// </summary>
    public ResilienceOptions Resilience { get; set; } = new();
}
