using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydaZa;

// Dated JSON backups of the game state in a folder, pruned to the newest Keep copies.
internal static class Backups
{
    public const int Keep = 8;
    /// <summary>
    /// Matches only the dated names FileName produces, so temp files and other copies in the folder
    /// are never pruned.
    /// </summary>
    private static readonly Regex Name = new(@"^SydaZa backup \d{4}-\d{2}-\d{2}\.json\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static string FileName(DateTime day)
        => "SydaZa backup " + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".json";

    // Validate, then write into the configured folder: temp file + atomic move, so an interrupt
    // can neither truncate an existing copy nor leave a partial one (the schema stamp proves
    // the content is ours). Throws InvalidDataException for a copy that isn't ours, and
    // whatever IO throws. Pruning afterwards is best-effort — the copy itself already
    // succeeded, so a denied delete must not report as lost.
    public static string Write(string dir, string json, DateTime now, string notABackup)
    {
        try
        {
            // Parse failures become InvalidDataException below, so callers see one exception type
            // for a copy that isn't ours.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("app", out var app)
                || app.ValueKind != JsonValueKind.String
                || app.GetString() != "sydaza")
                throw new InvalidDataException(notABackup);
        }
        catch (JsonException) { throw new InvalidDataException(notABackup); }

        Directory.CreateDirectory(dir);
        var final = Path.Combine(dir, FileName(now));
        // The temp name starts with a dot and ends in .tmp, so Name never matches it and Prune
        // never deletes an in-flight write.
        var tmp = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // Overwrite means a second backup on the same day replaces that day's copy rather than
            // adding one.
            File.Move(tmp, final, overwrite: true);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }

        // Runs only after the move succeeded; a failed prune must not turn a written backup into a
        // reported failure.
        try { Prune(dir); } catch { }
        return final;
    }

    // Keep the newest Keep dated backups, by the date IN the name — never by file time, which is
    // copied along with a manual export and turns the stamp meaningless. Anything else in the
    // folder (extras, temp files) is left alone.
    public static void Prune(string dir)
    {
        foreach (var old in Directory.EnumerateFiles(dir)
                     .Select(Path.GetFileName)
                     .Where(n => n != null && Name.IsMatch(n!))
                     .OrderByDescending(n => n![^15..^5], StringComparer.Ordinal)
                     .Skip(Keep))
        {
            try { File.Delete(Path.Combine(dir, old!)); } catch { }
        }
    }

    // A real probe rather than FileInfo: OneDrive and network mounts can misreport read-only.
    public static void CheckWritable(string dir)
    {
        Directory.CreateDirectory(dir);
        var probe = Path.Combine(dir, "." + Guid.NewGuid().ToString("N") + ".tmp");
        // Throws on any denied write, which is the signal the caller relies on.
        File.WriteAllText(probe, "");
        File.Delete(probe);
    }
}
