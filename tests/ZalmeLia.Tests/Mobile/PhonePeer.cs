using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeLia.Tests.Mobile;

/// <summary>
/// The phone side of the relay, as the tests play it: redeems a pairing code at the backend stand-in,
/// then sends and reads the relay's JSON messages over its WebSocket.
/// </summary>
internal sealed class PhonePeer : IAsyncDisposable
{
    private readonly ClientWebSocket _socket;

    private PhonePeer(string deviceId, string token, ClientWebSocket socket)
    {
        DeviceId = deviceId;
        Token = token;
        _socket = socket;
    }

    public string DeviceId { get; }

    public string Token { get; }

    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    public static async Task<PhonePeer> PairAsync(Uri backend, string pairingToken, string label)
    {
        using var http = new HttpClient { BaseAddress = backend };
        // The phone redeems the desktop's pairing token and receives its own device id and phone
        // token.
        var response = await http.PostAsJsonAsync("api/mobile/pair/redeem", new { pairingToken, label, platform = "android", appVersion = "1.0.0" });
        response.EnsureSuccessStatusCode();
        var paired = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        // The phone token authenticates the socket. The revoke test reuses it to show a revoked
        // phone cannot reconnect.
        var token = paired["phoneToken"]!.GetValue<string>();
        return new PhonePeer(paired["mobileDeviceId"]!.GetValue<string>(), token, await ConnectAsync(backend, token));
    }

    public static async Task<ClientWebSocket> ConnectAsync(Uri backend, string token)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // Replacing http with ws turns http into ws and https into wss.
        await socket.ConnectAsync(new Uri(new Uri(backend.ToString().Replace("http", "ws")), "api/mobile/relay"), CancellationToken.None);
        return socket;
    }

    public Task SendAsync(object message) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message of the given type, skipping others; null once the relay closes the connection.</summary>
    public async Task<JsonObject?> ReceiveAsync(string type)
    {
        // One 10 s limit covers the whole wait, skipped messages included, so a silent relay fails
        // the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Each receive is taken as a whole message, so a relay message must fit in 16 KiB.
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var received = await _socket.ReceiveAsync(buffer, timeout.Token);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                // Finishes the close handshake the relay started. CloseStatus then reports the
                // relay's code.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }

            var message = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count))!.AsObject();
            if (message["type"]?.GetValue<string>() == type)
            {
                return message;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
