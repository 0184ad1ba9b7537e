/*
 * Gives each test its own fake SMTP server on a random loopback port and its own temporary
 * template folder. Build turns in-memory settings that point Sanquhar at both into a service
 * provider. It can be called several times on one host, and each call returns a separate provider
 * whose settings may be overridden. Dispose stops the server and deletes the folder with every
 * template written into it.
 */
using System.Net;
using Lorvivio.Sanquhar.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;

namespace Lorvivio.Sanquhar.Tests;

/// <summary>
/// A fake SMTP server on a free localhost port and a template folder, joined to AddSanquhar as a
/// caller joins it.
/// </summary>
public sealed class MailHost : IDisposable
{
    public SimpleSmtpServer Server { get; } =
        netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    public string TemplatePath { get; } = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Each later pair replaces the default with the same key. A null value stores null, which the
    /// tests use to blank a setting such as DefaultFromName.
    /// </summary>
    public ServiceProvider Build(params (string Key, string? Value)[] settings)
    {
        // These defaults turn SSL off for the plain-text fake server and give every message a From
        // address when the test sets none.
        var values = new Dictionary<string, string?>
        {
            ["Sanquhar:TemplatePath"] = TemplatePath,
            ["Sanquhar:Smtp:Host"] = "localhost",
            ["Sanquhar:Smtp:Port"] = Server.Configuration.Port.ToString(),
            ["Sanquhar:Smtp:EnableSsl"] = "false",
            ["Sanquhar:Mail:DefaultFrom"] = "noreply@example.com",
            ["Sanquhar:Mail:DefaultFromName"] = "Sanquhar",
        };
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection().AddLogging().AddSanquhar(configuration);
        services.AddHealthChecks().AddSanquharSmtpCheck();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The file is named name.cshtml and overwrites any existing file, so tests pass the same bare
    /// name that RenderAsync and the template methods take.
    /// </summary>
    public void Template(string name, string text) =>
        File.WriteAllText(Path.Combine(TemplatePath, $"{name}.cshtml"), text);

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(TemplatePath, true);
    }
}

public class WelcomeModel
{
    public string Name { get; set; } = string.Empty;
}
