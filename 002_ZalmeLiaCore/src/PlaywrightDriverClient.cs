/*
 * Drives a browser page through a separate Node worker process, speaking newline-delimited JSON
 * over its stdin and stdout. Start launches the worker and a background reply loop. Each public
 * action goes through SendAsync, which registers a pending completion under a fresh id, writes one
 * line under a write lock, then waits with a timeout chosen per command. The reply loop completes
 * the pending entry whose id matches each reply; when stdout ends it builds an exit reason from
 * the exit code and recent stderr and fails every request still waiting. Start must be called
 * exactly once before any request, and DisposeAsync ends the worker and waits for the loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeLia.Core;

/// <summary>What the driver read from a page: its URL and the body's visible text.</summary>
public sealed record DriverObservation(string Url, string VisibleText);

/// <summary>
/// Client of the Node Playwright worker (driver/playwright-driver.js, copied beside this assembly with
/// its node_modules). Each request is one JSON line on the worker's stdin, answered by one JSON line on
/// its stdout carrying the same id; a reply with an error, a worker that exits and a reply that does not
/// come in time all surface as <see cref="PlaywrightDriverException"/>.
/// </summary>
public sealed class PlaywrightDriverClient : IAsyncDisposable
{
    /// <summary>
    /// Used for click and selectOption when the caller gives no timeout, and always for fill; the
    /// worker gets this value, and the client waits this plus ReplyGrace, so 10 s becomes a 15 s
    /// wait.
    /// </summary>
    private const int DefaultActionTimeoutMs = 10_000;
    private const int ConnectTimeoutMs = 30_000;
    private const int ReloadTimeoutMs = 30_000;
    /// <summary>
    /// Observe and selectInventory send the worker no timeout, so this alone bounds their wait,
    /// with no ReplyGrace added.
    /// </summary>
    private static readonly TimeSpan ObserveTimeout = TimeSpan.FromSeconds(15);
    // The worker enforces each action's own timeout; the client waits this much longer for its reply.
    private static readonly TimeSpan ReplyGrace = TimeSpan.FromSeconds(5);

    private readonly ProcessStartInfo _startInfo;
    /// <summary>
    /// Requests awaiting a reply, keyed by id. SendAsync's finally and the reply loop both remove
    /// entries, so whichever runs second finds nothing and does no harm.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Keeps only the newest six non-blank stderr lines, which go into the exit reason.
    /// </summary>
    private readonly ConcurrentQueue<string> _stderrTail = new();
    /// <summary>
    /// Lets one request write at a time, so lines from concurrent callers never interleave on
    /// stdin.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Process? _process;
    private Task? _readReplies;
    private long _nextId;
    /// <summary>
    /// Written once by the reply loop after the worker exits; volatile so SendAsync on other
    /// threads sees it without a lock.
    /// </summary>
    private volatile string? _exitReason;

    private PlaywrightDriverClient(ProcessStartInfo startInfo)
    {
        _startInfo = startInfo;
    }

    /// <summary>
    /// A client that runs <paramref name="nodeExecutable"/> on the driver script shipped beside this
    /// assembly, or on <paramref name="driverScriptPath"/> when one is given.
    /// </summary>
    public static PlaywrightDriverClient CreateDefault(string nodeExecutable, string? driverScriptPath = null)
    {
        // With no script path, the worker script is looked up under "driver" in the application's
        // base directory, and the worker runs in that script's folder.
        var script = driverScriptPath ?? Path.Combine(AppContext.BaseDirectory, "driver", "playwright-driver.js");
        return new PlaywrightDriverClient(new ProcessStartInfo(nodeExecutable)
        {
            ArgumentList = { script },
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(script))!,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        });
    }

    public void Start()
    {
        // A client starts at most one worker; a second call throws instead of leaking a second
        // process.
        if (_process is not null)
        {
            throw new InvalidOperationException("The Playwright worker was already started.");
        }

        var process = new Process { StartInfo = _startInfo };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _stderrTail.Enqueue(e.Data.Trim());
                // Enqueue first, then trim from the front, so seven lines leave the newest six.
                while (_stderrTail.Count > 6 && _stderrTail.TryDequeue(out string? _))
                {
                }
            }
        };
        process.Start();
        // Reading stderr asynchronously must follow process.Start; it also keeps a full stderr
        // pipe from blocking the worker.
        process.BeginErrorReadLine();
        _process = process;
        // The loop runs for the worker's whole life; DisposeAsync awaits it, so pending requests
        // are failed before the process object is released.
        _readReplies = Task.Run(() => ReadRepliesAsync(process));
    }

    public Task ConnectOverCdpAsync(
        string endpointUrl,
        string? targetUrl = null,
        string? title = null,
        PlaywrightPresentationOptions? presentation = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            "connect",
            new JsonObject
            {
                ["endpoint"] = endpointUrl,
                ["targetUrl"] = targetUrl,
                ["title"] = title,
                ["presentation"] = presentation is null ? null : JsonSerializer.SerializeToNode(presentation),
                ["timeoutMs"] = ConnectTimeoutMs
            },
            TimeSpan.FromMilliseconds(ConnectTimeoutMs) + ReplyGrace,
            cancellationToken);

    public async Task<DriverObservation> ObserveAsync(string? targetUrl = null, string? title = null, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync("observe", new JsonObject { ["targetUrl"] = targetUrl, ["title"] = title }, ObserveTimeout, cancellationToken);
        // The Web options map the worker's camelCase url and visibleText onto the record's
        // properties.
        return result.Deserialize<DriverObservation>(JsonSerializerOptions.Web)!;
    }

    /// <summary>Clicks the first element <paramref name="selector"/> matches; returns the page's URL after it.</summary>
    public Task<string> ClickAsync(
        string selector,
        string? targetUrl = null,
        int timeoutMs = DefaultActionTimeoutMs,
        string? title = null,
        string? label = null,
        CancellationToken cancellationToken = default) =>
        ActAsync("click", selector, null, targetUrl, title, timeoutMs, label, cancellationToken);

    public Task<string> FillAsync(
        string selector,
        string value,
        string? pageUrl = null,
        string? title = null,
        string? label = null,
        CancellationToken cancellationToken = default) =>
        ActAsync("fill", selector, value, pageUrl, title, DefaultActionTimeoutMs, label, cancellationToken);

    /// <summary>Selects the option whose value or label is <paramref name="value"/>.</summary>
    public Task<string> SelectOptionAsync(
        string selector,
        string value,
        string? targetUrl = null,
        int timeoutMs = DefaultActionTimeoutMs,
        string? title = null,
        string? label = null,
        CancellationToken cancellationToken = default) =>
        ActAsync("selectOption", selector, value, targetUrl, title, timeoutMs, label, cancellationToken);

    public async Task<string> ReloadAsync(string? targetUrl = null, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(
            "reload",
            new JsonObject { ["targetUrl"] = targetUrl, ["timeoutMs"] = ReloadTimeoutMs },
            TimeSpan.FromMilliseconds(ReloadTimeoutMs) + ReplyGrace,
            cancellationToken);
        // The worker's result for reload is the page URL as a JSON string.
        return result.GetString()!;
    }

    /// <summary>Waits until <paramref name="selector"/> reaches <paramref name="state"/> (attached, detached, visible or hidden).</summary>
    public Task WaitForSelectorAsync(string selector, string? targetUrl, string? title, string state, int timeoutMs, CancellationToken cancellationToken) =>
        SendAsync(
            "waitForSelector",
            new JsonObject { ["selector"] = selector, ["targetUrl"] = targetUrl, ["title"] = title, ["state"] = state, ["timeoutMs"] = timeoutMs },
            TimeSpan.FromMilliseconds(timeoutMs) + ReplyGrace,
            cancellationToken);

    /// <summary>Every select element of the page, in document order, with its shown option text and option labels.</summary>
    public async Task<IReadOnlyList<DriverSelectInventoryEntry>> GetSelectInventoryAsync(string? targetUrl, string? title, CancellationToken cancellationToken)
    {
        var result = await SendAsync("selectInventory", new JsonObject { ["targetUrl"] = targetUrl, ["title"] = title }, ObserveTimeout, cancellationToken);
        return result.Deserialize<List<DriverSelectInventoryEntry>>(JsonSerializerOptions.Web)!;
    }

    /// <summary>Closes the worker's stdin so it exits (the browser keeps running), killing it if it does not.</summary>
    public async ValueTask DisposeAsync()
    {
        var process = _process;
        if (process is null)
        {
            return;
        }

        try
        {
            // Closing stdin ends the worker's input, which is its cue to exit.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // Already gone.
        }

        // The worker gets five seconds to exit on its own before its whole process tree is killed.
        using var exitWait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await process.WaitForExitAsync(exitWait.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
        }

        // The loop returns only once stdout has closed and the process has exited, so this wait
        // cannot outlive the kill above.
        await _readReplies!;
        process.Dispose();
    }

    private async Task<string> ActAsync(string command, string selector, string? value, string? targetUrl, string? title, int timeoutMs, string? label, CancellationToken cancellationToken)
    {
        var result = await SendAsync(
            command,
            new JsonObject
            {
                ["selector"] = selector,
                ["value"] = value,
                ["targetUrl"] = targetUrl,
                ["title"] = title,
                ["timeoutMs"] = timeoutMs,
                ["label"] = label
            },
            TimeSpan.FromMilliseconds(timeoutMs) + ReplyGrace,
            cancellationToken);
        return result.GetString()!;
    }

    private async Task<JsonElement> SendAsync(string command, JsonObject args, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var process = _process ?? throw new PlaywrightDriverException("The Playwright worker is not started.");
        // Interlocked keeps ids unique across concurrent callers; the first request gets id 1.
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so a caller's code never runs inline on the reply
        // loop's thread and delays reading the next reply.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        try
        {
            // Checked after registering, so a worker that exits in between still fails this request.
            if (_exitReason is not null)
            {
                throw new PlaywrightDriverException(_exitReason);
            }

            // A request line looks like {"id":3,"command":"click","args":{"selector":"#go",...}}.
            var line = new JsonObject { ["id"] = id, ["command"] = command, ["args"] = args }.ToJsonString();
            // If cancelled while waiting here, nothing is written and the lock is not taken, so it
            // is not released; the finally below still drops the pending entry.
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await process.StandardInput.WriteLineAsync(line.AsMemory(), cancellationToken);
                await process.StandardInput.FlushAsync(cancellationToken);
            }
            catch (IOException)
            {
                // The worker is gone: the reply loop fails this request with its exit reason.
            }
            finally
            {
                _writeLock.Release();
            }

            // A timeout becomes PlaywrightDriverException below, while cancellation propagates as
            // OperationCanceledException; a worker error or exit arrives as the exception the
            // reply loop set.
            return await reply.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new PlaywrightDriverException($"Playwright worker '{command}' timed out after {timeout.TotalSeconds:0.#} s.");
        }
        finally
        {
            // Removing the entry means a late reply for a timed-out or cancelled request is
            // dropped by the reply loop.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadRepliesAsync(Process process)
    {
        // ReadLineAsync returns null when the worker closes stdout, which ends the loop.
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            JsonElement reply;
            try
            {
                reply = JsonSerializer.Deserialize<JsonElement>(line);
            }
            catch (JsonException)
            {
                // Lines that are not JSON are skipped, not treated as replies.
                continue;
            }

            if (!reply.TryGetProperty("id", out var id) ||
                !id.TryGetInt64(out var requestId) ||
                !_pending.TryRemove(requestId, out var pending))
            {
                // Replies with no numeric id, or for a request no longer pending, are dropped.
                continue;
            }

            // A reply carries ok, plus result on success or error on failure.
            if (reply.GetProperty("ok").GetBoolean())
            {
                pending.TrySetResult(reply.GetProperty("result"));
            }
            else
            {
                pending.TrySetException(new PlaywrightDriverException(reply.GetProperty("error").GetString() ?? "Playwright worker error."));
            }
        }

        await process.WaitForExitAsync();
        var detail = string.Join(" ", _stderrTail);
        // For example "Playwright worker exited (code 1)." followed by the joined stderr tail, if
        // any; requests sent after this point fail at once with the same text.
        _exitReason = $"Playwright worker exited (code {process.ExitCode}).{(detail.Length > 0 ? " " + detail : string.Empty)}";
        // Keys are read as a snapshot; TryRemove keeps this loop and SendAsync's finally from
        // failing the same request twice.
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var pending))
            {
                pending.TrySetException(new PlaywrightDriverException(_exitReason));
            }
        }
    }
}
