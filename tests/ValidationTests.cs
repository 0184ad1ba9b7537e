/*
 * Checks EmailValidator.IsValid against a table of addresses, including the length limits at their
 * exact edges. It also checks that MailService refuses an invalid To address without losing the
 * valid message sent just before.
 */
using Lorvivio.Sanquhar.Models;
using Lorvivio.Sanquhar.Services;
using Lorvivio.Sanquhar.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Sanquhar.Tests;

public class ValidationTests
{
    [Fact]
    public async Task SendAsync_sends_valid_addresses_and_rejects_an_invalid_recipient()
    {
        using var host = new MailHost();
        using var services = host.Build();
        var mail = services.GetRequiredService<IMailService>();

        await mail.SendAsync(new MailMessage { To = { "valid@example.com" }, Body = "ok" });
        // Validation is on by default in MailHost, so the space in the address is refused with
        // ArgumentException before sending.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            mail.SendAsync(new MailMessage { To = { "not an address" }, Body = "no" }));

        // Only the first message reached the server, with its single valid recipient.
        Assert.Equal("valid@example.com", Assert.Single(Assert.Single(host.Server.ReceivedEmail).ToAddresses).Address);
    }

    /// <summary>
    /// At the edges, a 64-character local part passes and 65 fails, and a 63-character label passes
    /// and 64 fails. The last pair add up to 64 + 1 + 63 + 1 + 63 + 1 + 61 = 254 characters, the
    /// maximum, and one more makes 255. That one fails on the overall length, although its domain
    /// is well under 255.
    /// </summary>
    public static TheoryData<string?, bool> Addresses => new()
    {
        { "user@example.com", true },
        { "first.last+tag@mail.example-host.org", true },
        { "user@localhost", true },
        { null, false },
        { "", false },
        { "   ", false },
        { "user.example.com", false },
        { "a@b@example.com", false },
        { "@example.com", false },
        { "user@", false },
        { "us er@example.com", false },
        { ".user@example.com", false },
        { "us..er@example.com", false },
        { "user@example..com", false },
        { "user@-example.com", false },
        { "user@example_x.com", false },
        { new string('l', 64) + "@example.com", true },
        { new string('l', 65) + "@example.com", false },
        { "user@" + new string('d', 63) + ".com", true },
        { "user@" + new string('d', 64) + ".com", false },
        { new string('l', 64) + "@" + new string('d', 63) + "." + new string('d', 63) + "." + new string('d', 61), true },
        { new string('l', 64) + "@" + new string('d', 63) + "." + new string('d', 63) + "." + new string('d', 62), false },
    };

    [Theory]
    [MemberData(nameof(Addresses))]
    public void EmailValidator_applies_the_address_rules(string? email, bool expected)
    {
        // The null case is passed through with null!, and IsValid returns false for it through its
        // IsNullOrWhiteSpace check.
        Assert.Equal(expected, new EmailValidator().IsValid(email!));
    }
}
