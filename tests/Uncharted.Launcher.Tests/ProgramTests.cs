/*
 * Tests the launcher's start-up pieces against real files. Content serves files from a folder and
 * refuses paths that leave it. Log appends to whichever file Log.FilePath names. Program saves a
 * window place and loads it back, returning null when the file is missing or unreadable.
 */
using Uncharted.Logic;

namespace Uncharted.Launcher.Tests;

/// <summary>The start's own parts: the served content, the log, and the window's kept place.</summary>
public class ProgramTests
{
    /// <summary>
    /// Each call makes a fresh, uniquely named folder, so tests never share files.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("uncharted-").FullName;

    [Fact]
    public void ThePageIsServedFromTheBuildsFolder()
    {
        // Rooted at the test build's output folder, so ui/index.html and ui/app.js must be copied
        // there.
        var content = new Content(AppContext.BaseDirectory);
        var page = content.Get("/ui/index.html");
        Assert.NotNull(page);
        Assert.StartsWith("text/html", page.Value.Mime);
        Assert.Contains("app.js", System.Text.Encoding.UTF8.GetString(page.Value.Bytes));
        Assert.Equal("text/javascript; charset=utf-8", content.Get("/ui/app.js")?.Mime);
    }

    [Fact]
    public void AMissingFileOrAPathLeavingTheFolderIsNotServed()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "secret.txt"), "x");
        // The root is dir/ui, and secret.txt sits one level above it.
        var content = new Content(Path.Combine(dir, "ui"));
        Directory.CreateDirectory(Path.Combine(dir, "ui"));
        Assert.Null(content.Get("/missing.html"));
        // %2e%2e is a percent-encoded "..", which must still be refused rather than reach
        // secret.txt.
        Assert.Null(content.Get("/%2e%2e/secret.txt"));
    }

    [Fact]
    public void AWrittenLineLandsInTheLog()
    {
        Log.FilePath = Path.Combine(TempDir(), "launcher.log");
        Log.Write("hello from the test");
        Assert.Contains("hello from the test", File.ReadAllText(Log.FilePath));
    }

    [Fact]
    public void ASavedPlaceLoadsBackAndIsKept()
    {
        // The data folder does not exist yet, so SavePlace must create it.
        var file = Path.Combine(TempDir(), "data", "window.json");
        var monitor = new WindowPlace.Monitor(new(0, 0, 1920, 1080), new(0, 0, 1920, 1040), 96, true);
        var saved = new WindowPlace.Saved(200, 100, monitor.Bounds, 96);
        Program.SavePlace(file, saved);
        var loaded = Program.LoadPlace(file);
        Assert.Equal(saved, loaded);
        // The reloaded place matches the monitor's bounds and DPI, so Choose keeps it.
        Assert.True(WindowPlace.Choose(loaded, new[] { monitor }, 1280, 800).remembered);
    }

    [Fact]
    public void AMissingOrForeignPlaceFileLoadsAsNull()
    {
        var dir = TempDir();
        Assert.Null(Program.LoadPlace(Path.Combine(dir, "window.json")));
        File.WriteAllText(Path.Combine(dir, "junk.json"), "not a place");
        Assert.Null(Program.LoadPlace(Path.Combine(dir, "junk.json")));
    }
}
