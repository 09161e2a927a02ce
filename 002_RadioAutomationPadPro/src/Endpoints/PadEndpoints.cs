/*
 * Registers the pad's HTTP API under one route group. Pairing works in two steps: a code is issued
 * for a profile and permissions, optionally shown as a QR image, then exchanged by a device for a
 * registration result. The device, channel and button routes read and write through
 * PadDeviceService and PadRepository, which are injected per request. Edits reach tablets only
 * when the publish route raises the profile revision and broadcasts a ConfigPublished event
 * through the WebSocket hub.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using RadioAutomation.PadPro.Data;
using RadioAutomation.PadPro.Protocol;
using RadioAutomation.PadPro.Services;
using RadioAutomation.PadPro.WebSocket;

namespace RadioAutomation.PadPro.Endpoints;

public static class PadEndpoints
{
    /// <summary>
    /// Returns the same builder it receives, so the call can be chained in startup code.
    /// </summary>
    public static IEndpointRouteBuilder MapPadEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, e.g. "/devices" answers at
        // "/api/v1/pad/devices".
        var api = app.MapGroup("/api/v1/pad");

        // ── Pareamento ─────────────────────────────────────────────────────────

        api.MapPost("/pairing/generate", async (GeneratePairingRequest req, PadDeviceService svc) =>
        {
            var pairingCode = svc.GeneratePairingCode(req.ProfileId, req.Permissions);
            return Results.Ok(new { pairingCode });
        });

        api.MapPost("/pairing/exchange", async (ExchangePairingRequest req, PadDeviceService svc) =>
        {
            var result = await svc.ExchangeCodeAsync(req.Code, req.DeviceName, req.DeviceModel);
            // A null result from the exchange becomes a 400 response carrying the
            // invalid-or-expired message; any other result is returned as the body.
            return result is null
                ? Results.BadRequest(new { error = "Código inválido ou expirado." })
                : Results.Ok(result);
        });

        api.MapGet("/pairing/qr/{code}", (string code) =>
        {
            // Gera QR Code usando QRCoder
            var url = $"midiapad://pair?code={code}";
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var qr = new QRCoder.PngByteQRCode(data);
            // The argument is the number of pixels drawn for each QR module.
            var bytes = qr.GetGraphic(8);
            return Results.File(bytes, "image/png");
        });

        // ── Dispositivos ────────────────────────────────────────────────────────

        api.MapGet("/devices", async (PadDeviceService svc) =>
        {
            var devices = await svc.GetAllDevicesAsync();
            return Results.Ok(devices);
        });

        // Answers 204 whatever the service call finds, because nothing here checks that the device
        // existed.
        api.MapDelete("/devices/{deviceId}", async (string deviceId, PadDeviceService svc) =>
        {
            await svc.RevokeDeviceAsync(deviceId);
            return Results.NoContent();
        });

        // ── Configuração de canais ──────────────────────────────────────────────

        api.MapGet("/profile/{profileId}/channels", async (string profileId, PadRepository repo) =>
        {
            var channels = await repo.GetChannelsAsync(profileId);
            return Results.Ok(channels);
        });

        api.MapPut("/profile/{profileId}/channel/{channelId}", async (
            string profileId, string channelId,
            UpdateChannelRequest req,
            PadRepository repo) =>
        {
            // Loads the stored channel first, so a partial request changes only the fields it
            // sends and a missing channel gives 404.
            var channel = await repo.GetChannelAsync(profileId, channelId);
            if (channel is null) return Results.NotFound();

            if (req.Name    is not null) channel.Name    = req.Name;
            // Values are clamped rather than rejected: Volume 1.5 is saved as 1, and GainDb -55 is
            // saved as -40.
            if (req.Volume  is not null) channel.Volume  = Math.Clamp(req.Volume.Value,  0f, 1f);
            if (req.GainDb  is not null) channel.GainDb  = Math.Clamp(req.GainDb.Value,  -40f, 20f);
            if (req.HighDb  is not null) channel.HighDb  = Math.Clamp(req.HighDb.Value,  -20f, 20f);
            if (req.MidDb   is not null) channel.MidDb   = Math.Clamp(req.MidDb.Value,   -20f, 20f);
            if (req.LowDb   is not null) channel.LowDb   = Math.Clamp(req.LowDb.Value,   -20f, 20f);
            if (req.Pan     is not null) channel.Pan     = Math.Clamp(req.Pan.Value,     -1f,  1f);
            // Boolean fields are copied as sent, with no range to enforce.
            if (req.Muted   is not null) channel.Muted   = req.Muted.Value;
            if (req.On      is not null) channel.On      = req.On.Value;

            // The whole merged channel is written back and echoed in the response.
            await repo.UpdateChannelAsync(channel);
            return Results.Ok(channel);
        });

        // ── Configuração de botões ──────────────────────────────────────────────

        api.MapGet("/profile/{profileId}/bank/{bankId}/buttons", async (string profileId, string bankId, PadRepository repo) =>
        {
            var bindings = await repo.GetBankBindingsAsync(profileId, bankId);
            return Results.Ok(bindings);
        });

        api.MapPut("/profile/{profileId}/bank/{bankId}/button/{buttonId}", async (
            string profileId, string bankId, string buttonId, PadButtonBinding binding, PadRepository repo) =>
        {
            // Route values overwrite any IDs in the body, so the binding is always saved under the
            // button named in the URL.
            binding.ProfileId = profileId;
            binding.BankId    = bankId;
            binding.ButtonId  = buttonId;
            await repo.SaveButtonBindingAsync(binding);
            return Results.Ok(binding);
        });

        api.MapDelete("/profile/{profileId}/bank/{bankId}/button/{buttonId}", async (
            string profileId, string bankId, string buttonId, PadRepository repo) =>
        {
            // Clearing a button saves a binding whose ActionType is "None" instead of deleting the
            // stored row.
            var empty = new PadButtonBinding
            {
                ProfileId  = profileId,
                BankId     = bankId,
                ButtonId   = buttonId,
                ActionType = "None"
            };
            await repo.SaveButtonBindingAsync(empty);
            return Results.NoContent();
        });

        // ── Publicação forçada ──────────────────────────────────────────────────

        api.MapPost("/profile/{profileId}/publish", async (
            string profileId, PublishRequest req, PadRepository repo, PadWebSocketHub hub) =>
        {
            // The null-conditional allows a missing body, in which case PublishedBy is passed as
            // null.
            var newRevision = await repo.IncrementRevisionAsync(profileId, req?.PublishedBy);
            var evt = PadEvent.ConfigPublished(profileId, newRevision);
            // CancellationToken.None keeps the broadcast from being cancelled by the request's own
            // token.
            await hub.BroadcastAsync(evt, CancellationToken.None);
            return Results.Ok(new { revision = newRevision });
        });

        // ── Status do servidor ──────────────────────────────────────────────────

        api.MapGet("/status", (PadWebSocketHub hub) => Results.Ok(new
        {
            connectedTablets = hub.ConnectedTabletCount,
            serverTime       = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }));

        return app;
    }
}

// ── Request models ────────────────────────────────────────────────────────────

public sealed record GeneratePairingRequest(string ProfileId, PadPermissions Permissions);
public sealed record ExchangePairingRequest(string Code, string DeviceName, string DeviceModel);
/// <summary>
/// Each property is nullable because null means "leave this field unchanged" in the channel update
/// route.
/// </summary>
public sealed record UpdateChannelRequest(
    string? Name, float? Volume, float? GainDb,
    float? HighDb, float? MidDb, float? LowDb,
    float? Pan, bool? Muted, bool? On);
/// <summary>
/// The publisher name is optional and is passed straight to the revision increment.
/// </summary>
public sealed record PublishRequest(string? PublishedBy);
