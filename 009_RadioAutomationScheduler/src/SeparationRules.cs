using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

/// Regras de separação de artista e música. Só limitam o pool de candidatos
/// antes da escolha.
public sealed class SeparationRules
{
    // Settings.
    public const string TrackMinutesKey = "separation.track_minutes";
    public const string ArtistMinutesKey = "separation.artist_minutes";
    public const string SeparatorsKey = "separation.artist_separators";
    public const string MainArtistOnlyKey = "separation.main_artist_only";
    public const int DefaultTrackMinutes = 360;
    public const int DefaultArtistMinutes = 60;

    // Separadores padrão entre os artistas de uma faixa.
    public static readonly string[] DefaultSeparators =
        [" feat. ", " feat ", " ft. ", " ft ", " part. ", " participação ", " & ", " / ",
         ", ", " e ", " x ", " com "];

    /// Janela, em minutos, em que a mesma faixa não se repete; o histórico é
    /// limitado a essa janela antes de chegar aqui.
    public int TrackMinutes { get; init; } = DefaultTrackMinutes;
    /// <summary>
    /// Window in minutes in which no artist of a track may repeat. 0 disables it.
    /// </summary>
    public int ArtistMinutes { get; init; } = DefaultArtistMinutes;
    public IReadOnlyList<string> Separators { get; init; } = DefaultSeparators;

    /// Só o artista principal (o primeiro listado) é considerado,
    /// então "Artista A part. B" e "Artista A" colidem entre si.
    public bool MainArtistOnly { get; init; }

    public static async Task<SeparationRules> LoadAsync(ISettingsStore settings)
    {
        var separators = await settings.GetAsync(SeparatorsKey);
        return new SeparationRules
        {
            TrackMinutes = Parse(await settings.GetAsync(TrackMinutesKey), DefaultTrackMinutes),
            ArtistMinutes = Parse(await settings.GetAsync(ArtistMinutesKey), DefaultArtistMinutes),
            Separators = ParseSeparators(separators),
            MainArtistOnly = (await settings.GetAsync(MainArtistOnlyKey)) == "1"
        };
    }

    /// <summary>
    /// A negative or non-numeric value falls back to the default. 0 is accepted and turns that rule
    /// off.
    /// </summary>
    internal static int Parse(string? v, int fallback)
        => int.TryParse(v, out var n) && n >= 0 ? n : fallback;

    /// " " prefixo/sufixo nas palavras sem espaços ("e", "com"); nulo → padrão;
    /// espaços já presentes são preservados.
    public static IReadOnlyList<string> ParseSeparators(string? text)
    {
        if (text is null) return DefaultSeparators;
        return text.Split('\n')
            .Select(s => s.TrimEnd('\r'))
            .Where(s => s.Trim().Length > 0)
            .Select(s => s.Trim().Length == s.Length && s.All(char.IsLetter) ? " " + s + " " : s)
            .ToList();
    }

    public static string SeparatorsToText(IEnumerable<string> separators)
        => string.Join(Environment.NewLine, separators);

    /// Artista de uma faixa: tag Artist; sem ela, o prefixo de "Artista - Título"
    /// do nome do arquivo; sem nada, nenhum (não entra na regra de artista).
    public IReadOnlyList<string> ArtistsOf(string? artistTag, string filePath)
    {
        var primary = string.IsNullOrWhiteSpace(artistTag)
            ? ArtistFromFileName(filePath) : artistTag;
        if (string.IsNullOrWhiteSpace(primary)) return [];
        var parts = new List<string> { primary };
        foreach (var separator in Separators)
            parts = parts.SelectMany(p => p.Split(separator, StringSplitOptions.RemoveEmptyEntries)).ToList();
        // Duplicates collapse, so "A & a" yields one artist.
        var all = parts.Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).Distinct().ToList();
        // Artista principal = primeiro nome listado.
        return MainArtistOnly ? all.Take(1).ToList() : all;
    }

    public static string? ArtistFromFileName(string filePath)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        var i = name.IndexOf(" - ", StringComparison.Ordinal);
        // i > 0 requires a non-empty prefix, so " - Title" gives no artist.
        return i > 0 ? name[..i].Trim() : null;
    }

    /// Audições históricas com seus artistas resolvidos. Uma única passada
    /// (a janela mais larga) atende às duas regras.
    public async Task<List<RecentPlay>> LoadHistoryAsync(IPlayLogRepository playLogs, DateTime now)
    {
        // One query over the wider window covers both rules. Pick filters each rule by its own
        // limit.
        var windowMinutes = Math.Max(TrackMinutes, ArtistMinutes);
        if (windowMinutes == 0) return [];
        var playLog = await playLogs.QueryAsync(now.AddMinutes(-windowMinutes));
        // Entries with a default PlayedAt (year 1) are dropped.
        return playLog.Where(r => r.PlayedAt.Year > 1)
            .Select(r => new RecentPlay(r.TrackId, r.PlayedAt, ArtistsOf(r.ArtistSnapshot, r.TitleSnapshot)))
            .ToList();
    }

    /// Uma audição anterior: id da faixa quando conhecida e artistas
    /// normalizados pela regra atual.
    public sealed record RecentPlay(int? TrackId, DateTime PlayedAt, IReadOnlyList<string> Artists);

    /// Quando não resta ninguém livre pelas duas regras, relaxa a janela de
    /// artista e, só então, a de faixa.
    public Track? Pick(IReadOnlyList<Track> candidates, IReadOnlyList<RecentPlay> history,
        DateTime now, Random random, out bool relaxed)
    {
        relaxed = false;
        if (candidates.Count == 0) return null;
        var trackLimit = now.AddMinutes(-TrackMinutes);
        var artistLimit = now.AddMinutes(-ArtistMinutes);
        // A window of 0 disables the rule. Plays with no TrackId never block a track.
        var recentTrackIds = TrackMinutes == 0
            ? new HashSet<int>()
            : history.Where(h => h.PlayedAt >= trackLimit && h.TrackId is not null)
                .Select(h => h.TrackId!.Value).ToHashSet();
        // Artists are already lowercased and trimmed by ArtistsOf, so matching is
        // case-insensitive.
        var recentArtists = ArtistMinutes == 0
            ? new HashSet<string>()
            : history.Where(h => h.PlayedAt >= artistLimit).SelectMany(h => h.Artists).ToHashSet();
        bool FreeOfTrack(Track t) => !recentTrackIds.Contains(t.Id);
        bool FreeOfArtist(Track t) =>
            !ArtistsOf(t.Artist, t.FilePath).Any(recentArtists.Contains);
        bool Free(Track t) => FreeOfTrack(t) && FreeOfArtist(t);

        var pool = candidates.Where(Free).ToList();
        // Only the artist rule is dropped first. relaxed reports that it was loosened.
        if (pool.Count == 0)
        {
            relaxed = true;
            pool = candidates.Where(FreeOfTrack).ToList();
        }
        // Last resort is all candidates, so a pick is always made once candidates is non-empty.
        // relaxed stays true.
        if (pool.Count == 0) pool = [.. candidates];

        // Tracks never played (null LastPlayedAt) sort as oldest, so they are preferred over any
        // played track.
        var least = pool.OrderBy(t => t.LastPlayedAt ?? DateTime.MinValue).ToList();
        // The random choice is among the least recently played quarter, with at least 3. For
        // example, 20 tracks give 5 and 8 tracks give 3.
        var take = Math.Max(3, pool.Count / 4);
        var top = least.Take(take).ToList();
        // With fewer tracks than the take size, Take returns the whole pool, so top is never empty
        // here.
        return top[random.Next(top.Count)];
    }
}
