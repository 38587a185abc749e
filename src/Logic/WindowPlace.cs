namespace Uncharted.Logic;

/// <summary>Where the window goes at start: its remembered place, or centred on the primary monitor.</summary>
public static class WindowPlace
{
    public readonly record struct Rect(int L, int T, int R, int B)
    {
        public int W => R - L;
        public int H => B - T;
    }

    public sealed record Monitor(Rect Bounds, Rect Work, int Dpi, bool Primary);

    /// <summary>The window's top-left corner, with the bounds and DPI of the monitor it was on.</summary>
    public sealed record Saved(int Left, int Top, Rect Monitor, int Dpi);

    /// <summary>The place for a window of width × height at 96 DPI.</summary>
    public static (Rect place, bool remembered) Choose(Saved? saved, IReadOnlyList<Monitor> monitors, int width, int height)
    {
        // The saved corner counts only while its monitor is still there unchanged; any other setup centres the window.
        var same = saved is null ? null : monitors.FirstOrDefault(m => m.Bounds == saved.Monitor && m.Dpi == saved.Dpi);
        var on = same ?? monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];
        int w = Math.Min(width * on.Dpi / 96, on.Work.W), h = Math.Min(height * on.Dpi / 96, on.Work.H);
        if (same is null)
        {
            int cx = on.Work.L + (on.Work.W - w) / 2, cy = on.Work.T + (on.Work.H - h) / 2;
            return (new Rect(cx, cy, cx + w, cy + h), false);
        }
        // Moved only as far as it takes to lie wholly inside the work area.
        int x = Math.Clamp(saved!.Left, on.Work.L, on.Work.R - w), y = Math.Clamp(saved.Top, on.Work.T, on.Work.B - h);
        return (new Rect(x, y, x + w, y + h), true);
    }
}
