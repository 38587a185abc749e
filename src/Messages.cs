using System.Text.Json;
using Uncharted.Launcher.Host;

namespace Uncharted.Launcher;

/// <summary>The page's messages to the program: each one's "t" names a call on the host window.</summary>
public sealed class Messages
{
    private readonly IHost host;

    public Messages(IHost host) => this.host = host;

    /// <summary>Joined to IHost.Message: (json, the paths of any files sent with it).</summary>
    public void Handle(string json, string[] files)
    {
        // This runs inside WebView2's event, so nothing may throw back into it.
        try
        {
            if (files.Length > 0) { Picked(files); return; }
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            string Text(string name) => m.GetProperty(name).GetString() ?? "";
            switch (m.GetProperty("t").GetString())
            {
                case "min": host.Minimize(); break;
                case "max": host.ToggleMaximize(); break;
                case "close": host.Close(); break;
                case "activate": host.Activate(); break;
                case "attention": host.Attention(Text("title"), Text("text")); break;
                // The dialog is modal, and WebView2 does not allow one inside its own event: it runs once the event has returned.
                case "pick-file":
                {
                    string title = Text("title"), filterName = Text("filterName"), pattern = Text("pattern");
                    host.Invoke(() => Picked(host.PickFile(title, filterName, pattern)));
                    break;
                }
                case "pick-folder":
                {
                    string title = Text("title");
                    host.Invoke(() => Picked(host.PickFolder(title)));
                    break;
                }
                case "ready":
                    host.Post(JsonSerializer.Serialize(new { t = "host", chrome = host.CustomChrome, webview = WinHost.RuntimeVersion() }));
                    break;
                default: Log.Write("message dropped (unknown): " + json); break;
            }
        }
        catch (Exception e) { Log.Write($"message dropped ({e.Message}): {json}"); }
    }

    private void Picked(params string?[] paths) =>
        host.Post(JsonSerializer.Serialize(new { t = "picked", paths = paths.OfType<string>() }));
}
