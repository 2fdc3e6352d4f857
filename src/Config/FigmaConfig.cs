/*
 * Keeps a few user settings in figma.json under the roaming application data folder. The file is
 * loaded once when the object is built, and the whole file is rewritten each time a property is
 * set. FigmaSettings is the serialized shape. FigmaConfig wraps it, so each setter updates the
 * in-memory copy and then saves it. Read and write errors are swallowed, so a missing or broken
 * file just gives the defaults.
 */
using System.IO;
using System.Text.Json;

namespace PrineVio.Config;

internal sealed class FigmaSettings
{
    public string DefaultFramework { get; set; } = "html-css";
    public int DefaultMatchTarget { get; set; } = 95;
    public string? OutputDirectory { get; set; }
    public string? LastFileUrl { get; set; }
    public string? LastNodeId { get; set; }
}

internal sealed class FigmaConfig
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrineVio");
    private static readonly string ConfigFile = Path.Combine(ConfigDir, "figma.json");

    private FigmaSettings _data = new();

    public FigmaConfig()
    {
        Load();
    }

    public string DefaultFramework
    {
        get => _data.DefaultFramework;
        set { _data.DefaultFramework = value; Save(); }
    }

    public int DefaultMatchTarget
    {
        get => _data.DefaultMatchTarget;
        set { _data.DefaultMatchTarget = value; Save(); }
    }

    // Output dir resolution: explicit config > default fallback.
    public string OutputDirectory
    {
        // A null, empty or whitespace-only stored value falls back to UserProfile\PrineVio\builds.
        // That fallback is worked out on each read and is never written to the file.
        get => !string.IsNullOrWhiteSpace(_data.OutputDirectory)
            ? _data.OutputDirectory!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PrineVio", "builds");
        set { _data.OutputDirectory = value; Save(); }
    }

    public string? LastFileUrl
    {
        get => _data.LastFileUrl;
        set { _data.LastFileUrl = value; Save(); }
    }

    public string? LastNodeId
    {
        get => _data.LastNodeId;
        set { _data.LastNodeId = value; Save(); }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(ConfigFile))
            {
                var json = File.ReadAllText(ConfigFile);
                // A JSON literal null deserializes to null, so ?? new() keeps _data non-null. Keys
                // missing from the file keep their initializer defaults, such as html-css and 95.
                _data = JsonSerializer.Deserialize<FigmaSettings>(json) ?? new();
            }
        }
        catch
        {
            // Any parse or IO error drops the file's contents and starts from defaults. The file
            // stays as it is until the next setter saves over it.
            _data = new();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFile, json);
        }
        catch { }
    }
}
