/*
 * Keeps two host settings in a JSON file under local app data. Load turns a missing, unreadable or
 * malformed file into defaults, and Update does a read-modify-write under a lock so each change
 * keeps the other setting. The backup folder falls back to a Documents-based default whenever the
 * stored value is blank.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SydaZa;

// Host-level settings (tray hint, backup folder) in host.json under %LOCALAPPDATA%,
// kept apart from the game's own storage.
internal static class HostSettings
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SydaZa", "host.json");
    private static readonly object Lock = new();

    private sealed record Data(bool TrayHintShown = false, string? BackupDir = null);

    /// <summary>
    /// Never throws; a file whose JSON deserializes to null also gives defaults.
    /// </summary>
    private static Data Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<Data>(File.ReadAllText(SettingsFile)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Reloads before applying the change and returns false instead of throwing on IO errors; the
    /// lock serializes writers in this process, while reads take no lock.
    /// </summary>
    private static bool Update(Func<Data, Data> change)
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(change(Load())));
                return true;
            }
            catch { return false; }
        }
    }

    public static bool TrayHintShown
    {
        get => Load().TrayHintShown;
        // The bool from Update is dropped, so a failed save goes unnoticed.
        set => Update(d => d with { TrayHintShown = value });
    }

    public static string DefaultBackupDir
    {
        get
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Covers an empty MyDocuments path by building Documents under the profile.
            if (string.IsNullOrEmpty(docs))
                docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            return Path.Combine(docs, "SydaZa", "Backups");
        }
    }

    public static string BackupDir
    {
        get
        {
            var dir = Load().BackupDir;
            // SetBackupDir(null), or any whitespace-only value, therefore means the default
            // folder.
            return !string.IsNullOrWhiteSpace(dir) ? dir : DefaultBackupDir;
        }
    }

    public static bool SetBackupDir(string? dir) => Update(d => d with { BackupDir = dir });
}
