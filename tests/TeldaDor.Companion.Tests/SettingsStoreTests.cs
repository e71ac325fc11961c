/*
 * Tests that SettingsStore writes settings to a JSON file and reads them back. A missing file or
 * malformed JSON yields the default AppSettings instead of failing.
 */
using TeldaDor.Companion.Models;
using TeldaDor.Companion.Services;
using Xunit;

namespace TeldaDor.Companion.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("teldador-").FullName;

    public void Dispose()
    {
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task SaveAsync_ThenLoadAsync_KeepsThePlacementThePortAndThePath()
    {
        // The Companion folder does not exist yet, so SaveAsync has to create it.
        var store = new SettingsStore(Path.Combine(_directory, "Companion", "settings.json"));
        var settings = new AppSettings { ExplorerExecutablePath = "/opt/TeldaDor.exe", WebSocketPort = 5555 };
        settings.Placement.Left = -40;
        settings.Placement.Width = 1280;
        settings.Placement.HasSavedPlacement = true;
        settings.Placement.Topmost = true;

        await store.SaveAsync(settings, CancellationToken.None);
        var loaded = await store.LoadAsync();

        Assert.Equal(("/opt/TeldaDor.exe", 5555), (loaded.ExplorerExecutablePath, loaded.WebSocketPort));
        // Top and Height were never set, so 100 and 900 are the defaults that survive the round
        // trip.
        Assert.Equal((-40, 100, 1280, 900, true, true), (loaded.Placement.Left, loaded.Placement.Top, loaded.Placement.Width, loaded.Placement.Height, loaded.Placement.HasSavedPlacement, loaded.Placement.Topmost));
    }

    [Fact]
    public async Task LoadAsync_GivesTheDefaultsForAMissingOrDamagedFile()
    {
        var path = Path.Combine(_directory, "settings.json");
        // For a file that does not exist, LoadAsync returns defaults with no saved placement.
        Assert.False((await new SettingsStore(path).LoadAsync()).Placement.HasSavedPlacement);

        // The JSON is cut off after Placement.
        File.WriteAllText(path, "{\"WebSocketPort\": 5555, \"Placement\": ");
        var loaded = await new SettingsStore(path).LoadAsync();

        // 5555 comes before the cut, yet the default port is returned, so a parse failure drops
        // every value in the file.
        Assert.Equal(AppSettings.DefaultWebSocketPort, loaded.WebSocketPort);
    }
}
