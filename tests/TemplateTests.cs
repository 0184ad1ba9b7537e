/*
 * Writes Razor templates into the host's folder and checks how CreateFromTemplateAsync builds a
 * message: the HTML body from Name, the subject from Name_Subject and the plain text from
 * Name_Text, with fallbacks when the companion files are missing. It also checks that the renderer
 * reads through the template cache unless the cache is turned off, and what the cache manager does
 * on set, overwrite, invalidate and count.
 */
using Lorvivio.Sanquhar.Caching;
using Lorvivio.Sanquhar.Rendering;
using Lorvivio.Sanquhar.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvivio.Sanquhar.Tests;

public class TemplateTests
{
    private const string Body = "@model Lorvivio.Sanquhar.Tests.WelcomeModel\n<h1>Hello @Model.Name</h1>";

    [Fact]
    public async Task CreateFromTemplateAsync_renders_body_subject_and_text()
    {
        using var host = new MailHost();
        host.Template("Welcome", Body);
        // The leading spaces, trailing spaces and newline around the subject have to be trimmed
        // away, leaving Welcome, Ada.
        host.Template("Welcome_Subject", "@model Lorvivio.Sanquhar.Tests.WelcomeModel\n  Welcome, @Model.Name  \n");
        host.Template("Welcome_Text", "@model Lorvivio.Sanquhar.Tests.WelcomeModel\nHello @Model.Name");
        // Bare has no companion files, so its subject falls back to Email from Bare and its Body
        // stays empty.
        host.Template("Bare", Body);
        using var services = host.Build();
        var mail = services.GetRequiredService<IMailService>();

        var message = await mail.CreateFromTemplateAsync("Welcome", new WelcomeModel { Name = "Ada" });
        var bare = await mail.CreateFromTemplateAsync("Bare", new WelcomeModel { Name = "Ada" });

        Assert.Equal("<h1>Hello Ada</h1>", message.HtmlBody);
        Assert.Equal("Welcome, Ada", message.Subject);
        Assert.Equal("Hello Ada", message.Body);
        // From is filled from DefaultFrom when the message is created, before any send.
        Assert.Equal("noreply@example.com", message.From);
        Assert.Equal("Email from Bare", bare.Subject);
        Assert.Equal(string.Empty, bare.Body);
    }

    [Fact]
    public async Task SendFromTemplateAsync_delivers_the_rendered_message()
    {
        using var host = new MailHost();
        host.Template("Welcome", Body);
        using var services = host.Build();

        await services.GetRequiredService<IMailService>()
            .SendFromTemplateAsync("Welcome", new WelcomeModel { Name = "Ada" }, "ada@example.com");

        var received = Assert.Single(host.Server.ReceivedEmail);
        Assert.Equal("ada@example.com", Assert.Single(received.ToAddresses).Address);
        // The subject comes from the fallback because only Welcome.cshtml exists.
        Assert.Equal("Email from Welcome", received.Subject);
        Assert.Contains("<h1>Hello Ada</h1>", received.Data);
    }

    [Fact]
    public async Task RenderAsync_renders_a_file_and_throws_for_a_missing_one()
    {
        using var host = new MailHost();
        host.Template("Welcome", Body);
        using var services = host.Build();
        var renderer = services.GetRequiredService<ITemplateRenderer>();

        Assert.Equal("<h1>Hello Ada</h1>", await renderer.RenderAsync("Welcome", new WelcomeModel { Name = "Ada" }));
        await Assert.ThrowsAsync<FileNotFoundException>(() => renderer.RenderAsync("Missing", new WelcomeModel()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RenderAsync_takes_the_second_render_from_the_cache_unless_it_is_off(bool defaults)
    {
        using var host = new MailHost();
        host.Template("Welcome", Body);
        using var services = defaults ? host.Build() : host.Build(("Sanquhar:EnableTemplateCache", "false"));
        var renderer = services.GetRequiredService<ITemplateRenderer>();

        Assert.Equal("<h1>Hello Ada</h1>", await renderer.RenderAsync("Welcome", new WelcomeModel { Name = "Ada" }));
        // Deleting the file after the first render shows where the second render comes from. With
        // the cache on it still renders, and with the new model Bo, so what is cached is the
        // template, not its output. With the cache off the file is read again and is missing.
        File.Delete(Path.Combine(host.TemplatePath, "Welcome.cshtml"));
        if (defaults)
        {
            Assert.Equal("<h1>Hello Bo</h1>", await renderer.RenderAsync("Welcome", new WelcomeModel { Name = "Bo" }));
        }
        else
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => renderer.RenderAsync("Welcome", new WelcomeModel()));
        }
    }

    [Fact]
    public async Task TemplateCacheManager_sets_gets_overwrites_invalidates_and_counts()
    {
        using var host = new MailHost();
        using var services = host.Build();
        var cache = services.GetRequiredService<ITemplateCacheManager>();

        await cache.SetAsync("a", "one");
        await cache.SetAsync("b", "two");
        Assert.Equal("one", await cache.GetAsync("a"));
        // Two distinct keys count as two entries.
        Assert.Equal(2, cache.GetCacheCount());

        await cache.SetAsync("b", "three");
        await cache.InvalidateAsync("a");
        Assert.Null(await cache.GetAsync("a"));
        Assert.Equal("three", await cache.GetAsync("b"));
        // MemoryCache runs eviction callbacks, which lower the count, on the thread pool; the
        // overwritten key counts once.
        Assert.True(SpinWait.SpinUntil(() => cache.GetCacheCount() == 1, 5000));
    }

    [Fact]
    public async Task CreateFromTemplateAsync_passes_on_errors_other_than_a_missing_subject()
    {
        using var host = new MailHost();
        host.Template("Welcome", Body);
        // The subject template uses a member that WelcomeModel lacks, so rendering it fails with
        // an error other than a missing file.
        host.Template("Welcome_Subject", "@model Lorvivio.Sanquhar.Tests.WelcomeModel\n@Model.Missing");
        using var services = host.Build();

        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            services.GetRequiredService<IMailService>().CreateFromTemplateAsync("Welcome", new WelcomeModel()));
        // Only a missing subject file may fall back to the default subject; this error has to
        // reach the caller.
        Assert.IsNotType<FileNotFoundException>(error);
    }
}
