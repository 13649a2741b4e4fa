/*
 * Tests HostSettings, which keeps a tray-hint flag and a backup folder in host.json, against a
 * temporary data folder. Each test starts with no host.json, so reads give defaults.
 */
using System.Runtime.CompilerServices;
using Xunit;

namespace SydaZa.Tests;

public sealed class HostSettingsTests
{
    // HostSettings finds host.json under the local app-data folder, which on Linux follows
    // XDG_DATA_HOME; pointing it at a temp folder before the class loads keeps the real one out.
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "sydaza-data-" + Guid.NewGuid().ToString("N"));
    private static readonly string HostJson = Path.Combine(DataHome, "SydaZa", "host.json");

    /// <summary>
    /// A module initializer runs as the test assembly loads, ahead of every test, so the variable
    /// is already set when HostSettings is first used.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempDataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public HostSettingsTests()
    {
        // xUnit makes a new instance for each test, so this clears whatever the previous test
        // saved.
        if (File.Exists(HostJson)) File.Delete(HostJson);
    }

    [Fact]
    public void BackupDir_IsTheDefaultUntilSetAndAgainWhenSetBlank()
    {
        Assert.Equal(HostSettings.DefaultBackupDir, HostSettings.BackupDir);

        Assert.True(HostSettings.SetBackupDir("/srv/backups"));
        Assert.Equal("/srv/backups", HostSettings.BackupDir);
        Assert.True(File.Exists(HostJson));

        // A whitespace-only path counts as blank and brings back the default.
        HostSettings.SetBackupDir(" ");
        Assert.Equal(HostSettings.DefaultBackupDir, HostSettings.BackupDir);
    }

    [Fact]
    public void AMalformedHostJsonReadsAsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HostJson)!);
        File.WriteAllText(HostJson, "{ not json");

        Assert.False(HostSettings.TrayHintShown);
        Assert.Equal(HostSettings.DefaultBackupDir, HostSettings.BackupDir);
    }

    [Fact]
    public void TrayHintAndBackupDirKeepEachOther()
    {
        HostSettings.SetBackupDir("/srv/backups");
        HostSettings.TrayHintShown = true;
        Assert.True(HostSettings.TrayHintShown);
        Assert.Equal("/srv/backups", HostSettings.BackupDir);

        // Changing the folder again must not reset the flag, so each save keeps the field it did
        // not change.
        HostSettings.SetBackupDir("/srv/other");
        Assert.True(HostSettings.TrayHintShown);
    }
}
