/*
 * Exposes a remote-control HTTP API under /api that drives the audio engine, the scheduler and the
 * playlist repository resolved from dependency injection. The status and duck endpoints read or
 * command the engine directly. The playlist endpoint stores a new playlist and then reloads the
 * engine queue from the repository. The schedule endpoints create definitions and rebuild
 * occurrences. POST bodies are deserialized by hand with shared options.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.PadPro;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.Api;

/// <summary>
/// Endpoints HTTP para controle remoto do RadioAutomation.
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// Property names match regardless of case, and enum fields accept their member names as
    /// strings, for both the playlist and schedule payloads.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static void MapRadioAutomationApi(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/api")
            .WithTags("RadioAutomation");

        // Status da emissora
        group.MapGet("/status", (IAudioEngine engine, IScheduler scheduler) =>
        {
            // When nothing is on air this is null, so title, artist, positionMs and durationMs
            // come back as null while the other fields are still filled.
            var info = engine.OnAir;
            return Results.Ok(new
            {
                isPlaying = engine.IsPlaying,
                mode = scheduler.Mode.ToString(),
                title = info?.Title,
                artist = info?.Artist,
                positionMs = (int?)info?.Position.TotalMilliseconds,
                durationMs = (int?)info?.Duration.TotalMilliseconds,
                isDucked = engine.IsDucked
            });
        });

        // Recebe uma nova playlist completa
        group.MapPost("/playlist", async (
            HttpContext context,
            IPlaylistRepository repo,
            IAudioEngine engine) =>
        {
            var requestBody = await JsonSerializer.DeserializeAsync<List<PlaylistItemDto>>(context.Request.Body, RequestJsonOptions);
            // A null body or an empty array returns 400 before anything is stored, so the current
            // playlist and queue stay unchanged.
            if (requestBody is null || requestBody.Count == 0)
                return Results.BadRequest("Lista de itens vazia.");

            // Position follows the request order, so the first element gets 0 and the third gets
            // 2. Every item goes to playlist 1 as Pending.
            var playlistItems = requestBody.Select((dto, idx) => new PlaylistItem
            {
                PlaylistId = 1,
                Position = idx,
                ItemType = dto.ItemType,
                TrackId = dto.TrackId,
                StreamingSourceId = dto.StreamingSourceId,
                CommandPayload = dto.CommandPayload,
                PlannedStart = dto.PlannedStart,
                PlannedEnd = dto.PlannedEnd,
                Status = PlaylistItemStatus.Pending
            }).ToList();

            await repo.ReplacePlaylistAsync(1, playlistItems);
            // The queue is reloaded from the repository after the replace, so the engine receives
            // the stored items rather than the in-memory list.
            engine.SetQueue(await repo.GetItemsAsync(1));

            return Results.Ok(new { count = playlistItems.Count, message = "Playlist atualizada." });
        });

        // Adiciona um item agendado (CRUD da grade)
        group.MapPost("/schedule-item", async (
            HttpContext context,
            IScheduler scheduler) =>
        {
            var dto = await JsonSerializer.DeserializeAsync<ScheduleItemDto>(context.Request.Body, RequestJsonOptions);
            if (dto is null)
                return Results.BadRequest("Payload inválido.");

            var definition = new SchedulerDefinition
            {
                Name = dto.Name ?? "Item agendado via API",
                ItemType = dto.ItemType,
                TargetId = dto.TargetId,
                TargetPayload = dto.TargetPayload,
                RecurrenceType = dto.RecurrenceType,
                RecurrenceConfig = dto.RecurrenceConfig,
                StartTime = dto.StartTime,
                IsHardTime = dto.IsHardTime,
                Priority = dto.Priority ?? 100,
                Enabled = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // A missing priority falls back to 100, and every definition created here starts
            // enabled.
            int id = await scheduler.CreateDefinitionAsync(definition);
            // Occurrences are rebuilt right after creation so the new definition shows up in
            // /schedule/upcoming.
            await scheduler.RegenerateOccurrencesAsync();

            return Results.Created($"/api/schedule-item/{id}", new { id, definition });
        });

        // Lista ocorrências futuras
        group.MapGet("/schedule/upcoming", async (IScheduler scheduler, int hoursAhead = 168) =>
        {
            // Without a query value, hoursAhead is 168, which covers the next seven days.
            var occurrences = await scheduler.GetUpcomingOccurrencesAsync(hoursAhead);
            return Results.Ok(occurrences);
        });

        // Executa duck (baixa volume)
        group.MapPost("/duck", (IAudioEngine engine, float? targetVolume) =>
        {
            // An omitted targetVolume becomes 0.25, and that same value is applied and echoed in
            // the response.
            engine.RequestDuck(targetVolume ?? 0.25f);
            return Results.Ok(new { engaged = true, volume = targetVolume ?? 0.25f });
        });

        group.MapDelete("/duck", (IAudioEngine engine) =>
        {
            // Removing /duck takes no volume and always reports engaged as false.
            engine.ReleaseDuck();
            return Results.Ok(new { engaged = false });
        });
    }
}
