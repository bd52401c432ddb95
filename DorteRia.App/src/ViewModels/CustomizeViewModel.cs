using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.App.Overlays;
using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;
using DorteRia.Platform.Windows.Processes;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

/// <summary>Appearance — quotes and images shown during a break, and the apps that hold breaks off.</summary>
public partial class CustomizeViewModel : ViewModelBase
{
    private readonly ICustomizationStore _store;
    private readonly ISettingsStore _settings;
    private readonly ISecretHasher _hasher;
    private readonly RunningAppsService _runningApps;
    private readonly IOverlayController _overlay;

    public ObservableCollection<PauseAppRowViewModel> PauseApps { get; } = new();
    public ObservableCollection<RunningAppRowViewModel> RunningApps { get; } = new();
    private BreakCustomization _saved = new();

    // Status text uses the warning colour only when something needs doing.
    private const string DimColor = "#A4ABB6";
    private const string WarningColor = "#F6C453";

    [ObservableProperty]
    private int _quoteSourceIndex;

    /// <summary>Quotes — one per line, as typed. Validated on save, not here (half a quote isn't one yet).</summary>
    [ObservableProperty]
    private string _quotesText = string.Empty;

    /// <summary>How many quotes <see cref="QuotesText"/> holds, as text for the view.</summary>
    [ObservableProperty]
    private string _quoteCountText = string.Empty;

    /// <summary>What was found in <see cref="ImageFolder"/>, as text for the view.</summary>
    [ObservableProperty]
    private string _imageStatus = string.Empty;

    /// <summary>Warning when something needs doing, dim otherwise.</summary>
    [ObservableProperty]
    private string _imageStatusColor = DimColor;

    [ObservableProperty]
    private bool _imagesEnabled;

    [ObservableProperty]
    private string? _imageFolder;

    /// <summary>Drives <see cref="ImageStatusColor"/>.</summary>
    [ObservableProperty]
    private bool _imageStatusIsWarning;

    [ObservableProperty]
    private bool _pauseAppsEnabled;

    [ObservableProperty]
    private bool _showRunningApps;

    [ObservableProperty]
    private bool _hasPauseApps;

    [ObservableProperty]
    private bool _passwordRequired;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public CustomizeViewModel(ICustomizationStore store, ISettingsStore settings, ISecretHasher hasher,
        RunningAppsService runningApps, IOverlayController overlay)
    {
        _store = store;
        _settings = settings;
        _hasher = hasher;
        _runningApps = runningApps;
        _overlay = overlay;
        // This also fires for the Clear and Add calls in Load, so HasPauseApps follows every
        // reload.
        PauseApps.CollectionChanged += (_, _) => HasPauseApps = PauseApps.Count > 0;
    }

    /// <summary>The main window, for the file picker's owner.</summary>
    public Func<TopLevel?>? TopLevelProvider { get; set; }

    public void Load()
    {
        _saved = _store.Load();
        QuoteSourceIndex = (int)_saved.QuoteSource;
        QuotesText = string.Join(Environment.NewLine, _saved.CustomQuotes);
        ImagesEnabled = _saved.ImagesEnabled;
        ImageFolder = _saved.ImageFolder;
        PauseAppsEnabled = _saved.PauseAppsEnabled;
        PauseApps.Clear();
        foreach (var app in _saved.PauseApps) PauseApps.Add(new PauseAppRowViewModel(app, RemoveRow));
        ShowRunningApps = false;
        Password = string.Empty;
        StatusMessage = string.Empty;
        // This is only for the view. Save reads the enforcement mode again when it runs.
        PasswordRequired = EnforcementModes.IsProtected(_settings.Load().EnforcementMode);
        RefreshImageStatus();
        RefreshQuoteCount();
    }

    partial void OnQuotesTextChanged(string value) => RefreshQuoteCount();

    partial void OnImagesEnabledChanged(bool value) => RefreshImageStatus();

    partial void OnImageFolderChanged(string? value) => RefreshImageStatus();

    /// <summary>
    /// This fires only on a change. The initial DimColor matches the default false flag.
    /// </summary>
    partial void OnImageStatusIsWarningChanged(bool value) => ImageStatusColor = value ? WarningColor : DimColor;

    private void RefreshQuoteCount()
    {
        var count = CustomizationValidator.ParseQuotes(QuotesText).Count;
        QuoteCountText = count switch
        {
            0 => "No quotes yet — one per line. Paste a whole list at once if you like.",
            1 => "1 quote",
            var n => $"{n} quotes",
        };
    }

