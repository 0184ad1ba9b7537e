/*
 * Runs AddSanquhar against a fake SMTP server and checks several things: option binding, service
 * registrations, delivery of every MailMessage field, sender and reply-to defaults, priority
 * headers, address checks before sending and the template cache size limit. Each test builds its
 * own MailHost, so no server, folder or provider is shared between tests.
 */
using Lorvivio.Sanquhar.Caching;
using Lorvivio.Sanquhar.Configuration;
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Sending;
using Lorvivio.Sanquhar.Services;
using Lorvivio.Sanquhar.Telemetry;
using Lorvivio.Sanquhar.Validation;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lorvivio.Sanquhar.Tests;

public class SendingTests
{
    [Fact]
    public void AddSanquhar_registers_services_and_binds_sections()
    {
        using var host = new MailHost();
        // 7 is an override on top of MailHost's defaults, so reading it back shows that
        // Sanquhar:Resilience binds into SanquharOptions.Resilience.
        using var services = host.Build(("Sanquhar:Resilience:MaxRetryAttempts", "7"));

        Assert.Equal(host.Server.Configuration.Port, services.GetRequiredService<IOptions<SmtpSettings>>().Value.Port);
        Assert.Equal("noreply@example.com", services.GetRequiredService<IOptions<MailSettings>>().Value.DefaultFrom);
        Assert.Equal(7, services.GetRequiredService<IOptions<SanquharOptions>>().Value.Resilience.MaxRetryAttempts);
        Assert.IsType<SmtpMailSender>(services.GetRequiredService<IMailSender>());
        Assert.IsType<EmailValidator>(services.GetRequiredService<IEmailValidator>());
        Assert.IsType<MailService>(services.GetRequiredService<IMailService>());
        Assert.NotNull(services.GetService<EmailMetrics>());
    }

    [Fact]
    public async Task SendAsync_delivers_the_message_over_smtp()
    {
        using var host = new MailHost();
        using var services = host.Build();

        // One message sets every field, so a single received mail can show how each field travels.
        await services.GetRequiredService<IMailService>().SendAsync(new MailMessage
        {
            To = { "to@example.com", "two@example.com" },
            Cc = { "cc@example.com" },
            Subject = "Hello",
            Body = "plain part",
            HtmlBody = "<p>html part</p>",
            ReplyTo = "reply@example.com",
            Priority = MailPriority.High,
            Headers = { ["X-Campaign"] = "spring" },
            Attachments = { new MailAttachment { FileName = "a.txt", Content = "abc"u8.ToArray(), ContentType = "application/pdf" } }
        });

        var mail = Assert.Single(host.Server.ReceivedEmail);
        Assert.Equal("noreply@example.com", mail.FromAddress.Address);
        // The message sets no From, so the sender is DefaultFrom with DefaultFromName as its
        // display name.
        Assert.Equal("Sanquhar <noreply@example.com>", mail.Headers["From"]);
        Assert.Equal(["to@example.com", "two@example.com"], mail.ToAddresses.Select(a => a.Address));
        Assert.Equal("cc@example.com", Assert.Single(mail.CcAddresses).Address);
        Assert.Equal("Hello", mail.Subject);
        Assert.Equal("reply@example.com", mail.Headers["Reply-To"]);
        // MailPriority.High is sent as the Priority header value urgent.
        Assert.Equal("urgent", mail.Headers["Priority"]);
        Assert.Equal("spring", mail.Headers["X-Campaign"]);
        Assert.Contains("plain part", mail.Data);
        Assert.Contains("<p>html part</p>", mail.Data);
        // The attachment keeps the content type it was given, even though its name ends in .txt.
        Assert.Contains("application/pdf; name=a.txt", mail.Data);
        Assert.Contains("YWJj", mail.Data);
    }

    [Fact]
    public async Task SendAsync_refuses_a_message_without_To()
    {
        using var host = new MailHost();
        using var services = host.Build();

        // A Cc recipient alone is not enough; a message without any To address is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            services.GetRequiredService<IMailService>().SendAsync(new MailMessage { Cc = { "cc@example.com" } }));
        // The refusal comes before any connection delivers mail, so the server holds nothing.
        Assert.Equal(0, host.Server.ReceivedEmailCount);
    }

