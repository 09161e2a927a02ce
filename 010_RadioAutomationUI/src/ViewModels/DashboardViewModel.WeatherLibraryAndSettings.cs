/*
 * Handles weather city lookup, the live on-air and next-event display text, renaming library
 * files, library root folders, and the password, tag-format and mixer settings. Most settings are
 * read and written as text in the optional key-value store `Store`. A city search saves the city
 * name and coordinates before it refreshes the weather. A rename moves the file on disk first,
 * then updates the track record and reloads the playlist.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Scheduler;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Models;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RadioAutomation.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    // ---------- comandos: clima ----------
    [RelayCommand]
    private async Task SearchWeatherCity()
    {
        // A blank or whitespace-only query stops here, before any service is resolved.
        if (string.IsNullOrWhiteSpace(WeatherCityQuery))
        {
            WeatherStatus = "Digite o nome da cidade.";
            return;
        }
        WeatherStatus = "Procurando cidade...";
        try
        {
            // GetRequiredService throws if the service is not registered, and that failure ends in
            // the catch below.
            var temperature = _serviceProvider.GetRequiredService<RadioAutomation.Core.Interfaces.ITemperatureService>();
            var found = await temperature.FindCityAsync(WeatherCityQuery);
            if (found == null)
            {
                WeatherStatus = "Cidade não encontrada. Tente \"Cidade, Estado\".";
                return;
            }
            // The store is optional, so without it the city is still shown and the weather
            // refreshed, but nothing is saved.
            var store = _serviceProvider.GetService(typeof(RadioAutomation.Core.Interfaces.ISettingsStore))
                as RadioAutomation.Core.Interfaces.ISettingsStore;
            if (store != null)
            {
                // found is a nullable value, so Value is read only after the null check above.
                await store.SetAsync("temperatura.cidade", found.Value.Name);
                await store.SetAsync("temperatura.latitude",
                    TemperatureService.FormatCoordinate(found.Value.Latitude));
                await store.SetAsync("temperatura.longitude",
                    TemperatureService.FormatCoordinate(found.Value.Longitude));
            }
            WeatherCity = found.Value.Name;
            WeatherStatus = "Cidade salva: " + found.Value.Name;
            WeatherText = "...";
            // RefreshWeatherAsync runs inside the try, so its failures also end in the
            // connectivity status message.
            await RefreshWeatherAsync();
        }
        catch (Exception ex)
        {
            WeatherStatus = "Sem internet ou serviço indisponível: " + ex.Message;
        }
    }

    // ---------- métodos: Wink ao vivo / players ----------
    private void UpdateWinkoInfo(DateTime now)
    {
        // The end time is shown only when the duration is known and the track is playing or
        // stopped partway. For example, duration 200, position 50 and now 14:00:00 give 150
        // seconds remaining and "14:02:30". Math.Max keeps the remaining time from going negative
        // when the position passes the duration.
        if (OnAirDurationSeconds > 0 && (IsPlaying || OnAirPositionSeconds > 0))
        {
            var remaining = Math.Max(0, OnAirDurationSeconds - OnAirPositionSeconds);
            var endsAt = now.AddSeconds(remaining);
            OnAirEndsAtText = endsAt.ToString("HH:mm:ss");
        }
        else
        {
            OnAirEndsAtText = "--:--:--";
        }
        SyncDecks();

        if (_nextEventAt is { } at && at > now.AddSeconds(-1))
        {
            var countdown = at - now;
            if (countdown < TimeSpan.Zero) countdown = TimeSpan.Zero;
            NextEventTimeText = at.ToString("HH:mm");
            // A countdown of 1h05m shows as "01:05:00", and one of 4m30s shows as "04:30".
            NextEventCountdownText = countdown.TotalHours >= 1
                ? countdown.ToString(@"hh\:mm\:ss")
                : countdown.ToString(@"mm\:ss");
            NextEventStatusText = $"{at:HH:mm} · {_nextEventName}";
        }
        else
        {
            NextEventTimeText = "--:--";
            NextEventCountdownText = "--:--";
            NextEventStatusText = "Nenhum evento agendado";
        }
    }

    [RelayCommand]
    private void RestartTrack()
    {
        _audioEngine.SeekTo(TimeSpan.Zero);
    }

    [RelayCommand]
    private void PressFKey(string key)
    {
        // A null or empty key does nothing.
        if (!string.IsNullOrEmpty(key)) TryTriggerCartHotkey(key);
    }

    // ---------- renomear/lista ----------
    public void PreviewFile(string path, string title) => StartPreview(path, title);

    public async Task<bool> RenameLibraryFileAsync(string oldPath, string newPath)
    {
        // The rename stops if the target already exists, before anything moves.
        if (File.Exists(newPath))
        {
            System.Windows.MessageBox.Show(Owner, "Já existe um arquivo com esse nome.", "Renomear");
            return false;
        }
        // Playlist entries that are on air are matched to oldPath without regard to case.
        if (PlaylistItems.Any(p => p.IsOnAir &&
                                   string.Equals(p.Model.Track?.FilePath, oldPath, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show(Owner, "Não dá para renomear o arquivo que está no ar.", "Renomear");
            return false;
        }
        try
        {
            // Only IOException and UnauthorizedAccessException are caught, so other exceptions
            // reach the caller.
            File.Move(oldPath, newPath);
            // The track is found by its old path, and if no track matches, only the file on disk
            // is renamed.
            var track = await _trackRepository.GetByFilePathAsync(oldPath);
            if (track != null) await _trackRepository.UpdateFilePathAsync(track.Id, newPath);
            await ReloadPlaylistAsync();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(Owner, "Não foi possível renomear: " + ex.Message, "Renomear");
            return false;
        }
    }

    // ---------- raiz do Explorador (biblioteca principal) ----------
    public async Task<string?> GetLibraryRootAsync(string key)
    {
        var store = Store;
        // The { Length: > 0 } pattern turns both a stored null and an empty string into null.
        return store is null ? null : await store.GetAsync($"library.root.{key}") is { Length: > 0 } p ? p : null;
    }

    public async Task SetLibraryRootAsync(string key, string path)
    {
        // A null path is stored as an empty string, which GetLibraryRootAsync reads back as null.
        if (Store is { } store) await store.SetAsync($"library.root.{key}", path ?? string.Empty);
    }

    // -------- Explorador --------
    public string? CurrentExplorerRoot => ExplorerRoot;

    // -------- configurações: senha / tags / mixador --------
    private async Task<bool> PasswordOkAsync(string what)
    {
        string? stored = Store is not null ? await Store.GetAsync("security.password") : null;
        return Views.PasswordDialogs.Verify(Application.Current.MainWindow, stored, what);
    }

    private void RefreshAllLabels()
    {
        foreach (var item in PlaylistItems)
            item.RefreshLabels();
    }

    private async Task LoadTagOptionsAsync()
    {
        if (Store is null) return;
        var format = await Store.GetAsync(TagFormatSetting);
        // An empty or missing setting falls back to "%ARTI - %TITL".
        TagFormat = !string.IsNullOrEmpty(format) ? format! : "%ARTI - %TITL";
        var tags = await Store.GetAsync(TagsSetting);
        // Only the exact value "1" turns tags on.
        ShowTags = tags == "1";
    }

    [RelayCommand]
    private void EditTagFormat()
    {
        var answer = Views.InputDialog.Ask(Application.Current.MainWindow,
            "Formato das tags",
            "Macros: %ARTI (artista) · %TITL (título) · %ALBM (álbum) · %GNRE (gênero) · %YEAR (ano) · %CMNT (comentário)\n\nComo cada música aparece na lista:",
            TagFormat);
        // A blank or null answer keeps the current format. A non-blank answer is trimmed and also
        // turns tags on.
        if (!string.IsNullOrWhiteSpace(answer))
        {
            TagFormat = answer.Trim();
            ShowTags = true;
        }
    }

    [RelayCommand]
    private async Task OpenMixer()
    {
        string? configured = Store is not null ? (await Store.GetAsync("mixer.path"))?.Trim() : null;
        string[] candidates = [configured ?? string.Empty, "sndvol.exe", "ms-settings:sound"];
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            try
            {
                // UseShellExecute lets the ms-settings URI open through the shell, and the first
                // start that does not throw ends the loop.
                Process.Start(new ProcessStartInfo(candidate) { UseShellExecute = true });
                return;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                /* tenta o próximo */
            }
        }
        // This line is reached only when every candidate was blank or failed to start.
        LastErrorMessage = "Não foi possível abrir o mixador do Windows.";
    }
}
