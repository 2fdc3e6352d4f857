/*
 * Stores named build presets in figma-presets.json under roaming application data. The list is
 * loaded when the object is built and rewritten after every Save or Delete. Names act as
 * case-insensitive keys, and the list is kept sorted by name. Errors reading or writing the file
 * are ignored.
 */
using System.IO;
using System.Text.Json;

namespace PrineVio.Config;

public sealed class FigmaPreset
{
    public string Name { get; set; } = "";
    public string FileUrl { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string Framework { get; set; } = "html-css";
    public int MatchTarget { get; set; } = 95;
    public string Hints { get; set; } = "";
    public bool AlsoBuildReact { get; set; }
}

public sealed class FigmaPresets
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrineVio");
    private static readonly string File = Path.Combine(Dir, "figma-presets.json");

    public List<FigmaPreset> Items { get; private set; } = new();

    public FigmaPresets() { Load(); }

    public void Save(FigmaPreset p)
    {
        // Removing first makes Save an upsert: saving "Home" replaces an existing "home" entry and
        // takes the new casing.
        Items.RemoveAll(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
        Items.Add(p);
        // The sort ignores case, so the list stays in name order after each save. Delete keeps the
        // existing order and does not need to re-sort.
        Items = Items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Persist();
    }

    public void Delete(string name)
    {
        Items.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Persist();
    }

    private void Load()
    {
        try { if (System.IO.File.Exists(File)) Items = JsonSerializer.Deserialize<List<FigmaPreset>>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch { Items = new(); }
    }

    private void Persist()
    {
        try { Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
