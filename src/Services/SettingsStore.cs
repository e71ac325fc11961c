using System.IO;
using System.Text.Json;
using TeldaDor.Companion.Models;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Reads and writes the user's settings as JSON in the local application data folder.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public SettingsStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeldaDor",
            "Companion",
            "settings.json"))
    {
    }

    public SettingsStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// A missing or damaged file gives the defaults, so it cannot stop the start.
    /// </summary>
    public async Task<AppSettings> LoadAsync()
    {
        if (!File.Exists(_filePath))
        {
            return new AppSettings();
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes the settings file, creating its folder.
    /// </summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(settings, SerializerOptions), cancellationToken);
    }

    /// <summary>
    /// The synchronous form of SaveAsync, for callers that are not async.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, SerializerOptions));
    }
}
