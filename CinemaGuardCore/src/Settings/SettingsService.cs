using System.Text.Json;
using System.Text.Json.Serialization;
using CinemaGuard.Core.Logging;

namespace CinemaGuard.Core.Settings;

/// <summary>
/// The one set of settings the app and the pipeline share, kept in
/// %LOCALAPPDATA%\CinemaGuard\settings.json and read once at start.
/// </summary>
public sealed class SettingsService
{
    /// <summary>Enums are stored by name, so the file reads the same whatever their order.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public SettingsService()
    {
        SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CinemaGuard", "settings.json");
        Current = Load(SettingsPath);
    }

    public string SettingsPath { get; }

    public AppSettings Current { get; private set; }

    /// <summary>Raised after every save. May fire off the UI thread.</summary>
    public event Action? Changed;

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, JsonOptions));
        Changed?.Invoke();
    }

    /// <summary>Makes <paramref name="settings"/> the current settings and saves them.</summary>
    public void SaveAs(AppSettings settings)
    {
        Current = settings;
        Save();
    }

    /// <summary>A missing file gives the defaults, and so does one that cannot be read.</summary>
    private static AppSettings Load(string path)
    {
        if (!File.Exists(path)) return AppSettings.CreateDefault();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? AppSettings.CreateDefault();
        }
        catch (Exception ex)
        {
            Log.Warn("Could not read the settings, so the defaults are used: " + ex.Message);
            return AppSettings.CreateDefault();
        }
    }
}
