using System.Text.Json;
using Uncharted.Launcher.Host;
using Uncharted.Logic;

namespace Uncharted.Launcher;

public static class Program
{
    /// <summary>WebView2 and the shell's file dialog need a single-threaded apartment.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        string installation = AppContext.BaseDirectory;
        // A second start only brings this installation's running window to the front.
        if (WinHost.ActivateExisting(installation)) return 0;
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Uncharted");
        Directory.CreateDirectory(data);
        Log.FilePath = Path.Combine(data, "launcher.log");
        Log.Write("start: " + installation);
        string placeFile = Path.Combine(data, "window.json");
        // The fallback lets a read-only installation start with WebView2's data in the user's folder.
        var host = new WinHost(new Content(installation), Path.Combine(installation, "WebView2"), args.Contains("--devtools"))
        {
            FallbackDataDir = Path.Combine(data, "WebView2"),
        };
        host.LoadPlace = () => LoadPlace(placeFile);
        host.SavePlace = (place, _) => SavePlace(placeFile, place);
        host.DevicesChanged = () => host.Post("{\"t\":\"devices\"}");
        host.Message += new Messages(host).Handle;
        host.Run();
        return 0;
    }

    /// <summary>The window's place from the last run, or null: Run calls this unguarded, so it never throws.</summary>
    public static WindowPlace.Saved? LoadPlace(string file)
    {
        try { return JsonSerializer.Deserialize<WindowPlace.Saved>(File.ReadAllText(file)); }
        catch (Exception e) { Log.Write("window place not loaded: " + e.Message); return null; }
    }

    public static void SavePlace(string file, WindowPlace.Saved place)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(place));
    }
}
