// Stands in for the product's backend at ZALMELIA_LICENSE_API_URL: the routes LicenseClient calls,
// with its JSON shapes and status codes. Licence sign-in, code verification and refresh are refused,
// always; the other services work for a desktop whose device token a test registered with
// State.RegisterDeviceToken, and answer 401 to any other token. Errors are {"error", "reason"} JSON.
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ZalmeLia.Stubs.Backend;

public sealed class BackendStub : IAsyncDisposable
{
    private const int MaximumKnowledgePageSize = 200;

    private readonly WebApplication _app;

    private BackendStub(WebApplication app, BackendStubState state, Uri baseAddress)
    {
        _app = app;
        State = state;
        BaseAddress = baseAddress;
    }

    public BackendStubState State { get; }

    /// <summary>The address to hand LicenseClient (with the trailing slash it needs).</summary>
    public Uri BaseAddress { get; }

    /// <summary>Starts listening on <paramref name="url"/>; port 0 picks a free port.</summary>
    public static async Task<BackendStub> StartAsync(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new BackendStubState();
        Map(app, state);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new BackendStub(app, state, new Uri(address.TrimEnd('/') + "/"));
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static void Map(WebApplication app, BackendStubState state)
    {
        // Sign-in: a code request is answered alike for every address (no licence exists here, so no
        // code is ever sent); verification and refresh never succeed.
        app.MapPost("/api/auth/code/request", (EmailBody body) =>
            string.IsNullOrWhiteSpace(body.Email)
                ? Error(StatusCodes.Status400BadRequest, "Enter an email address.", "invalid_request")
                : Results.Ok(new { }));
        app.MapPost("/api/auth/code/verify", () =>
            Error(StatusCodes.Status403Forbidden, "No license was found for this email.", "no_license"));
        app.MapPost("/api/license/refresh", (HttpRequest request) =>
            state.FindDesktop(BearerToken(request)) is null
                ? Unknown()
                : Error(StatusCodes.Status403Forbidden, "No license is assigned to this device.", "no_license"));

        app.MapPost("/api/feedback", (ReceivedFeedback feedback) =>
        {
            if (string.IsNullOrWhiteSpace(feedback.Type) || string.IsNullOrWhiteSpace(feedback.Message))
            {
                return Error(StatusCodes.Status400BadRequest, "Feedback needs a type and a message.", "invalid_request");
            }

            state.AddFeedback(feedback);
            return Results.Ok(new { accepted = true, emailed = false });
        });

        // A blank token sends no Authorization header and is accepted; a token that is sent must be known.
        app.MapPost("/api/legal/acceptance", (HttpRequest request, LegalAcceptanceSubmission submission) =>
        {
            var token = BearerToken(request);
            var desktop = state.FindDesktop(token);
            if (token is not null && desktop is null)
            {
                return Unknown();
            }

            if (string.IsNullOrWhiteSpace(submission.MachineHash) || submission.Acceptances is null)
            {
                return Error(StatusCodes.Status400BadRequest, "A machine hash and acceptances are required.", "invalid_request");
            }

            var accepted = state.AddLegalAcceptances(submission.MachineHash, desktop, submission.Acceptances);
            return Results.Ok(new { accepted, received = submission.Acceptances.Count });
        });

        app.MapPost("/api/mobile/pair/start", (HttpRequest request) =>
        {
            if (state.FindDesktop(BearerToken(request)) is not { } desktop)
            {
                return Unknown();
            }

            var pairing = state.StartPairing(desktop);
            return Results.Ok(new { pairing.PairingToken, pairing.ExpiresAt });
        });
        app.MapGet("/api/mobile/devices", (HttpRequest request) =>
        {
            if (state.FindDesktop(BearerToken(request)) is not { } desktop)
            {
                return Unknown();
            }

            var devices = state.DevicesOf(desktop).Select(device => new
            {
                device.Id,
                device.Label,
                device.Platform,
                device.AppVersion,
                DesktopDeviceId = device.DesktopId,
                PairedToThisDesktop = true,
                device.CreatedAt,
                device.LastSeen,
            });
            return Results.Ok(new { devices });
        });
        app.MapPost("/api/mobile/devices/revoke", (HttpRequest request, RevokeBody body) =>
        {
            if (state.FindDesktop(BearerToken(request)) is not { } desktop)
            {
                return Unknown();
            }

            return state.RevokeDevice(desktop, body.MobileDeviceId)
                ? Results.Ok(new { revoked = body.MobileDeviceId })
                : Error(StatusCodes.Status404NotFound, "No such phone is paired with this desktop.", "not_found");
        });
        MobileRelay.Map(app, state);

        app.MapGet("/v1/module-knowledge/capabilities", (HttpRequest request) =>
            state.FindDesktop(BearerToken(request)) is null
                ? Unknown()
                : Results.Ok(new { maximumCaptureSchemaVersion = BackendStubState.CaptureSchemaVersion, explicitAcknowledgements = true }));
        app.MapPost("/v1/module-knowledge/captures", (HttpRequest request, CaptureBatchBody batch) =>
        {
            if (state.FindDesktop(BearerToken(request)) is null)
            {
                return Unknown();
            }

            return batch.Captures is not { Count: > 0 }
                ? Error(StatusCodes.Status400BadRequest, "At least one capture is required.", "invalid_request")
                : Results.Ok(state.AddCaptures(batch.Captures));
        });
        app.MapGet("/v1/module-knowledge", (HttpRequest request, int? limit, string? cursor) =>
        {
            if (state.FindDesktop(BearerToken(request)) is null)
            {
                return Unknown();
            }

            var page = state.GetKnowledgePage(cursor, Math.Clamp(limit ?? MaximumKnowledgePageSize, 1, MaximumKnowledgePageSize));
            return page is null
                ? Error(StatusCodes.Status400BadRequest, "The cursor is not valid.", "invalid_cursor")
                : Results.Ok(page);
        });
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7 ? header[7..].Trim() : null;
    }

    private static IResult Unknown() => Error(StatusCodes.Status401Unauthorized, "This device is not signed in.", "unknown");

    private static IResult Error(int statusCode, string error, string reason) =>
        Results.Json(new { error, reason }, statusCode: statusCode);

    private sealed record EmailBody(string? Email);

    private sealed record RevokeBody(string? MobileDeviceId);

    private sealed record LegalAcceptanceSubmission(string? MachineHash, string? DeviceLabel, string? AppVersion, List<LegalAcceptance>? Acceptances);

    private sealed record CaptureBatchBody(List<JsonElement>? Captures);
}
