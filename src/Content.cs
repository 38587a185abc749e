namespace Uncharted.Launcher;

/// <summary>The installation's files, served to the page under the host's origin.</summary>
public sealed class Content
{
    private readonly string root;

    public Content(string folder) => root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;

    public readonly record struct Resource(byte[] Bytes, string Mime);

    /// <summary>The file at a URL's path (percent-escaped, as OnRequest passes it), or null.</summary>
    public Resource? Get(string path)
    {
        var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
        // A path that resolves outside the folder (.., %2e%2e, a drive) is a miss like any other.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return null;
        return new Resource(File.ReadAllBytes(full), Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream",
        });
    }
}
