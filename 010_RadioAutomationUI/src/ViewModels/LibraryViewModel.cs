/*
 * Keeps a track search list in step with the search text and the selected category, and imports
 * audio files or a whole folder under that category. It also hands the selected track to listeners
 * through an event. The constructor loads the categories and then runs a first search. After that,
 * each change to the text or the category starts a new search, and every search replaces Results
 * with a new collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    private readonly ITrackRepository _trackRepository;
    private readonly ICategoryRepository _categoryRepository;
    private readonly ITrackImportService _trackImportService;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<Track> results = new();

    [ObservableProperty]
    private ObservableCollection<Category> categories = new();

    [ObservableProperty]
    private Track? selectedTrack;

    [ObservableProperty]
    private Category? selectedCategory;

    [ObservableProperty]
    private string statusText = string.Empty;

    public event EventHandler<Track>? TrackAdded;

    public LibraryViewModel(ITrackRepository trackRepository, ICategoryRepository categoryRepository, ITrackImportService trackImportService)
    {
        _trackRepository = trackRepository;
        _categoryRepository = categoryRepository;
        _trackImportService = trackImportService;
        // The task is discarded, so the constructor returns before the categories and the first
        // results arrive.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var categories = await _categoryRepository.GetAllAsync();
        Categories = new ObservableCollection<Category>(categories);
        await SearchAsync();
    }

    /// <summary>
    /// A search runs on every change, and earlier searches are not cancelled, so whichever finishes
    /// last sets Results.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    partial void OnSelectedCategoryChanged(Category? value) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        // Blank or whitespace text is passed as null instead of as text, no selected category
        // passes a null id, and results are capped at 300.
        var items = await _trackRepository.SearchAsync(string.IsNullOrWhiteSpace(SearchText) ? null : SearchText, SelectedCategory?.Id, 300);
        Results = new ObservableCollection<Track>(items);
    }

    [RelayCommand]
    private async Task AddFiles()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Arquivos de áudio|*.mp3;*.wav;*.wma;*.flac;*.ogg;*.m4a;*.aac|Todos os arquivos|*.*"
        };

        // ShowDialog returns bool?, so both false and null (cancel or close) end the command.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var imported = 0;
        foreach (var path in dialog.FileNames)
        {
            // Files are imported one at a time, and a null result is not counted; for example,
            // three files with one null give "2 arquivo(s) importado(s)."
            var track = await _trackImportService.ImportFileAsync(path, SelectedCategory?.Id);
            if (track is not null)
            {
                imported++;
            }
        }

        StatusText = $"{imported} arquivo(s) importado(s).";
        await SearchAsync();
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecionar pasta de músicas"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var imported = await _trackImportService.ImportFolderAsync(dialog.FolderName, SelectedCategory?.Id);
        StatusText = $"{imported.Count} arquivo(s) importado(s) da pasta.";
        await SearchAsync();
    }

    [RelayCommand]
    private void AddSelectedToPlaylist()
    {
        if (SelectedTrack is not null)
        {
            TrackAdded?.Invoke(this, SelectedTrack);
        }
    }
}
