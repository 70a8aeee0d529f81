/*
 * Tests the dirty map, which works in 16-pixel tiles: MarkDirty marks tiles in the level being
 * marked, BuildDirtyRects turns one level's marked tiles, clipped, into rects stored as a count at
 * offset 0 and 16-byte rects from offset 4, and the copies and SwapDirtyLevels move marks between
 * the levels.
 */
using Xunit;

public unsafe class DirtyMapTests
{
    /// <summary>
    /// Rect number index of the last build, read straight from the map's layout.
    /// </summary>
    private static tagRECT Rect(Cj_industry* map, int index) => *(tagRECT*)((nint)map + 4 + index * 16);

    private static tagRECT Rect(int left, int top, int right, int bottom) => new tagRECT { left = left, top = top, right = right, bottom = bottom };

    [Fact]
    public void BuildDirtyRects_MergesEachRowsMarkedTilesIntoRects_ClippedToTheRegion()
    {
        Cj_industry* map = TestSupport.NewMap();
        Module.MarkDirty(map, 20, 5, 50, 10);
        Module.MarkDirty(map, 100, 5, 110, 10);
        // Fresh marks go to level 1, so level 0 has nothing to build.
        Assert.False(Module.BuildDirtyRects(map, 0, 0, 0, 639, 479));
        Assert.True(Module.BuildDirtyRects(map, 1, 0, 0, 639, 479));
        Assert.Equal(2, *(int*)map);
        // 20..50 covers tile columns 1 to 3 (16 to 64) and 5..10 lies in row 0, so the rect snaps
        // to tile edges; the two separate runs in the row give two rects.
        Assert.Equal(Rect(16, 0, 64, 16), Rect(map, 0));
        Assert.Equal(Rect(96, 0, 112, 16), Rect(map, 1));
        // Clip bounds are inclusive: clipping to 24..40 gives right 41, and the run at 96 falls
        // outside.
        Assert.True(Module.BuildDirtyRects(map, 1, 24, 0, 40, 479));
        Assert.Equal(1, *(int*)map);
        Assert.Equal(Rect(24, 0, 41, 16), Rect(map, 0));
    }

    [Fact]
    public void MarkDirty_SwitchesToOneFullRect_At85PercentOfTheTiles()
    {
        Cj_industry* map = TestSupport.NewMap();
        // 380 pixel rows mark 24 tile rows, 960 of 1200 tiles (80%), giving one rect per row; the
        // strip down to 400 pushes the count past the threshold, and the build gives one rect for
        // the whole clip.
        Module.MarkDirty(map, 0, 0, 640, 380);
        Assert.True(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
        Assert.Equal(24, *(int*)map);
        Module.MarkDirty(map, 0, 380, 640, 400);
        Assert.True(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
        Assert.Equal(1, *(int*)map);
        Assert.Equal(Rect(0, 0, 640, 480), Rect(map, 0));
    }

    [Fact]
    public void Copies_TouchOnlyTheDirtyRegions_OfTheirLevels()
    {
        Cj_industry* map = TestSupport.NewMap();
        HDC__* source = TestSupport.NewDC(640, 480);
        Module.SelectObject(source, Module.CreateSolidBrush(0xFFFFFF));
        Module.Rectangle(source, 0, 0, 640, 480);
        HDC__* target = TestSupport.NewDC(640, 480);
        Module.MarkDirty(map, 20, 20, 30, 30);

        // Before any swap the current level is empty, so nothing is copied; CopyAllDirtyRegions
        // also copies the marking level, but only its tile (16 to 32).
        Module.CopyCurrentDirtyRegions(map, &target, 0, 0, 640, 480, &source, 0, 0);
        Assert.Equal(0u, TestSupport.Pixel(target, 20, 20));
        Module.CopyAllDirtyRegions(map, &target, 0, 0, 640, 480, &source, 0, 0);
        Assert.Equal(0xFFFFFFu, TestSupport.Pixel(target, 20, 20));
        Assert.Equal(0u, TestSupport.Pixel(target, 40, 40));
        Assert.Equal(0u, TestSupport.Pixel(target, 15, 20));

        // After the swap the mark is in the current level; 31 lies in its tile and 32 in the next.
        Module.SwapDirtyLevels(map);
        target = TestSupport.NewDC(640, 480);
        Module.CopyCurrentDirtyRegions(map, &target, 0, 0, 640, 480, &source, 0, 0);
        Assert.Equal(0xFFFFFFu, TestSupport.Pixel(target, 31, 31));
        Assert.Equal(0u, TestSupport.Pixel(target, 32, 32));
    }

    [Fact]
    public void SwapDirtyLevels_ClearsTheLevelItHandsBackForMarking()
    {
        Cj_industry* map = TestSupport.NewMap();
        Module.MarkDirty(map, 0, 0, 640, 480);
        // Two swaps hand back the level that held the marks, now cleared, so only the new mark
        // shows.
        Module.SwapDirtyLevels(map);
        Module.SwapDirtyLevels(map);
        Assert.False(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
        Module.MarkDirty(map, 20, 20, 30, 30);
        Assert.True(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
        Assert.Equal(Rect(16, 16, 32, 32), Rect(map, 0));
    }
}
