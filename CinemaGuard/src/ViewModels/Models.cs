/*
 * Holds a clone of the service's current settings and exposes its enum and numeric fields as
 * integer indexes and doubles for dropdowns and number inputs. Changes reach the service only when
 * Save validates the clone and hands it a further clone. ResetToDefaults instead saves fresh
 * defaults directly, carrying over hardware, the last run version and the first-run flags. ToolRow
 * is a bindable row that starts out checking; BeginCheck returns it to that state and Show fills
 * in a tool's result and then reveals it.
 */
using CinemaGuard.Core;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using CommunityToolkit.Mvvm.ComponentModel; using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cinema_Guard.ViewModels;

/// <summary>The in-app settings page. Edits a working copy of the persisted settings.</summary>
public sealed class SettingsViewModel : ObservableObject {
    private readonly SettingsService Settings; private readonly SpeechService Speech;
    /// <summary>
    /// Cloning means edits to S leave service.Current untouched until Save, so leaving the page
    /// without saving discards them.
    /// </summary>
    public SettingsViewModel(SettingsService service, SpeechService speech) { Settings = service; Speech = speech; S = service.Current.Clone(); }
    public AppSettings S { get; }
    public string SpeechSummary => Speech.Describe(S, shortForm: false);
    public IReadOnlyList<string> Languages => LanguageNames.CommonLanguages;
    public string RecommendedDockerImage => "ghcr.io/velvavex/phonon-cuda:1.0.11";
    public string Version => "v" + CoreInfo.Version;
    public string SettingsPath => Settings.SettingsPath;
    public string FilterSummary => $"{S.WordsFull.Count + S.WordsSingle.Count} active word(s)";
    // Dropdown indexes.
    public int ContainerIndex { get => (int)S.OutputContainer; set { if (value >= 0 && value != ContainerIndex) { S.OutputContainer = (OutputContainer)value; OnPropertyChanged(); } } }
    /// <summary>
    /// The index setters cast the value straight to the enum, so the dropdown order must match the
    /// enum's declared values. Negative indexes, which a cleared selection gives, and unchanged
    /// values are ignored.
    /// </summary>
    public int SubtitleTypeIndex { get => (int)S.SubtitleOutput; set { if (value >= 0 && value != SubtitleTypeIndex) { S.SubtitleOutput = (SubtitleOutputType)value; OnPropertyChanged(); } } }
    public int ShowSubtitlesIndex { get => (int)S.ShowSubtitles; set { if (value >= 0 && value != ShowSubtitlesIndex) { S.ShowSubtitles = (ShownSubtitles)value; OnPropertyChanged(); } } }
    public int DownmixIndex { get => (int)S.DialogueDownmix; set { if (value >= 0 && value != DownmixIndex) { S.DialogueDownmix = (DownmixMode)value; OnPropertyChanged(); } } }
    public int OriginalsIndex {
        // Two booleans map to three choices: 0 keeps originals, 1 deletes them but not
        // permanently, and 2 deletes them permanently. For example, setting 2 stores
        // DeleteOriginalFiles true and DeleteOriginalsPermanently true.
        get => S.DeleteOriginalFiles ? (S.DeleteOriginalsPermanently ? 2 : 1) : 0;
        set {
            if (value < 0 || value > 2 || value == OriginalsIndex) return;
            S.DeleteOriginalFiles = value > 0; S.DeleteOriginalsPermanently = value == 2; OnPropertyChanged();
        }
    }
    /// <summary>
    /// A PreferredLanguage missing from the list gives -1 from IndexOf, and Math.Max turns that
    /// into 0. The first entry then shows as selected, but the stored value is not changed.
    /// </summary>
    public int LanguageIndex { get => Math.Max(0, Languages.ToList().IndexOf(S.PreferredLanguage)); set { if (value >= 0 && value < Languages.Count) { S.PreferredLanguage = Languages[value]; OnPropertyChanged(); } } }
    // Numeric model values exposed as doubles for number inputs.
    public double AspectWidth { get => S.AspectRatioWidth; set { S.AspectRatioWidth = (int)Math.Round(value); OnPropertyChanged(); } }
    public double AspectHeight { get => S.AspectRatioHeight; set { S.AspectRatioHeight = (int)Math.Round(value); OnPropertyChanged(); } }
    /// <summary>
    /// MaxCps keeps one decimal, so 17.46 is stored as 17.5. The integer setters round to whole
    /// milliseconds instead, so 12.6 becomes 13.
    /// </summary>
    public double MaxCpsValue { get => S.MaxCps; set { S.MaxCps = Math.Round(value, 1); OnPropertyChanged(); } }
    public double EstimatedPadBefore { get => S.EstimatedPadBeforeMs; set { S.EstimatedPadBeforeMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double EstimatedPadAfter { get => S.EstimatedPadAfterMs; set { S.EstimatedPadAfterMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double WordPadBefore { get => S.WordPadBeforeMs; set { S.WordPadBeforeMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double WordPadAfter { get => S.WordPadAfterMs; set { S.WordPadAfterMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double LinePadBefore { get => S.LinePadBeforeMs; set { S.LinePadBeforeMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double LinePadAfter { get => S.LinePadAfterMs; set { S.LinePadAfterMs = (int)Math.Round(value); OnPropertyChanged(); } }
    public double MuteFade { get => S.MuteFadeMs; set { S.MuteFadeMs = (int)Math.Round(value); OnPropertyChanged(); } }
    /// <summary>
    /// An empty number box yields NaN, which falls back to 2000 ms. Other values are rounded and
    /// held between 0 and 10000, so 12000 is stored as 10000.
    /// </summary>
    public double SubtitleGuidedPad { get => S.SubtitleGuidedPadMs; set { S.SubtitleGuidedPadMs = double.IsNaN(value) ? 2000 : Math.Clamp((int)Math.Round(value), 0, 10000); OnPropertyChanged(); } }

    /// <summary>Apply exact word alignment only: no padding and no fade.</summary>
    public void UseExactWordTiming() {
        // Assigning through the properties rather than through S raises change notifications, so
        // the bound inputs refresh.
        WordPadBefore = WordPadAfter = 0;
        EstimatedPadBefore = EstimatedPadAfter = 0;
        MuteFade = 0;
    }

    /// <summary>Apply Cinema Guard's recommended timing values without saving them yet.</summary>
    public void UseRecommendedWordTiming() {
        // Only these five timing values come from a fresh default object. Line padding and
        // subtitle-guided padding keep their edited values.
        var defaults = AppSettings.CreateDefault();
        WordPadBefore = defaults.WordPadBeforeMs;
        WordPadAfter = defaults.WordPadAfterMs;
        EstimatedPadBefore = defaults.EstimatedPadBeforeMs;
        EstimatedPadAfter = defaults.EstimatedPadAfterMs;
        MuteFade = defaults.MuteFadeMs;
    }

    /// <summary>Validates and persists the working copy.</summary>
    public (bool Ok, string Message) Save() { var errors = S.Validate(); if (errors.Count > 0) return (false, string.Join(" ", errors)); Settings.SaveAs(S.Clone()); OnPropertyChanged(nameof(FilterSummary)); return (true, "Settings saved."); }
    /// <summary>
    /// Setting FirstRun to false and SetupGuideShown to true keeps the saved defaults from marking
    /// the app as on its first run with the setup guide unshown.
    /// </summary>
    public void ResetToDefaults() { var defaults = AppSettings.CreateDefault(); defaults.Hardware = S.Hardware; defaults.FirstRun = false; defaults.SetupGuideShown = true; defaults.LastRunVersion = S.LastRunVersion;/* hardware belongs to this computer, not the reset */ Settings.SaveAs(defaults); }
}

/// <summary>One row of the dependency page.</summary>
public sealed partial class ToolRow : ObservableObject {
    [ObservableProperty] private string _name; [ObservableProperty] private string _status;
    [ObservableProperty] private string _location; [ObservableProperty] private string _version;
    [ObservableProperty] private string _glyph; [ObservableProperty] private Microsoft.UI.Xaml.Media.Brush _brush;
    /// <summary>
    /// Changing IsChecking also raises ResultVisibility, so the result area hides or shows together
    /// with the checking state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ResultVisibility))] private bool _isChecking;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAction))] private string _actionText;
    [ObservableProperty] private string _actionTip;
    [ObservableProperty] private bool _isBusy; [ObservableProperty] private double _progress; [ObservableProperty] private bool _isProgressIndeterminate;

    public string Key { get; }
    /// <summary>
    /// Rows start out checking with indeterminate progress and empty strings, so bindings never see
    /// null text. The brush stays unset until Show.
    /// </summary>
    public ToolRow(string key, string name) { Key = key; _name = name; _status = "Checking…"; _location = string.Empty; _version = string.Empty; _glyph = string.Empty; _isChecking = true; _actionText = string.Empty; _actionTip = string.Empty; _isProgressIndeterminate = true; }
    public Visibility ResultVisibility => IsChecking ? Visibility.Collapsed : Visibility.Visible;
    public bool HasAction => ActionText.Length > 0;
    public void BeginCheck() { IsChecking = true; Status = "Checking…"; }
    /// <summary>
    /// Status prefers "Ready", then the tool's problem text, then "Missing". IsChecking is cleared
    /// last, so the results appear only after every field is filled.
    /// </summary>
    public void Show(ToolStatus tool, Microsoft.UI.Xaml.Media.Brush brush) { Name = tool.DisplayName; Status = tool.Ready ? "Ready" : tool.Problem ?? "Missing"; Location = tool.Path ?? "Not found"; Version = tool.Version ?? string.Empty; Glyph = tool.Ready ? "\uE73E" : "\uE711"; Brush = brush; IsChecking = false; }
}
