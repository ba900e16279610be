/*
 * Stores the output monitor's start-up options in a JSON file in the application folder, using the
 * project serializer options. Loading or saving never throws: a load failure returns the defaults.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;
public sealed class AppSettings
{
    private static string FilePath => Path.Combine(ProjectStorage.Root, "app-settings.json");
    public bool OutputMonitorAutoStart { get; set; } = false;
    public string OutputMonitorDisplay { get; set; } = "";
    public static AppSettings Load()
    {
        // A missing file, unreadable JSON or a null result all give default settings.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), ProjectStorage.Options) ?? new() : new(); }
        catch { return new(); }
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ProjectStorage.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ProjectStorage.Options));
        }
        catch { /* A nem fatális beállítás nem akadályozhatja a vezérlőszoftvert. */ }
    }
}
