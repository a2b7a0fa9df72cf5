using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

// What the Web SDK generates in a host that references SharpDocs, so MVC finds its controllers and views.
[assembly: Microsoft.AspNetCore.Mvc.ApplicationParts.ApplicationPart("SharpDocs")]

namespace SharpDocs.Tests;

/// <summary>
/// A host joined as a user's Program.cs joins it (AddSharpDocs + MapSharpDocs), on Kestrel at
/// 127.0.0.1, over files the test writes to a temp content root.
/// </summary>
public sealed class DocsHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _root;

    public string Url { get; }
    public HttpClient Client { get; }
    public FakeLogCollector Logs => _app.Services.GetFakeLogCollector();

    private DocsHost(WebApplication app, string root)
    {
        _app = app;
        _root = root;
        Url = app.Urls.First();
        Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri(Url),
        };
    }

    /// <summary>A single-project docs root in en and sv, as the example ships it.</summary>
    public static readonly Dictionary<string, string> Site = new()
    {
        ["content/sharpdocs.json"] = """{ "title": "Root title", "github": "https://example.com/repo", "locales": ["en", "sv"], "defaultLocale": "en" }""",
        ["content/site.json"] = """
            { "title": "Docs", "sidebar": [ { "label": "Start", "items": [
                { "label": "Home", "slug": "index" }, { "label": "Example", "slug": "getting-started/example" } ] } ] }
            """,
        ["content/site.sv.json"] = """{ "title": "Dokument", "sidebar": [ { "label": "", "items": [ { "label": "Hem" } ] } ] }""",
        ["content/index.md"] = "Welcome home.",
        ["content/index.sv.md"] = "Välkommen hem, smörgåsbord.",
        ["content/getting-started/example.md"] = """
            ---
            title: Example page
            ---
            Go [home](/index) or [back](/).

            ## Install

            ### Configure
            """,
    };

    public static async Task<DocsHost> StartAsync(
        IReadOnlyDictionary<string, string> files,
        IReadOnlyDictionary<string, string?>? settings = null,
        Action<SharpDocsBuilder>? configure = null)
    {
        var root = Directory.CreateTempSubdirectory("sharpdocs-").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            if (path.EndsWith(".nupkg")) WriteNupkg(full, text); else File.WriteAllText(full, text);
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = root,
            ApplicationName = typeof(DocsHost).Assembly.GetName().Name,
        });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders().AddFakeLogging();
        builder.Configuration.AddInMemoryCollection(settings ?? new Dictionary<string, string?>());
        var sharpDocs = builder.Services.AddSharpDocs(builder.Configuration);
        configure?.Invoke(sharpDocs);

        var app = builder.Build();
        app.MapSharpDocs();
        await app.StartAsync();
        return new DocsHost(app, root);
    }

    /// <summary>Writes a .nupkg (a zip holding a .nuspec) whose metadata is "id version description".</summary>
    private static void WriteNupkg(string path, string metadata)
    {
        var parts = metadata.Split(' ', 3);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(parts[0] + ".nuspec").Open());
        writer.Write($"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata>
                <id>{parts[0]}</id><version>{parts[1]}</version><authors>Tests</authors>
                <description>{parts[2]}</description>
                <dependencies><group targetFramework="net10.0"><dependency id="Other" version="[1.0.0, )" /></group></dependencies>
              </metadata>
            </package>
            """);
    }

    public async Task<(int Status, string Body, string? Location)> GetAsync(string path, string? cookie = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (cookie is not null) request.Headers.Add("Cookie", cookie);
        using var response = await Client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers.Location?.OriginalString);
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }
}
