/*
 * Renders Razor .cshtml files from one configured folder through RazorLight, optionally keeping
 * the raw template text in an IMemoryCache. Each render builds a key from the template name and
 * model type, renders cached text when present, and otherwise reads the file, renders it and
 * stores its text for a configured number of minutes. A missing file raises FileNotFoundException,
 * which MailService treats as an absent optional template.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lorvivio.Sanquhar.Configuration;
using RazorLight;
using Path = System.IO.Path;

namespace Lorvivio.Sanquhar.Rendering;

/// <summary>
/// Template renderer using Razor templates
/// </summary>
public class RazorTemplateRenderer : ITemplateRenderer
{
    private readonly IRazorLightEngine _razorEngine;
    private readonly IMemoryCache? _cache;
    private readonly ILogger<RazorTemplateRenderer> _logger;
    private readonly SanquharOptions _options;
    private readonly string _templatePath;

    /// <summary>
    /// Initializes a new instance of the RazorTemplateRenderer class
    /// </summary>
    public RazorTemplateRenderer(
        IRazorLightEngine razorEngine,
        IOptions<SanquharOptions> options,
        ILogger<RazorTemplateRenderer> logger,
        IMemoryCache? cache = null)
    {
        _razorEngine = razorEngine;
        _cache = cache;
        _logger = logger;
        // A relative TemplatePath is resolved once, against the current directory: "Templates"
        // under /app becomes /app/Templates, and later directory changes don't move it.
        _options = options.Value;

        // Set fixed template path
        _templatePath = Path.IsPathRooted(_options.TemplatePath)
            ? _options.TemplatePath
            : Path.Combine(Directory.GetCurrentDirectory(), _options.TemplatePath);

        _logger.LogInformation("RazorTemplateRenderer initialized with template path: {TemplatePath}", _templatePath);
    }

    /// <inheritdoc/>
    public async Task<string> RenderAsync<TModel>(string templateName, TModel model)
    {
        try
        {
            // The key joins name and model type, e.g. "Welcome" with MyApp.WelcomeModel gives
            // "template_Welcome_MyApp.WelcomeModel", so one template used with two model types
            // gets two entries.
            _logger.LogDebug("Rendering template {TemplateName}", templateName);

            // Create a cache key based on the template name and model type
            string cacheKey = $"template_{templateName}_{typeof(TModel).FullName}";

            // Try to get the template from cache
            if (_options.EnableTemplateCache && _cache != null &&
                _cache.TryGetValue(cacheKey, out string? cachedTemplate) && cachedTemplate != null)
            {
                _logger.LogDebug("Using cached template for {TemplateName}", templateName);
                // Cached text is rendered without touching the file, so an edited or deleted
                // template keeps its old content until the entry expires.
                return await _razorEngine.CompileRenderStringAsync(cacheKey, cachedTemplate, model);
            }

            // Load the template file
            var templateFilePath = Path.Combine(_templatePath, $"{templateName}.cshtml");

            // Checked up front so a missing file yields a FileNotFoundException carrying the full
            // path, the case MailService catches for "_Subject" and "_Text".
            if (!File.Exists(templateFilePath))
            {
                _logger.LogError("Template file not found: {TemplatePath}", templateFilePath);
                throw new FileNotFoundException($"Template file not found: {templateFilePath}");
            }

            // Read the template file
            var templateContent = await File.ReadAllTextAsync(templateFilePath);

            // Compile the template
            var renderedTemplate = await _razorEngine.CompileRenderStringAsync(cacheKey, templateContent, model);

            // Cache the template if enabled
            if (_options.EnableTemplateCache && _cache != null)
            {
                // Only source text is cached, not output, so each call still renders its own
                // model; expiry is absolute, so with 10 minutes the entry is dropped ten minutes
                // after storing however often it is read.
                var cacheOptions = new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_options.TemplateCacheExpirationMinutes),
                    Size = 1 // Count each template as 1 unit
                };

                _cache.Set(cacheKey, templateContent, cacheOptions);
                _logger.LogDebug("Cached template {TemplateName}", templateName);
            }

            _logger.LogInformation("Successfully rendered template {TemplateName}", templateName);
            return renderedTemplate;
        }
        catch (Exception ex)
        {
            // A missing file is logged twice: above with its path, and here with the exception.
            _logger.LogError(ex, "Error rendering template {TemplateName}", templateName);
            throw;
        }
    }
}
