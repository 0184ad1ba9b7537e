// Sends one plain and one template message through Sanquhar to a fake SMTP server started here,
// then prints what the server received. Usage: dotnet run --project example -- a@example.com
using System.Net;
using Lorvivio.Sanquhar.Extensions;
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

// With no command-line arguments, one fixed address receives both messages; otherwise every
// argument becomes a To recipient of each message.
var recipients = args.Length > 0 ? args : ["someone@example.com"];

// The template folder and appsettings.json are copied to the output, so relative paths start there.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// The file is read after the working directory moves to the output folder, so appsettings.json is
// found beside the binary; the Logging and Sanquhar sections and the SMTP port all come from it.
var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();

// The fake server listens on loopback at the configured Sanquhar SMTP port, the same key the
// Sanquhar sender reads, so the messages sent below reach it.
using var server = netDumbster.smtp.Configuration.Configure()
    .WithAddress(IPAddress.Loopback)
    .WithPort(configuration.GetValue<int>("Sanquhar:Smtp:Port"))
    .Build();

var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole())
    .AddSanquhar(configuration);
// AddSanquharSmtpCheck adds to the health check builder that AddHealthChecks returns, so the
// HealthCheckService resolved below runs it.
services.AddHealthChecks().AddSanquharSmtpCheck();
using var provider = services.BuildServiceProvider();

// The health report is taken before any mail is sent, once the server above has been built.
var health = await provider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
Console.WriteLine($"SMTP health: {health.Status}");

using var scope = provider.CreateScope();
// IMailService is resolved from a scope that is disposed at the end of the program, before the
// provider and the server.
var mail = scope.ServiceProvider.GetRequiredService<IMailService>();
var message = new MailMessage { Subject = "Hello from Sanquhar", Body = "A plain text message." };
message.To.AddRange(recipients);
await mail.SendAsync(message);
// Each send is followed by a print, and each print clears the server's store, so every listing
// shows only the messages from the send just before it.
PrintReceived();
// Renders the Welcome template with the record below as its model and sends the result to the same
// recipients.
await mail.SendFromTemplateAsync("Welcome", new WelcomeModel("Reader", "Sanquhar"), recipients);
PrintReceived();

void PrintReceived()
{
    foreach (var received in server.ReceivedEmail)
    {
        Console.WriteLine();
        Console.WriteLine($"From:    {received.Headers["From"]}");
        Console.WriteLine($"To:      {string.Join(", ", received.ToAddresses.Select(a => a.Address))}");
        Console.WriteLine($"Subject: {received.Subject}");
        foreach (var part in received.MessageParts)
        {
            Console.WriteLine("---");
            Console.WriteLine(part.BodyData.Trim());
        }
    }
    // Clearing here is what keeps the second call from listing the first message again.
    server.ClearReceivedEmail();
}

/// <summary>
/// A positional record, so the model exposes read-only Name and Product properties.
/// </summary>
public record WelcomeModel(string Name, string Product);
