using System.Collections.ObjectModel;
using CinemaGuard.Core;
using CinemaGuard.Core.Speech;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cinema_Guard.ViewModels;

/// <summary>One speech-model representative on the Models page.</summary>
public sealed partial class ModelRowViewModel : ObservableObject
{
    private readonly ModelsViewModel _owner;
    private int _variantIndex;
    private bool _useGpu;

    public ModelRowViewModel(ModelsViewModel owner, ModelRowKind kind, SpeechModelInfo model, string name)
    {
        _owner = owner;
        Kind = kind;
        Model = model;
        Name = name;
        // The list stays empty for rows without a model or with a single variant, so HasVariants
        // hides the picker there. Each entry is the variant's label and its disk size, joined by a
        // middle dot.
        VariantLabels = model is not null && model.Variants is { Count: > 1 }
            ? [.. model.Variants.Select(v => $"{v.Label} · {ModelsViewModel.Size(v.DiskSize)}")]
            : [];
    }

    public ModelRowKind Kind { get; }
    public SpeechModelInfo? Model { get; }
    public string Name { get; }
    public bool Older => Model?.Older ?? false;

    /// <summary>One line per variant in the menu, in the model's order.</summary>
    public IReadOnlyList<string> VariantLabels { get; }

    /// <summary><c>true</c> when there is a choice to make — the row shows the picker.</summary>
    public bool HasVariants => VariantLabels.Count > 0;

    /// <summary>The variant the switches refer to.</summary>
    public ModelVariant? Variant => Model?.Variants[Math.Clamp(_variantIndex, 0, Model.Variants.Count - 1)];

    /// <summary>
    /// Which variant the row's switches currently refer to. Changing it notifies the page,
    /// exactly like toggling a switch.
    /// </summary>
    public int VariantIndex
    {
        get => _variantIndex;
        set
        {
            // Negative values are dropped because list controls report -1 when they have no
            // selection; keeping the old index means a cleared picker never reaches the owner.
            if (value < 0 || value == _variantIndex) return;
            var old = _variantIndex;
            _variantIndex = value;
            OnPropertyChanged();
            // The previous index goes to the owner along with the row, so the page can compare the
            // old and new variant or put the old one back with SetVariantSilently.
            _owner.OnVariantChanged(this, old);
        }
    }

    /// <summary>Pulls the selection back to the model's stored variant.</summary>
    internal void SetVariantSilently(int index)
    {
        // This sets the field directly so the owner is not notified again; the binding still
        // refreshes, so the picker moves without starting another change.
        _variantIndex = index;
        OnPropertyChanged(nameof(VariantIndex));
    }

    /// <summary>
    /// The row's GPU switch (only for rows whose runtime has a GPU option). Changing it notifies the
    /// page, exactly like the other switches.
    /// </summary>
    public bool UseGpu
    {
        get => _useGpu;
        set
        {
            // Setting the current value again does not call the owner.
            if (value == _useGpu) return;
            _useGpu = value;
            OnPropertyChanged();
            _owner.OnGpuChanged(this, value);
        }
    }

    /// <summary>Pulls the GPU switch back to the model's (or the binding's) stored choice.</summary>
    internal void SetGpuSilently(bool value)
    {
        // This skips OnGpuChanged, so restoring a stored choice never looks like a user toggle.
        _useGpu = value;
        OnPropertyChanged(nameof(UseGpu));
    }

    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isRecommended;
    [ObservableProperty] private bool _showGpuSwitch;
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isProgressIndeterminate;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private bool _showDownload;
    [ObservableProperty] private bool _showDelete;
    [ObservableProperty] private bool _showSetUp;
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private bool _hasStateText;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private string _deleteTip = "Delete";
}

/// <summary>A headed group of model rows.</summary>
public sealed partial class ModelSection : ObservableObject
{
    public ModelSection(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public ObservableCollection<ModelRowViewModel> Rows { get; } = [];
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _showOlder;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _moreText = string.Empty;
}
