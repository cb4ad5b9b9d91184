using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.PosMini.Core;

/// <summary>Keeps MiniSettings in one JSON file; a missing file gives the defaults.</summary>
public sealed class JsonMiniSettingsStore(string path) : IMiniSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public MiniSettings Load()
    {
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<MiniSettings>(File.ReadAllText(path), Options) ?? new MiniSettings()
            : new MiniSettings();
        settings.Validate();
        return settings;
    }

    /// <summary>Validates first and writes through a temporary file, so a failed save keeps the old file.</summary>
    public void Save(MiniSettings settings)
    {
        settings.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
