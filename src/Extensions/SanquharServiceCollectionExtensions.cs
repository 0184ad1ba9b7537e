/*
 * Registers the library in a service collection. It binds the Sanquhar, Sanquhar:Smtp and
 * Sanquhar:Mail configuration sections, sizes the template memory cache, and builds a singleton
 * RazorLight engine over the template directory. It then adds the cache manager, renderer,
 * validator, mail service and metrics. The caller's builder callback runs last so it can add the
 * IMailSender implementation; the one-argument overload passes UseSmtp.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Lorvivio.Sanquhar.Caching;
using Lorvivio.Sanquhar.Configuration;
using Lorvivio.Sanquhar.Rendering;
using Lorvivio.Sanquhar.Sending;
using Lorvivio.Sanquhar.Services;
using Lorvivio.Sanquhar.Telemetry;
using Lorvivio.Sanquhar.Validation;
using RazorLight;
using System.IO;

namespace Lorvivio.Sanquhar.Extensions;

/// <summary>
/// Extension methods for registering Sanquhar services in IServiceCollection.
/// </summary>
public static class SanquharServiceCollectionExtensions
{
    private const string TemplateCacheKey = "Sanquhar:Templates";

    /// <summary>
    /// Adds Sanquhar email services with configuration from appsettings.json, using SMTP for sending.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Configuration containing Sanquhar settings.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddSanquhar(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Delegates to the three-argument overload, so SmtpMailSender is the sender whenever only
        // configuration is given.
        return AddSanquhar(services, configuration, builder => UseSmtp(builder));
    }

    /// <summary>
    /// Adds Sanquhar email services with configuration and custom options.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Configuration containing Sanquhar settings.</param>
    /// <param name="configureOptions">Action to configure additional options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddSanquhar(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<SanquharBuilder> configureOptions)
    {
        // Configuration
        services.Configure<SanquharOptions>(configuration.GetSection("Sanquhar"));
        // Nested section, so a key such as Sanquhar:Smtp:Host binds SmtpSettings.Host.
        services.Configure<SmtpSettings>(configuration.GetSection("Sanquhar:Smtp"));
        services.Configure<MailSettings>(configuration.GetSection("Sanquhar:Mail"));

        // Get options for cache size configuration
        var options = configuration.GetSection("Sanquhar").Get<SanquharOptions>() ?? new SanquharOptions();

        // Core services
        services.AddMemoryCache();
        // The templates get a cache of their own, so the SizeLimit below doesn't reach the shared
        // IMemoryCache that other parts of the host write to without a Size.
        services.Configure<MemoryCacheOptions>(TemplateCacheKey, memOptions =>
        {
            // Setting a SizeLimit makes MemoryCache require a Size on every entry, which
            // TemplateCacheManager sets to 1. With the default of 100 the cache holds 100 units; 0
            // or a negative value leaves it unbounded.
            memOptions.SizeLimit = options.TemplateCacheSizeLimit > 0
                ? options.TemplateCacheSizeLimit
                : null;
        });
        services.AddKeyedSingleton<IMemoryCache>(TemplateCacheKey, (sp, _) => new MemoryCache(
            Options.Create(sp.GetRequiredService<IOptionsMonitor<MemoryCacheOptions>>().Get(TemplateCacheKey))));
        
        // Singleton RazorLight engine with caching
        services.AddSingleton<IRazorLightEngine>(sp =>
        {
            // Read again inside the factory, which runs when the engine is first resolved rather
            // than at registration.
            var configOptions = configuration.GetSection("Sanquhar").Get<SanquharOptions>() ?? new SanquharOptions();
            // A relative path is resolved against the process working directory; for example,
            // EmailTemplates with working directory /app becomes /app/EmailTemplates.
            var templatePath = Path.IsPathRooted(configOptions.TemplatePath)
                ? configOptions.TemplatePath
                : Path.Combine(Directory.GetCurrentDirectory(), configOptions.TemplatePath);

            return new RazorLightEngineBuilder()
                .UseFileSystemProject(templatePath)
                .UseMemoryCachingProvider()
                .Build();
        });

        // Singleton, so its semaphore and entry count are shared across all scopes.
        services.AddSingleton<ITemplateCacheManager>(sp => ActivatorUtilities.CreateInstance<TemplateCacheManager>(
            sp, sp.GetRequiredKeyedService<IMemoryCache>(TemplateCacheKey)));
        services.AddScoped<ITemplateRenderer>(sp => ActivatorUtilities.CreateInstance<RazorTemplateRenderer>(
            sp, sp.GetRequiredKeyedService<IMemoryCache>(TemplateCacheKey)));
        services.AddScoped<IEmailValidator, EmailValidator>();
        services.AddScoped<IMailService, MailService>();

        // Telemetry
        services.AddSingleton<EmailMetrics>();

        // Allow custom builder configuration
        var builder = new SanquharBuilder(services);
        // Runs after the core registrations, so anything the callback registers comes later in the
        // collection and wins when a single service of that type is resolved.
        configureOptions(builder);

        return services;
    }

    /// <summary>
    /// Configures Sanquhar to use SMTP for sending emails.
    /// </summary>
    public static SanquharBuilder UseSmtp(this SanquharBuilder builder)
    {
        builder.Services.AddScoped<IMailSender, SmtpMailSender>();
        return builder;
    }

    /// <summary>
    /// Adds health checks for Sanquhar SMTP configuration.
    /// </summary>
    public static IHealthChecksBuilder AddSanquharSmtpCheck(
        this IHealthChecksBuilder builder,
        string name = "sanquhar_smtp",
        params string[] tags)
    {
        // The check reads SmtpSettings through IOptions, which AddSanquhar binds from
        // Sanquhar:Smtp.
        return builder.AddCheck<HealthChecks.SmtpHealthCheck>(name, tags: tags);
    }
}

/// <summary>
/// Builder for configuring Sanquhar options.
/// </summary>
public class SanquharBuilder
{
    public IServiceCollection Services { get; }

    public SanquharBuilder(IServiceCollection services)
    {
        Services = services;
    }
}
