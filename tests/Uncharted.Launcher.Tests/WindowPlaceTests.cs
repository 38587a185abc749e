/*
 * Checks how WindowPlace.Choose picks a window rectangle. Rect holds left, top, right and bottom.
 * With no usable saved place, Choose centres the window on the primary monitor, scaling the size
 * by DPI/96. A saved corner is kept only if its monitor still has the same bounds and DPI. The
 * result is then shifted and clipped to fit that monitor's work area.
 */
using Monitor = Uncharted.Logic.WindowPlace.Monitor;
using static Uncharted.Logic.WindowPlace;

namespace Uncharted.Launcher.Tests;

public class WindowPlaceTests
{
    // A 1920×1080 side monitor listed first, and a 4K primary at 144 DPI to its right.
    private static readonly Monitor Side = new(new Rect(-1920, 0, 0, 1080), new Rect(-1920, 0, 0, 1040), 96, false);
    private static readonly Monitor Main = new(new Rect(0, 0, 3840, 2160), new Rect(0, 0, 3840, 2100), 144, true);
    private static readonly Monitor[] Both = { Side, Main };

    [Fact]
    public void NoSavedPlaceCentresOnThePrimaryScaledByItsDpi()
    {
        var (place, remembered) = Choose(null, Both, 1280, 800);
        Assert.False(remembered);
        // 144 DPI scales 1280×800 to 1920×1200. Centring in 3840×2100 gives a left of
        // (3840−1920)/2 = 960 and a top of (2100−1200)/2 = 450.
        Assert.Equal(new Rect(960, 450, 2880, 1650), place);
    }

    [Fact]
    public void ASavedPlaceOnAnUnchangedMonitorIsKept()
    {
        var (place, remembered) = Choose(new Saved(-1800, 100, Side.Bounds, 96), Both, 1280, 800);
        Assert.True(remembered);
        // At 96 DPI the size stays 1280×800, so the right edge is −1800+1280 = −520 and the bottom
        // is 100+800 = 900.
        Assert.Equal(new Rect(-1800, 100, -520, 900), place);
    }

    [Fact]
    public void ASavedPlaceWhoseMonitorChangedOrWentIsCentred()
    {
        // The same bounds at 120 DPI no longer match Side's 96, so the saved place is dropped.
        Assert.False(Choose(new Saved(-1800, 100, Side.Bounds, 120), Both, 1280, 800).remembered);
        var (place, remembered) = Choose(new Saved(-1800, 100, Side.Bounds, 96), new[] { Main }, 1280, 800);
        Assert.False(remembered);
        Assert.Equal(new Rect(960, 450, 2880, 1650), place);
    }

    [Fact]
    public void ASavedCornerNearTheRightOrBottomEdgeIsMovedInside()
    {
        var (place, _) = Choose(new Saved(-100, 1000, Side.Bounds, 96), Both, 1280, 800);
        // The right edge 1180 would pass 0 and the bottom 1800 would pass 1040. The window shifts
        // to a left of −1280 and a top of 1040−800 = 240.
        Assert.Equal(new Rect(-1280, 240, 0, 1040), place);
    }

    [Fact]
    public void ASizeLargerThanTheWorkAreaIsCutToIt()
    {
        var (place, _) = Choose(null, new[] { Side }, 2560, 1600);
        // 2560×1600 exceeds Side's 1920×1040 work area, so the result is the whole work area.
        Assert.Equal(Side.Work, place);
    }
}
