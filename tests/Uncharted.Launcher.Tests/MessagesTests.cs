/*
 * Tests that Messages turns each JSON message from the page into the matching host call or posted
 * answer. A RecordingHost replaces the real window; each test builds a fresh pair with Make and
 * calls Handle directly, passing the raw JSON and the dropped file paths. Assertions then read the
 * host's recorded Calls list and its Posts list in order. Pick answers are read back through
 * Paths, which pulls the "paths" array out of a posted reply.
 */
using System.Text.Json;
using Uncharted.Launcher.Host;

namespace Uncharted.Launcher.Tests;

public class MessagesTests
{
    /// <summary>Stands for the Windows window, which cannot run here: records each call, runs Invoke at once.</summary>
    private sealed class RecordingHost : IHost
    {
        public readonly List<string> Calls = new();
        public readonly List<string> Posts = new();
        /// <summary>
        /// Returned by both pickers; a test sets it to null to act as a cancelled dialog.
        /// </summary>
        public string? Chosen = "C:\\Games\\save.dat";
        public void Run() { }
        public void Post(string json) => Posts.Add(json);
        /// <summary>
        /// Writing "invoke" before running the action lets a test see that work was handed to
        /// Invoke, and in which order relative to the call it wraps.
        /// </summary>
        public void Invoke(Action a) { Calls.Add("invoke"); a(); }
        /// <summary>
        /// Starts with an empty delegate, so raising it never needs a null check. No test here
        /// raises it, because Handle is called directly.
        /// </summary>
        public event Action<string, string[]> Message = delegate { };
        public void Minimize() => Calls.Add("min");
        public void ToggleMaximize() => Calls.Add("max");
        public void Close() => Calls.Add("close");
        public void Activate() => Calls.Add("activate");
        public void Attention(string title, string text) => Calls.Add($"attention {title}: {text}");
        public string? PickFile(string title, string filterName, string pattern) { Calls.Add($"file {title} {filterName} {pattern}"); return Chosen; }
        public string? PickFolder(string title) { Calls.Add($"folder {title}"); return Chosen; }
        /// <summary>
        /// True, so the "ready" answer must report chrome as true.
        /// </summary>
        public bool CustomChrome => true;
        public string Origin => "https://test/";
    }

    private static (RecordingHost host, Messages messages) Make()
    {
        var host = new RecordingHost();
        return (host, new Messages(host));
    }

    /// <summary>
    /// Throws if the posted JSON has no "paths" property, so a reply without one fails the test.
    /// </summary>
    private static string[] Paths(string json) =>
        JsonSerializer.Deserialize<JsonElement>(json).GetProperty("paths").EnumerateArray().Select(p => p.GetString()!).ToArray();

    [Fact]
    public void EachWindowCallIsReachedByItsMessage()
    {
        var (host, messages) = Make();
        // Doubled braces give literal JSON such as {"t":"min"}. These window calls must run
        // directly, because no "invoke" appears in the expected list.
        foreach (var t in new[] { "min", "max", "close", "activate" }) messages.Handle($"{{\"t\":\"{t}\"}}", Array.Empty<string>());
        messages.Handle("""{"t":"attention","title":"Uncharted","text":"Look"}""", Array.Empty<string>());
        Assert.Equal(new[] { "min", "max", "close", "activate", "attention Uncharted: Look" }, host.Calls);
    }

    [Fact]
    public void APickRunsOutsideTheEventAndAnswersWithThePath()
    {
        var (host, messages) = Make();
        messages.Handle("""{"t":"pick-file","title":"Open","filterName":"Saves","pattern":"*.dat"}""", Array.Empty<string>());
        // "invoke" comes first, so the file dialog runs inside Invoke rather than inside Handle
        // itself.
        Assert.Equal(new[] { "invoke", "file Open Saves *.dat" }, host.Calls);
        Assert.Equal(new[] { "C:\\Games\\save.dat" }, Paths(Assert.Single(host.Posts)));
    }

    [Fact]
    public void ACancelledPickAnswersWithNoPaths()
    {
        var (host, messages) = Make();
        // A null pick must still post exactly one answer, with an empty "paths" array.
        host.Chosen = null;
        messages.Handle("""{"t":"pick-folder","title":"Folder"}""", Array.Empty<string>());
        Assert.Contains("folder Folder", host.Calls);
        Assert.Empty(Paths(Assert.Single(host.Posts)));
    }

    [Fact]
    public void DroppedFilesAreAnsweredAsPicked()
    {
        var (host, messages) = Make();
        // The paths come from Handle's second argument, not from the JSON, and keep their order.
        messages.Handle("""{"t":"drop"}""", new[] { "C:\\a.txt", "C:\\b.txt" });
        Assert.Equal(new[] { "C:\\a.txt", "C:\\b.txt" }, Paths(Assert.Single(host.Posts)));
    }

    [Fact]
    public void ReadyIsAnsweredWithTheHostsFacts()
    {
        var (host, messages) = Make();
        messages.Handle("""{"t":"ready"}""", Array.Empty<string>());
        var answer = JsonSerializer.Deserialize<JsonElement>(Assert.Single(host.Posts));
        Assert.Equal("host", answer.GetProperty("t").GetString());
        Assert.True(answer.GetProperty("chrome").GetBoolean());
        Assert.Equal(WinHost.RuntimeVersion(), answer.GetProperty("webview").GetString());
    }

    [Fact]
    public void ANonJsonOrUnknownMessageChangesNothing()
    {
        var (host, messages) = Make();
        messages.Handle("not json", Array.Empty<string>());
        messages.Handle("""{"t":"launch-rocket"}""", Array.Empty<string>());
        // A known type that lacks its title and text fields is ignored like an unknown one.
        messages.Handle("""{"t":"attention"}""", Array.Empty<string>());
        Assert.Empty(host.Calls);
        Assert.Empty(host.Posts);
    }
}
