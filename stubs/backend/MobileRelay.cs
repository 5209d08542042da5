// Stands in for the product backend's phone relay (/api/mobile/relay, WebSocket) and the route where a
// phone redeems a pairing code (/api/mobile/pair/redeem). A desktop signs in to the relay with its device
// token, a phone with the token it got when pairing. Each JSON text message is forwarded stamped with its
// sender ("from": role, id, label): a desktop's to its online phones, a phone's to its desktop (an
// "error" with reason "desktop_offline" comes back when none is online); pings are not forwarded. Every
// connect and disconnect sends presence (desktopOnline and the online phones) to the desktop and its
// phones. A phone revoked since it connected is disconnected at its next message, which is dropped.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalmeLia.Stubs.Backend;

internal sealed class MobileRelay(BackendStubState state)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Peer> _desktops = new(StringComparer.Ordinal);
    private readonly List<Peer> _phones = [];

    public static void Map(WebApplication app, BackendStubState state)
    {
        var relay = new MobileRelay(state);
        app.UseWebSockets();
        app.MapPost("/api/mobile/pair/redeem", (RedeemBody body) =>
            state.RedeemPairing(body.PairingToken, body.Label, body.Platform, body.AppVersion) is { } paired
                ? Results.Ok(new { mobileDeviceId = paired.Device.Id, phoneToken = paired.PhoneToken })
                : Results.Json(new { error = "The pairing code is unknown, used or expired.", reason = "invalid_pairing" }, statusCode: StatusCodes.Status404NotFound));
        app.Map("/api/mobile/relay", relay.AcceptAsync);
    }

    private async Task AcceptAsync(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
        var peer = state.FindDesktop(token) is { } desktop ? new Peer(desktop.Id, null, null)
            : state.FindPhone(token) is { } phone ? new Peer(phone.DesktopId, phone, token)
            : null;
        if (peer is null || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = peer is null ? StatusCodes.Status401Unauthorized : StatusCodes.Status400BadRequest;
            return;
        }

        peer.Socket = await context.WebSockets.AcceptWebSocketAsync();
        lock (_gate)
        {
            if (peer.Phone is null) _desktops[peer.DesktopId] = peer;
            else _phones.Add(peer);
        }

        await SendPresenceAsync(peer.DesktopId);
        try
        {
            await ReceiveAsync(peer, context.RequestAborted);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The peer went away without a close handshake.
        }
        finally
        {
            lock (_gate)
            {
                if (peer.Phone is not null) _phones.Remove(peer);
                else if (_desktops.GetValueOrDefault(peer.DesktopId) == peer) _desktops.Remove(peer.DesktopId);
            }

            await SendPresenceAsync(peer.DesktopId);
        }
    }

    private async Task ReceiveAsync(Peer peer, CancellationToken cancellationToken)
    {
        var socket = peer.Socket!;
        var buffer = new byte[8 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                return;
            }

            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
            {
                continue;
            }

            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (peer.Phone is not null && state.FindPhone(peer.Token) is null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "revoked", cancellationToken);
                return;
            }

            JsonObject? json;
            try
            {
                json = JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                json = null;
            }

            if (json is null || json["type"]?.ToString() == "ping")
            {
                continue;
            }

            json["from"] = new JsonObject { ["role"] = peer.Phone is null ? "desktop" : "phone", ["id"] = peer.Phone?.Id, ["label"] = peer.Phone?.Label };
            List<Peer> targets;
            lock (_gate)
            {
                targets = peer.Phone is null
                    ? _phones.Where(phone => phone.DesktopId == peer.DesktopId).ToList()
                    : _desktops.TryGetValue(peer.DesktopId, out var desktop) ? [desktop] : [];
            }

            if (peer.Phone is not null && targets.Count == 0)
            {
                await peer.SendAsync(new JsonObject { ["v"] = 1, ["type"] = "error", ["reason"] = "desktop_offline" }.ToJsonString());
            }

            foreach (var target in targets)
            {
                await target.SendAsync(json.ToJsonString());
            }
        }
    }

    private async Task SendPresenceAsync(string desktopId)
    {
        List<Peer> peers;
        string presence;
        lock (_gate)
        {
            var phones = _phones.Where(phone => phone.DesktopId == desktopId).ToList();
            var desktopOnline = _desktops.TryGetValue(desktopId, out var desktop);
            presence = new JsonObject
            {
                ["v"] = 1,
                ["type"] = "presence",
                ["desktopOnline"] = desktopOnline,
                ["phones"] = new JsonArray(phones.Select(phone => (JsonNode)new JsonObject { ["id"] = phone.Phone!.Id, ["label"] = phone.Phone.Label }).ToArray()),
            }.ToJsonString();
            peers = desktopOnline ? [desktop!, .. phones] : phones;
        }

        foreach (var peer in peers)
        {
            await peer.SendAsync(presence);
        }
    }

    private sealed record RedeemBody(string? PairingToken, string? Label, string? Platform, string? AppVersion);

    private sealed class Peer(string desktopId, MobileDevice? phone, string? token)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);

        public string DesktopId { get; } = desktopId;

        public MobileDevice? Phone { get; } = phone;

        public string? Token { get; } = token;

        public WebSocket? Socket { get; set; }

        /// <summary>One send at a time per socket; a peer that has gone away is skipped.</summary>
        public async Task SendAsync(string json)
        {
            await _sendGate.WaitAsync();
            try
            {
                if (Socket is { State: WebSocketState.Open } socket)
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendGate.Release();
            }
        }
    }
}
