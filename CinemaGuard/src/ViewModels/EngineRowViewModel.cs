using CinemaGuard.Core.Speech;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cinema_Guard.ViewModels;

/// <summary>One engine pack on the Models page: the Phonon runtime, a Whisper decoder or a decoder no model uses any more.</summary>
public sealed partial class EngineRowViewModel : ObservableObject
{
    public EngineRowViewModel(EnginePack pack)
    {
        Pack = pack;
    }

    public EnginePack Pack { get; }
    public string Name => Pack.Name;

    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isProgressIndeterminate;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private bool _showDownload;
    [ObservableProperty] private bool _showDelete;
}