    private void RefreshImageStatus()
    {
        if (string.IsNullOrWhiteSpace(ImageFolder))
        {
            ImageStatus = "Choose a folder of .jpg, .png, .webp or .gif files.";
            // With no folder chosen, it only warns if images are switched on.
            ImageStatusIsWarning = ImagesEnabled; // nothing to show yet, but turned on
            return;
        }
        if (!Directory.Exists(ImageFolder))
        {
            ImageStatus = "That folder doesn't exist anymore.";
            ImageStatusIsWarning = true;
            return;
        }
        var files = BreakImagePicker.List(ImageFolder);
        var animated = files.Count(BreakImagePicker.IsAnimated);
        ImageStatus = files.Count switch
        {
            0 => "No images found in this folder (subfolders aren't searched).",
            1 when animated == 1 => "Found 1 image (animated).",
            1 => "Found 1 image.",
            var n when animated > 0 => $"Found {n} images ({animated} animated).",
            var n => $"Found {n} images.",
        };
        // An empty folder warns even with images turned off, like a folder that no longer exists.
        ImageStatusIsWarning = files.Count == 0;
    }

    [RelayCommand]
    private async Task ImportQuotes()
    {
        // Without a top level there is no picker, so the command does nothing and sets no message.
        var storage = TopLevelProvider?.Invoke()?.StorageProvider;
        if (storage is null) return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import quotes (one per line)",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Text files") { Patterns = new[] { "*.txt", "*.md", "*.csv" } },
            },
        });
        var file = files.FirstOrDefault();
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var imported = CustomizationValidator.ParseQuotes(await reader.ReadToEndAsync());
            // Append to what's here so far rather than replacing it — someone who's typed twenty quotes
            // and then imports one file didn't mean to lose the twenty.
            var existing = CustomizationValidator.ParseQuotes(QuotesText);
            // Typed quotes are re-parsed, so whatever ParseQuotes drops from them is dropped here
            // too. Setting QuotesText refreshes the count.
            QuotesText = string.Join(Environment.NewLine, existing.Concat(imported));
            if (QuoteSourceIndex == 0) QuoteSourceIndex = 1;
            // The count is of the imported quotes only, not the combined total.
            StatusMessage = $"Imported {imported.Count} quotes — press Save to keep them.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn't read that file.";
            CrashLog.Write("customize.import", ex);
        }
    }

    [RelayCommand]
    private void ClearQuotes() => QuotesText = string.Empty;

    [RelayCommand]
    private async Task ChooseFolder()
    {
        var storage = TopLevelProvider?.Invoke()?.StorageProvider;
        if (storage is null) return;
        // With no saved folder, the picker opens at its own default location.
        var start = string.IsNullOrWhiteSpace(ImageFolder)
            ? null
            : await storage.TryGetFolderFromPathAsync(ImageFolder);
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose your break images folder",
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        // A cancelled picker gives an empty list. A folder with no local path gives null. Either
        // way nothing changes.
        var picked = folders.FirstOrDefault()?.TryGetLocalPath();
        if (picked is null) return;
        ImageFolder = picked;
        ImagesEnabled = true; // choosing a folder is clearly the point of the setting
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (string.IsNullOrWhiteSpace(ImageFolder) || !Directory.Exists(ImageFolder)) return;
        try
        {
            // The path is quoted so folders with spaces reach explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{ImageFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            CrashLog.Write("customize.openFolder", ex);
        }
    }

    /// <summary>
    /// Shows your break as it'll look — from the values on screen right now, saved or not
    /// (<see cref="IOverlayController.ShowPreview"/>).
    /// </summary>
    [RelayCommand]
    private void PreviewBreak()
    {
        try
        {
            // Enforcement settings come from the store, but the customization comes from the
            // screen. It goes through the same Normalize as Save, so the preview matches what Save
            // would write.
            _overlay.ShowPreview(_settings.Load(), CustomizationValidator.Normalize(BuildProposed()));
        }
        catch (Exception ex)
        {
            CrashLog.Write("customize.preview", ex); // a preview that fails shouldn't stop you editing
        }
    }

    // Async so the app list comes up this frame and the (slowish) window enumeration runs off the UI
    // thread.
    [RelayCommand]
    private async Task ToggleRunningApps()
    {
        // Hiding the list only flips the flag. Each showing clears it and enumerates again.
        ShowRunningApps = !ShowRunningApps;
        if (!ShowRunningApps) return;
        RunningApps.Clear();
        // This is built before the await from the current rows, so apps already listed are left
        // out. The match is ordinal, so names must already be in the form NormalizeExeName gives.
        var listed = PauseApps.Select(r => r.ExeName).ToHashSet(StringComparer.Ordinal);
        try
        {
            // The enumeration runs on the thread pool. The await resumes on the UI context, so the
            // rows are added on the UI thread.
            var apps = await Task.Run(_runningApps.ListWindowedApps);
            foreach (var app in apps.Where(a => !listed.Contains(a.ExeName)))
                RunningApps.Add(new RunningAppRowViewModel(app, AddRunningApp));
        }
        catch (Exception ex)
        {
            CrashLog.Write("customize.listApps", ex);
        }
    }

    private void AddRunningApp(RunningAppRowViewModel row)
    {
        AddApp(row.App.ExeName, row.App.Label, row.App.Path);
        // The row leaves the running list even when AddApp refuses it as disallowed or a
        // duplicate.
        RunningApps.Remove(row);
    }

    [RelayCommand]
    private async Task BrowseExe()
    {
        var storage = TopLevelProvider?.Invoke()?.StorageProvider;
        if (storage is null) return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the app (.exe) that should hold breaks off",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Programs") { Patterns = new[] { "*.exe" } },
            },
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        // The picked file's own description is usually a nicer name than the exe's file name.
        string? display = null;
        // An unreadable file leaves display null. AddApp turns a null or blank description into a
        // null DisplayName.
        try { display = FileVersionInfo.GetVersionInfo(path).FileDescription; } catch { /* unreadable version info — use the file name */ }
        AddApp(CustomizationValidator.NormalizeExeName(path), display, path);
    }

    /// <summary>
    /// Validate, dedupe, and show it as a row — NOT saved yet; the Save button is where the password
    /// check (if enforcing) happens, same as every other setting, and a picked-then-abandoned app
    /// shouldn't already be in the store.
    /// </summary>
    private void AddApp(string exeName, string? displayName, string? path)
    {
        var name = CustomizationValidator.NormalizeExeName(exeName);
        if (!CustomizationValidator.IsAllowedPauseApp(name))
        {
            StatusMessage = $"{name}.exe runs all the time on Windows, so it can't hold breaks off.";
            return;
        }
        // Duplicates are checked after normalizing, with ordinal equality.
        if (PauseApps.Any(r => r.ExeName == name))
        {
            StatusMessage = $"{name}.exe is already on the list.";
            return;
        }
        PauseApps.Add(new PauseAppRowViewModel(
            new PauseApp { ExeName = name, DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(), Path = path }, RemoveRow));
        PauseAppsEnabled = true; // listing an app clearly turns the feature on
        StatusMessage = "Added — press Save to apply.";
    }

    private void RemoveRow(PauseAppRowViewModel row) => PauseApps.Remove(row);

    /// <summary>The proposed settings — what Save (and "Preview break") would write.</summary>
    public BreakCustomization BuildProposed() => new()
    {
        QuoteSource = (QuoteSource)Math.Clamp(QuoteSourceIndex, 0, 2),
        CustomQuotes = CustomizationValidator.ParseQuotes(QuotesText),
        ImagesEnabled = ImagesEnabled,
        ImageFolder = ImageFolder,
        PauseAppsEnabled = PauseAppsEnabled,
        PauseApps = PauseApps.Select(r => r.ToModel()).ToList(),
    };

    [RelayCommand]
    private void Save()
    {
        var proposed = CustomizationValidator.Normalize(BuildProposed());
        // Protected mode: which apps hold breaks off is the one thing in here that weakens the lock,
        // so changing those rules needs the password.
        if (CustomizationValidator.PauseRulesChanged(_store.Load(), proposed)
            && EnforcementModes.IsProtected(_settings.Load().EnforcementMode))
        {
            var hash = _settings.GetGuardianSecretHash();
            // With no stored hash, no password can match, so in protected mode a change to the
            // pause rules is refused. Password is left as typed, because Load is not reached.
            if (hash is null || !_hasher.Verify(Password, hash))
            {
                StatusMessage = "Changing which apps hold breaks off needs the password — nothing was saved.";
                return;
            }
        }

        _store.Save(proposed);
        // Load re-reads the store, so the screen shows the values as normalized and saved. It also
        // blanks Password and StatusMessage, which is why the message is set after it.
        Load();
        StatusMessage = "Saved. Your next break uses these.";
    }
}
