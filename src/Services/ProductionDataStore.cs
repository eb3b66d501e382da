/*
 * Gives the production data folder: the test-data folder saved in the production settings, or
 * null when none is set.
 */
namespace BriveRen.Services;

public static class ProductionDataStore
{
    public static string? GetExplorerDirectoryPath()
    {
        var folder = ProductionSettingsStore.Current.TestDataFolder;
        return string.IsNullOrWhiteSpace(folder) ? null : folder;
    }
}