    /// <summary>
    /// Case one sets no From, so DefaultFrom and DefaultFromName apply, and the null ReplyTo falls
    /// back to DefaultReplyTo. Case two's explicit From keeps the display name, and its empty
    /// ReplyTo gives no Reply-To header at all. Case three nulls the display name, so the header
    /// quotes the address as the name, and its explicit ReplyTo wins over the default.
    /// </summary>
    [Theory]
    [InlineData(null, "Sanquhar", null, "Sanquhar <noreply@example.com>", "default@example.com")]
    [InlineData("me@example.com", "Sanquhar", "", "Sanquhar <me@example.com>", null)]
    [InlineData("me@example.com", null, "r@example.com", "\"me@example.com\" <me@example.com>", "r@example.com")]
    public async Task SendAsync_fills_sender_and_reply_to_from_MailSettings(
        string? from, string? defaultFromName, string? replyTo, string fromHeader, string? replyToHeader)
    {
        using var host = new MailHost();
        using var services = host.Build(
            ("Sanquhar:Mail:DefaultFromName", defaultFromName),
            ("Sanquhar:Mail:DefaultReplyTo", "default@example.com"));

        await services.GetRequiredService<IMailService>().SendAsync(
            new MailMessage { To = { "to@example.com" }, From = from ?? string.Empty, ReplyTo = replyTo, Body = "b" });

        var mail = Assert.Single(host.Server.ReceivedEmail);
        Assert.Equal(fromHeader, mail.Headers["From"]);
        Assert.Equal(replyToHeader, mail.Headers["Reply-To"]);
    }

    /// <summary>
    /// Normal priority leaves the Priority header out entirely, so the header lookup yields null.
    /// </summary>
    [Theory]
    [InlineData(MailPriority.Low, "non-urgent")]
    [InlineData(MailPriority.Normal, null)]
    [InlineData(MailPriority.High, "urgent")]
    public async Task SendAsync_maps_priority(MailPriority priority, string? header)
    {
        using var host = new MailHost();
        using var services = host.Build();

        await services.GetRequiredService<IMailService>().SendAsync(
            new MailMessage { To = { "to@example.com" }, Priority = priority, Body = "b" });

        Assert.Equal(header, Assert.Single(host.Server.ReceivedEmail).Headers["Priority"]);
    }

    /// <summary>
    /// With validation on, a bad Cc, Bcc or From address is refused with ArgumentException. With
    /// validation off, the bad To address is left to MimeKit, whose address parsing throws
    /// ParseException. In every case no mail reaches the server.
    /// </summary>
    [Theory]
    [InlineData("Cc", "true", typeof(ArgumentException))]
    [InlineData("Bcc", "true", typeof(ArgumentException))]
    [InlineData("From", "true", typeof(ArgumentException))]
    [InlineData("To", "false", typeof(MimeKit.ParseException))]
    public async Task SendAsync_checks_every_address_before_sending(string field, string validation, Type expected)
    {
        using var host = new MailHost();
        using var services = host.Build(("Sanquhar:Mail:EnableEmailValidation", validation));
        var message = new MailMessage { To = { "to@example.com" }, Body = "b" };
        var bad = "bad address@";
        switch (field)
        {
            case "Cc": message.Cc.Add(bad); break;
            case "Bcc": message.Bcc.Add(bad); break;
            case "From": message.From = bad; break;
            // To is replaced rather than appended to, so the bad address is the only recipient.
            default: message.To = [bad]; break;
        }

        // ThrowsAnyAsync accepts any exception type, so the exact type is checked separately
        // against the expected type.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => services.GetRequiredService<IMailService>().SendAsync(message));

        Assert.IsType(expected, error);
        Assert.Equal(0, host.Server.ReceivedEmailCount);
    }

    /// <summary>
    /// A limit of 1 leaves room for one template, so b is not kept, while 0 keeps both. An unsized
    /// entry is added to the shared IMemoryCache afterwards, and a size-limited MemoryCache throws
    /// on unsized entries. So the limit must belong to a cache of its own.
    /// </summary>
    [Theory]
    [InlineData("1", false)]
    [InlineData("0", true)]
    public async Task TemplateCacheSizeLimit_bounds_the_template_cache_and_not_the_shared_one(string limit, bool secondKept)
    {
        using var host = new MailHost();
        using var services = host.Build(("Sanquhar:TemplateCacheSizeLimit", limit));
        var templates = services.GetRequiredService<ITemplateCacheManager>();

        await templates.SetAsync("a", "A");
        await templates.SetAsync("b", "B");
        services.GetRequiredService<IMemoryCache>().Set("other", "an entry without a size");

        Assert.Equal(secondKept, await templates.GetAsync("b") is not null);
    }
}
