/*
 * Saves and loads AppSettings as indented JSON in a fixed file under the user's local application
 * data folder.
 */
using System.IO;
using System.Text.Json;
using ScreenOcr.Models;

namespace ScreenOcr.Services;

public sealed class SettingsService
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenOcr", "settings.json");

    /// <summary>
    /// A missing file, a read or parse error, or a JSON null all return a fresh default AppSettings
    /// instead of throwing.
    /// </summary>
    public AppSettings Load() { try { return File.Exists(_path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new() : new(); } catch { return new(); } }
    public void Save(AppSettings settings) { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true })); }
    /// <summary>
    /// Recursively deletes the whole ScreenOcr folder, including any other files in it, not only
    /// settings.json.
    /// </summary>
    public void Clear() { var dir = Path.GetDirectoryName(_path); if (dir is not null && Directory.Exists(dir)) Directory.Delete(dir, true); }
}
