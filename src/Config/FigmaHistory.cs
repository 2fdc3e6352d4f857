/*
 * Keeps a newest-first log of build runs in figma-history.json under roaming application data. The
 * log is loaded once when the object is built and rewritten in full after each Append or Clear.
 * Each entry records output paths, an optional match percentage, cost and token counts. Errors
 * reading or writing the file are ignored.
 */
using System.IO;
using System.Text.Json;

namespace PrineVio.Config;

public sealed class FigmaHistoryEntry
{
    /// <summary>
    /// The timestamp is taken when the entry object is created, in round-trip ISO 8601 form, unless
    /// a value read from the file replaces it.
    /// </summary>
    public string TimestampUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string FileUrl { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string Framework { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string IndexHtml { get; set; } = "";
    public string? RenderPng { get; set; }
    public string? SourcePng { get; set; }
    public string? DiffPng { get; set; }
    public double? MatchPercent { get; set; }
    public double CostUsd { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public string? SessionId { get; set; }
}

public sealed class FigmaHistory
{
    private const int MaxEntries = 200;
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrineVio");
    private static readonly string File = Path.Combine(Dir, "figma-history.json");

    public List<FigmaHistoryEntry> Items { get; private set; } = new();

    public FigmaHistory() { Load(); }

    public void Append(FigmaHistoryEntry e)
    {
        Items.Insert(0, e);
        // The newest entry sits at index 0, so Take keeps the 200 most recent. For example, the
        // 201st append drops the oldest entry from the end.
        if (Items.Count > MaxEntries) Items = Items.Take(MaxEntries).ToList();
        Persist();
    }

    public void Clear() { Items.Clear(); Persist(); }

    private void Load()
    {
        try { if (System.IO.File.Exists(File)) Items = JsonSerializer.Deserialize<List<FigmaHistoryEntry>>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch { Items = new(); }
    }

    private void Persist()
    {
        try { Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
