using System.Net.WebSockets;
using System.Text;

namespace ZalmeLia.Core.Mobile;

/// <summary>
/// The desktop's connection to the backend's phone relay: one WebSocket at
/// <c>{baseUrl}api/mobile/relay</c>, signed in with the desktop's device token, carrying the JSON
/// messages of <see cref="RelayMessages"/>. It reconnects until disposed.
/// </summary>
public sealed class MobileRelayClient : IAsyncDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);

    private readonly Uri _relayUri;
    private readonly string _deviceToken;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private ClientWebSocket? _socket;
    private Task? _loop;

    public MobileRelayClient(string baseUrl, string deviceToken)
    {
        // Relative resolution drops the last segment of a base without a trailing slash. A base
        // ending in /app resolves to /api/mobile/relay, and one ending in /app/ resolves to
        // /app/api/mobile/relay.
        var builder = new UriBuilder(new Uri(new Uri(baseUrl), "api/mobile/relay"));
        // https becomes wss; every other scheme, http included, becomes ws.
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        _relayUri = builder.Uri;
        _deviceToken = deviceToken;
    }

    /// <summary>A command from a phone (start scan, cancel, VIN, OTP readiness or code).</summary>
    public event Action<RelayInboundMessage>? CommandReceived;

    public event Action<bool>? ConnectionChanged;

    public event Action<RelayPresence>? PresenceChanged;

    public event Action<string>? Log;

    /// <summary>
    /// A second Start keeps the first loop.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    public Task SendOtpRequestAsync(RelayOtpRequest request) => SendAsync(RelayMessages.BuildOtpRequest(request));

    public Task SendRunStatusAsync(string state, string step, string? detail = null) => SendAsync(RelayMessages.BuildRunStatus(state, step, detail));

    public Task SendRunResultAsync(bool success, string? summary, string? vin = null) => SendAsync(RelayMessages.BuildRunResult(success, summary, vin));

    private async Task SendAsync(string json)
    {
        // Sending while disconnected throws instead of queuing. The socket is captured so that a
        // reconnect during the send cannot swap it.
        var socket = _socket ?? throw new InvalidOperationException("The relay is not connected.");
        // A WebSocket allows only one send in flight, so the gate keeps pings and callers from
        // overlapping.
        await _sendGate.WaitAsync(_stop.Token);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, _stop.Token);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task RunAsync()
    {
        var stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            // Each attempt uses a fresh socket because a ClientWebSocket cannot connect again
            // after it closes or fails.
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + _deviceToken);
            try
            {
                await socket.ConnectAsync(_relayUri, stop);
                // The socket is published only after the handshake, so senders never see a
                // connecting socket.
                _socket = socket;
                ConnectionChanged?.Invoke(true);
                Log?.Invoke("Connected to the phone relay.");
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(stop);
                _ = PingAsync(connection.Token);
                // This returns when the relay closes; the ping loop is stopped right after.
                await ReceiveAsync(socket, stop);
                connection.Cancel();
            }
            catch (Exception ex) when (!stop.IsCancellationRequested)
            {
                Log?.Invoke($"Relay connection failed: {ex.Message}");
            }
            catch (Exception)
            {
                // Disposal cancels the connection; nothing to report.
            }

            // Only an attempt that published its socket announces the drop. A failed connect
            // raised no true, so it raises no false.
            if (_socket == socket)
            {
                _socket = null;
                ConnectionChanged?.Invoke(false);
            }

            try
            {
                // Disposal cancels the wait, so the loop exits without sitting out the five
                // seconds.
                await Task.Delay(ReconnectDelay, stop);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task PingAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(PingInterval, cancellationToken);
                await SendAsync(RelayMessages.BuildPing());
            }
        }
        catch (Exception)
        {
            // The connection ended; the receive loop reconnects.
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                Log?.Invoke($"The relay closed the connection ({received.CloseStatusDescription ?? received.CloseStatus?.ToString()}).");
                return;
            }

            // Fragments collect until EndOfMessage, so one JSON message may span several 8 KiB
            // reads.
            message.Write(buffer, 0, received.Count);

            if (!received.EndOfMessage)
            {
                continue;
            }

            // GetBuffer avoids a copy, and only the first Length bytes are message data. The
            // stream is then reset for the next message.
            var parsed = RelayMessages.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
            switch (parsed.Kind)
            {
                case RelayInboundKind.Presence:
                    PresenceChanged?.Invoke(new RelayPresence(parsed.DesktopOnline, parsed.Phones ?? []));
                    break;
                case RelayInboundKind.Error:
                    Log?.Invoke($"Relay error: {parsed.Reason ?? "unspecified"}.");
                    break;
                // Unknown messages are dropped without a log entry.
                case RelayInboundKind.Unknown:
                    break;
                default:
                    CommandReceived?.Invoke(parsed);
                    break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel, wait for the loop, then dispose the source. Disposing first would break the
        // loop's use of the token.
        _stop.Cancel();
        if (_loop is not null)
        {
            await _loop;
        }

        _stop.Dispose();
    }
}
