/*
 * Tests Backups against a temp folder named with a fresh GUID for each test instance. xUnit builds
 * one instance per test and calls Dispose after it, which removes the folder and anything the test
 * left there.
 */
using Xunit;

namespace SydaZa.Tests;

public sealed class BackupsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sydaza-backups-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Write_PutsTheDaysCopyInTheFolderAndASecondOneReplacesIt()
    {
        var morning = new DateTime(2026, 3, 14, 8, 0, 0);
        var path = Backups.Write(_dir, """{"app":"sydaza","n":1}""", morning, "not ours");

        Assert.Equal(Path.Combine(_dir, "SydaZa backup 2026-03-14.json"), path);
        Assert.Equal("""{"app":"sydaza","n":1}""", File.ReadAllText(path));

        // Both writes fall on 14 March 2026, at 08:00 and 18:00, so they share one file name and
        // the second must overwrite the first.
        Backups.Write(_dir, """{"app":"sydaza","n":2}""", morning.AddHours(10), "not ours");
        Assert.Equal([path], Directory.GetFiles(_dir));
        Assert.Equal("""{"app":"sydaza","n":2}""", File.ReadAllText(path));
    }

    /// <summary>
    /// The cases are a foreign app tag and a truncated document that does not parse; either one
    /// must throw with the caller's message.
    /// </summary>
    [Theory]
    [InlineData("""{"app":"other"}""")]
    [InlineData("""{"app":"sydaza" """)]
    public void Write_RefusesWhatIsNotOurBackupAndLeavesNoFile(string json)
    {
        var ex = Assert.Throws<InvalidDataException>(() => Backups.Write(_dir, json, DateTime.Now, "not ours"));

        Assert.Equal("not ours", ex.Message);
        // Passes whether Write never made the folder or left it empty.
        Assert.False(Directory.Exists(_dir) && Directory.EnumerateFileSystemEntries(_dir).Any());
    }

    [Fact]
    public void Prune_KeepsTheNewestByTheDateInTheNameAndLeavesOtherFiles()
    {
        Directory.CreateDirectory(_dir);
        var start = new DateTime(2026, 1, 1);
        for (var i = 0; i < 10; i++)
        {
            var file = Path.Combine(_dir, Backups.FileName(start.AddDays(i)));
            File.WriteAllText(file, "{}");
            // File times run against the dates in the names, so pruning by time would keep the oldest.
            File.SetLastWriteTime(file, start.AddDays(-i));
        }
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "");

        Backups.Prune(_dir);

        var left = Directory.GetFiles(_dir).Select(Path.GetFileName).Order().ToArray();
        // Expected names run from day 2 (3 January) to day Keep+1, plus notes.txt; they are the
        // newest of the ten only when Keep is 8.
        var expected = Enumerable.Range(2, Backups.Keep).Select(i => Backups.FileName(start.AddDays(i))).Append("notes.txt");
        Assert.Equal(expected.Order(), left);
    }

    [Fact]
    public void CheckWritable_ThrowsForAFolderThatCannotBeMade()
    {
        Directory.CreateDirectory(_dir);
        var file = Path.Combine(_dir, "a file");
        File.WriteAllText(file, "");

        // The target's parent is a regular file, so no folder can be made there; ThrowsAny accepts
        // IOException or any subtype.
        Assert.ThrowsAny<IOException>(() => Backups.CheckWritable(Path.Combine(file, "Backups")));
    }
}
