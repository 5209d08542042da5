using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Cdp;

/// <summary>
/// Headless Debian Chromium with its DevTools port open on loopback, showing a small form page that
/// this fixture serves on 127.0.0.1 and whose submissions it records.
/// </summary>
public sealed class HeadlessChromium : IDisposable
{
    /// <summary>
    /// The spinner is removed 500 ms after load, so a wait for it to become detached has something
    /// to wait on. The hidden select is listed with Visible false. The button navigates to /done,
    /// carrying the name and the country option's value ("ca", not "Canada").
    /// </summary>
    private const string FormPage = """
        <!doctype html><title>Stand-in form</title>
        <div id="spinner">Loading...</div>
        <label>Name <input id="name"></label>
        <select id="country"><option>&lt;Select&gt;</option><option value="us">United States</option><option value="ca">Canada</option></select>
        <select id="hidden" style="display:none"><option>x</option></select>
        <button id="go" onclick="location='/done?name='+encodeURIComponent(document.getElementById('name').value)+'&country='+document.getElementById('country').value">Go</button>
        <script>setTimeout(() => document.getElementById('spinner').remove(), 500)</script>
        """;

    private readonly HttpListener _listener = new();
    private readonly Process _chromium;
    /// <summary>
    /// The profile directory is deleted in Dispose, after Chromium has exited.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("zalmelia-chromium-").FullName;

    public HeadlessChromium()
        : this(null)
    {
    }

    /// <summary>Shows <paramref name="startUrl"/>, or the fixture's own form page when it is null.</summary>
    internal HeadlessChromium(string? startUrl)
    {
        // When a start URL is given, no listener is started and Submissions stays empty.
        if (startUrl is null)
        {
            var httpPort = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
            startUrl = $"http://127.0.0.1:{httpPort}/form.html";
        }

        // FreePort releases the port before returning it, so Chromium can bind it here.
        var debugPort = FreePort();
        Endpoint = $"http://127.0.0.1:{debugPort}";
        // Standard error is redirected and drained by BeginErrorReadLine so a full pipe cannot
        // block Chromium.
        var start = new ProcessStartInfo("/usr/bin/chromium") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in new[]
                 {
                     "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                     "--disable-background-networking", "--disable-component-update", "--disable-sync",
                     $"--user-data-dir={_profile}", "--remote-debugging-address=127.0.0.1", $"--remote-debugging-port={debugPort}",
                     startUrl
                 })
        {
            start.ArgumentList.Add(argument);
        }

        _chromium = Process.Start(start)!;
        _chromium.BeginErrorReadLine();
        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Poll the DevTools endpoint until it answers. After 30 seconds the HttpRequestException
        // is no longer caught, and the constructor throws.
        while (true)
        {
            try
            {
                http.GetStringAsync($"{Endpoint}/json/version").GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Endpoint { get; }

    public List<string> Submissions { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var body = FormPage;
            if (context.Request.Url!.AbsolutePath == "/done")
            {
                var submission = $"{context.Request.QueryString["name"]}|{context.Request.QueryString["country"]}";
                // ServeAsync runs on a pool thread while the test reads Submissions.
                lock (Submissions)
                {
                    Submissions.Add(submission);
                }

                // The submission is HTML-encoded so the visible text shows the name exactly as
                // typed.
                body = $"<!doctype html><title>Done</title><p>Signed in as {WebUtility.HtmlEncode(submission)}</p>";
            }

            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill the whole tree and wait for it, because Chromium's child processes keep profile
        // files open until they exit.
        _chromium.Kill(entireProcessTree: true);
        _chromium.WaitForExit();
        _listener.Close();
        Directory.Delete(_profile, recursive: true);
    }
}

public sealed class PlaywrightDriverClientTests : IClassFixture<HeadlessChromium>
{
    private readonly HeadlessChromium _browser;

    public PlaywrightDriverClientTests(HeadlessChromium browser)
    {
        _browser = browser;
    }

    [Fact]
    public async Task Drives_a_page_over_cdp_as_the_login_drivers_do()
    {
        await using var client = PlaywrightDriverClient.CreateDefault("node");
        client.Start();
        await client.ConnectOverCdpAsync(_browser.Endpoint, "form.html");

        var observation = await client.ObserveAsync("form.html");
        Assert.Contains("Name", observation.VisibleText);
        // The spinner is removed about 500 ms after load, well inside the 5000 ms limit.
        await client.WaitForSelectorAsync("#spinner", "form.html", null, "detached", 5000, CancellationToken.None);

        var inventory = await client.GetSelectInventoryAsync("form.html", null, CancellationToken.None);
        // The inventory includes the hidden select. Value is the shown text of the selected
        // option.
        Assert.Equal(new[] { "country", "hidden" }, inventory.Select(entry => entry.Id));
        Assert.Equal("<Select>", inventory[0].Value);
        Assert.Equal(new[] { "<Select>", "United States", "Canada" }, inventory[0].Options);
        Assert.False(inventory[1].Visible);

        await client.FillAsync("#name", "Ada Lovelace", pageUrl: "form.html", label: "name");
        // The option is chosen by its label, but the page submits its value "ca".
        await client.SelectOptionAsync("#country", "Canada", "form.html", timeoutMs: 4000, label: "Country");
        await client.ClickAsync("#go", "form.html", label: "Go");
        await client.WaitForSelectorAsync("text=Signed in as", null, "Done", "visible", 5000, CancellationToken.None);

        observation = await client.ObserveAsync(title: "Done");
        // encodeURIComponent sends the space as %20.
        Assert.Contains("/done?name=Ada%20Lovelace&country=ca", observation.Url);
        Assert.Contains("Signed in as Ada Lovelace|ca", observation.VisibleText);
        Assert.Contains("Ada Lovelace|ca", _browser.Submissions);

        // A page that is not open, and a click that cannot land, come back as driver errors.
        var missing = await Assert.ThrowsAsync<PlaywrightDriverException>(() => client.ObserveAsync("no-such-page.html"));
        Assert.Contains("No open page matched", missing.Message);
        // The label given to the call becomes the prefix of the error message.
        var click = await Assert.ThrowsAsync<PlaywrightDriverException>(() => client.ClickAsync("#absent", "done", timeoutMs: 300, label: "Absent"));
        Assert.StartsWith("Absent: ", click.Message);
    }

    // Stand-in workers, each breaking the protocol one way: an error reply, exiting, never replying.
    [Theory]
    [InlineData("require('readline').createInterface({ input: process.stdin }).on('line', l => console.log(JSON.stringify({ id: JSON.parse(l).id, ok: false, error: 'boom' })));", "boom")]
    [InlineData("console.error('cannot start'); process.exit(3);", "Playwright worker exited (code 3). cannot start")]
    [InlineData("process.stdin.resume();", "Playwright worker 'waitForSelector' timed out")]
    public async Task Worker_failures_surface_as_driver_exceptions(string script, string expected)
    {
        // Each case gets its own script file, so cases running at the same time never share one.
        var path = Path.Combine(Path.GetTempPath(), $"zalmelia-worker-{Guid.NewGuid():N}.js");
        await File.WriteAllTextAsync(path, script);
        try
        {
            await using var client = PlaywrightDriverClient.CreateDefault("node", path);
            client.Start();
            var error = await Assert.ThrowsAsync<PlaywrightDriverException>(
                () => client.WaitForSelectorAsync("#x", null, null, "visible", 100, CancellationToken.None));
            Assert.StartsWith(expected, error.Message);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
