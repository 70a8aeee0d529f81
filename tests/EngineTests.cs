/*
 * Drives the engine through its calls and checks the pixels it draws on memory DCs, along with raw
 * offsets of its tables. Most tests create brushes and pens, add units, advance the levels some
 * frames, draw one level and compare pixel colours, which use the COLORREF byte order 0x00BBGGRR,
 * so Red is 0x0000FF.
 */
using Xunit;

public unsafe class EngineTests
{
    private const uint Red = 0x0000FF, Green = 0x00FF00, Black = 0;

    // An engine with brush 0 red (pattern 0) and pen 0 green, 3 wide (pattern 1).
    private static Ce_industry* EngineWithColours()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        TestSupport.SetPattern(engine, 0, 1, Module.CreateBrushGradient(engine, 1, Red, 0), 0, 0);
        TestSupport.SetPattern(engine, 1, 0, Module.CreatePenGradient(engine, 1, 3, 3, Green, 0), 0, 0);
        return engine;
    }

    private static HDC__* Draw(Ce_industry* engine, int level)
    {
        HDC__* dc = TestSupport.NewDC(400, 200);
        // From and to are both the given level, so only its units are drawn.
        Module.DrawLevels(engine, &dc, level, level);
        return dc;
    }

    [Fact]
    public void DrawLevels_DrawsEachKindOfUnitAtItsPlace_InItsPatternsColour()
    {
        Ce_industry* engine = EngineWithColours();
        Module.AddUnit(engine, 0, 30, 30, 40, 0, 0, 0, 10, 10, 0, 0, 0, 10, 0, 0);
        Module.AddUnit(engine, 1, 120, 30, 0, 0, 0, 0, 20, 20, 128, 128, 0, 10, 0, 0);
        Module.AddUnit(engine, 2, 200, 30, 0, 0, 0, 0, 20, 20, 128, 128, 1, 10, 0, 0);
        Module.AddUnit(engine, 3, 280, 30, 0, 0, 128, 128, 5, 5, 20, 20, 1, 10, 0, 0);
        Module.AddQuadUnit(engine, 4, 20, 80, 60, 80, 60, 120, 20, 120, 0, 0, 0, 10, 0, 0);
        Module.AddQuadUnit(engine, 5, 100, 80, 140, 80, 140, 120, 100, 120, 0, 0, 1, 10, 0, 0);
        Module.AddPolarQuadUnit(engine, 6, 220, 100, 0, 0, 15, 0, 220, 100, 128, 0, 15, 0, 220, 100, 256, 0, 15, 0, 220, 100, 384, 0, 15, 0, 0, 0, 0, 10, 0, 0);
        // All units here last 10 frames, so five advances put each one halfway along its change.
        for (int frame = 0; frame < 5; frame++)
        {
            Module.AdvanceAllLevels(engine);
        }
        HDC__* dc = Draw(engine, 0);

        // circle, halfway along its move from x 30 to 70
        Assert.Equal(Red, TestSupport.Pixel(dc, 50, 30));
        // With radius 10 at x 50, x 30 lies outside the circle.
        Assert.Equal(Black, TestSupport.Pixel(dc, 30, 30));
        // pie: the quarter from angle 0 (right) over 128 (down)
        Assert.Equal(Red, TestSupport.Pixel(dc, 128, 38));
        // (128,38) lies right of and below the centre (120,30), inside the quarter; points above
        // or left of the centre are outside.
        Assert.Equal(Black, TestSupport.Pixel(dc, 128, 22));
        Assert.Equal(Black, TestSupport.Pixel(dc, 112, 38));
        // arc: the same quarter, outlined
        Assert.Equal(Green, TestSupport.Pixel(dc, 214, 44));
        // (214,44) is about 19.8 from the centre (200,30), on the 3-wide outline in the lower
        // right; the upper right and the unfilled centre stay black.
        Assert.Equal(Black, TestSupport.Pixel(dc, 214, 16));
        Assert.Equal(Black, TestSupport.Pixel(dc, 200, 30));
        // ray: downwards from radius 5 to 25
        Assert.Equal(Green, TestSupport.Pixel(dc, 280, 45));
        // The ray runs from y 35 to 55 at x 280, so 45 is on it, while the centre and 60 are off.
        Assert.Equal(Black, TestSupport.Pixel(dc, 280, 30));
        Assert.Equal(Black, TestSupport.Pixel(dc, 280, 60));
        // quad, filled
        Assert.Equal(Red, TestSupport.Pixel(dc, 40, 100));
        // quad outline, closed
        Assert.Equal(Green, TestSupport.Pixel(dc, 120, 80));
        // (100,100) is on the edge from the last corner back to the first, which only the repeated
        // fifth point draws.
        Assert.Equal(Green, TestSupport.Pixel(dc, 100, 100));
        Assert.Equal(Black, TestSupport.Pixel(dc, 120, 100));
        // polar quad: a diamond of radius 15
        Assert.Equal(Red, TestSupport.Pixel(dc, 225, 100));
        // Radius 15 around (220,100) at angles 0, 128, 256 and 384 gives corners 15 right, down,
        // left and up; (225,100) is inside, while (232,112) is 12 + 12 = 24 > 15 away and outside.
        Assert.Equal(Black, TestSupport.Pixel(dc, 232, 112));
    }

    [Fact]
    public void AddPolarQuadUnit_InAReusedSlot_IsDrawnAsItsOwnShape()
    {
        Ce_industry* engine = EngineWithColours();
        // The circle lasts one frame, so after two advances its slot can take the polar quad; with
        // radius 0 the quad's corners form the square (50,50) to (90,90), whose centre must be
        // filled whatever the circle left in the record.
        Module.AddUnit(engine, 0, 50, 50, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0);
        Module.AdvanceAllLevels(engine);
        Module.AdvanceAllLevels(engine);
        Module.AddPolarQuadUnit(engine, 6, 50, 50, 0, 0, 0, 0, 90, 50, 0, 0, 0, 0, 90, 90, 0, 0, 0, 0, 50, 90, 0, 0, 0, 0, 0, 0, 0, 10, 0, 0);
        Assert.Equal(Red, TestSupport.Pixel(Draw(engine, 0), 70, 70));
    }

    [Fact]
    public void CreateUnitsFromPreset_PlacesUnitsFromTheTemplate_StepByStep()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        // Presets are 204 bytes from 264244; preset 3 gets a few fields, and level 2 is advanced
        // seven times before units are made from it.
        nint preset = (nint)engine + 264244 + 3 * 204;
        *(short*)(preset + 12) = 100;
        *(short*)(preset + 80) = 30;
        *(int*)(preset + 4) = 20;
        *(int*)(preset + 72) = 9;
        *(int*)(preset + 8) = 2;
        *(short*)(preset + 64) = 5;
        for (int frame = 0; frame < 7; frame++)
        {
            Module.AdvanceLevels(engine, 2, 2);
        }
        Module.CreateUnitsFromPreset(engine, 3, 3, 2);
        for (int index = 0; index < 3; index++)
        {
            // The units land in slots 0 to 2 of level 2, each 10 further right.
            nint unit = (nint)engine + 16988 + 2 * 34000 + index * 68;
            Assert.Equal(110 + index * 10, *(short*)(unit + 12));
            Assert.Equal(5, *(short*)(unit + 64));
            // 9 matches seven advances plus the preset's 2 at +8.
            Assert.Equal(9, *(int*)(unit + 4));
            Assert.Equal(9 + 23 + index * 3, *(int*)(unit + 8));
        }
    }

    [Fact]
    public void Afterimages_DrawEarlierFramesFirst_InTheGradientsColours()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        TestSupport.SetPattern(engine, 0, 1, Module.CreateBrushGradient(engine, 3, Red, Green), 0, 0);
        Module.SetAfterimageCount(engine, 0, 2);
        Module.AddUnit(engine, 0, 50, 50, 100, 0, 0, 0, 3, 3, 0, 0, 0, 10, 0, 0);
        for (int frame = 0; frame < 5; frame++)
        {
            Module.AdvanceAllLevels(engine);
        }
        HDC__* dc = Draw(engine, 0);
        // After five of ten frames the circle is at x 100; with two afterimages one earlier pass
        // draws it a frame back at 90 in the gradient's middle colour, then the current pass draws
        // it in green, and nothing is drawn ahead at 110.
        Assert.Equal(0x007F80u, TestSupport.Pixel(dc, 90, 50));
        Assert.Equal(Green, TestSupport.Pixel(dc, 100, 50));
        Assert.Equal(Black, TestSupport.Pixel(dc, 110, 50));
    }

    [Fact]
    public void Shake_MovesUnitsUntilItsCountRunsOut()
    {
        Ce_industry* engine = EngineWithColours();
        Module.AddUnit(engine, 0, 100, 100, 0, 0, 0, 0, 2, 2, 0, 0, 0, 1000, 0, 0);
        // Drawing alone does not spend the shake: ten draws of the still unit scatter red beyond
        // the centre, and only three advances end it, leaving the unit at (100,100).
        Module.SetShake(engine, 3, 40);
        HDC__* dc = TestSupport.NewDC(200, 200);
        for (int frame = 0; frame < 10; frame++)
        {
            Module.DrawLevels(engine, &dc, 0, 0);
        }
        Assert.True(RedOutsideCentre(dc));
        for (int frame = 0; frame < 3; frame++)
        {
            Module.AdvanceAllLevels(engine);
        }
        dc = TestSupport.NewDC(200, 200);
        Module.DrawLevels(engine, &dc, 0, 0);
        Assert.Equal(Red, TestSupport.Pixel(dc, 100, 100));
        Assert.False(RedOutsideCentre(dc));
    }

    private static bool RedOutsideCentre(HDC__* dc)
    {
        for (int y = 0; y < 200; y++)
        {
            for (int x = 0; x < 200; x++)
            {
                // The 7×7 centre square holds the radius-2 circle at (100,100).
                if ((x < 97 || x > 103 || y < 97 || y > 103) && TestSupport.Pixel(dc, x, y) == Red)
                {
                    return true;
                }
            }
        }
        return false;
    }

    [Fact]
    public void InterpolateByCurve_FollowsEachKind()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        // After the engine come kind, step, steps and two values: kind 0 stays at the fourth, kind
        // 1 is linear (step 5 of 10 from 0 to 1000 gives 500), kind 2 gives 821 halfway and the
        // fourth again at the last step, kind 3 starts at the fifth, kind 4 jumps to the fifth
        // after step 0, and kind 5 gives 0 here.
        Assert.Equal(7, Module.InterpolateByCurve(engine, 0, 5, 10, 7, 1000));
        Assert.Equal(7, Module.InterpolateByCurve(engine, 2, 5, 10, 7, 7));
        Assert.Equal(500, Module.InterpolateByCurve(engine, 1, 5, 10, 0, 1000));
        Assert.Equal(821, Module.InterpolateByCurve(engine, 2, 5, 10, 0, 1000));
        Assert.Equal(0, Module.InterpolateByCurve(engine, 2, 10, 10, 0, 1000));
        Assert.Equal(178, Module.InterpolateByCurve(engine, 3, 5, 10, 0, 1000));
        Assert.Equal(1000, Module.InterpolateByCurve(engine, 3, 0, 10, 0, 1000));
        Assert.Equal(1000, Module.InterpolateByCurve(engine, 4, 5, 10, 0, 1000));
        Assert.Equal(0, Module.InterpolateByCurve(engine, 4, 0, 10, 0, 1000));
        Assert.Equal(0, Module.InterpolateByCurve(engine, 5, 5, 10, 0, 1000));
    }

    private static uint BrushColour(Ce_industry* engine, int index)
    {
        HDC__* dc = TestSupport.NewDC(4, 4);
        // Brush handles are ints at 308 plus 8 per slot; filling a rectangle with one reads its
        // colour back.
        Module.SelectObject(dc, (void*)*(int*)((nint)engine + 308 + index * 8));
        Module.Rectangle(dc, 0, 0, 4, 4);
        return TestSupport.Pixel(dc, 2, 2);
    }

    private static uint PenColour(Ce_industry* engine, int index)
    {
        HDC__* dc = TestSupport.NewDC(4, 4);
        Module.SelectObject(dc, (void*)*(int*)((nint)engine + 2636 + index * 8));
        Module.MoveToEx(dc, 0, 2, null);
        Module.LineTo(dc, 4, 2);
        return TestSupport.Pixel(dc, 2, 2);
    }

    [Fact]
    public void BrushAndPenSets_SpreadTheirColoursAcrossTheGradients()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        Module.CreateBrushGradient(engine, 1, Red, 0);
        // Two three-step gradients are laid out step by step in slots 1 to 6: red to blue in odd
        // slots and green to white in even ones. The red channel's midpoint from 255 to 0 is 128
        // and the blue one from 0 to 255 is 127, giving 0x7F0080.
        Assert.Equal(1, Module.CreateBrushSet(engine, 2, 3, Red, Green, 0xFF0000, 0xFFFFFF));
        uint[] brushes = { Red, Green, 0x7F0080, 0x7FFF7F, 0xFF0000, 0xFFFFFF };
        for (int index = 0; index < 6; index++)
        {
            Assert.Equal(brushes[index], BrushColour(engine, 1 + index));
        }
        // Pens 0 to 2 get red, the midpoint and green, so this set starts at 0 even though brush
        // slot 0 is taken: brushes and pens count their slots separately.
        Assert.Equal(0, Module.CreatePenSet(engine, 3, 1, Red, 1, Green, 5, 0, 0, 0, 0));
        Assert.Equal(Red, PenColour(engine, 0));
        Assert.Equal(0x007F80u, PenColour(engine, 1));
        Assert.Equal(Green, PenColour(engine, 2));

        // Width 0 is the one-pixel pen: its slots stay taken.
        Assert.Equal(3, Module.CreatePenGradient(engine, 1, 0, 0, Red, 0));
        // Each call takes the next free slots: 3, then 4 and 5; SetPenGradient fills 6 itself, so
        // the next gradient starts at 7 and pen 3 keeps red.
        Assert.Equal(4, Module.CreatePenGradient(engine, 2, 0, 0, Green, Red));
        Module.SetPenGradient(engine, 6, 1, Green, 0, Green, 0);
        Assert.Equal(7, Module.CreatePenGradient(engine, 1, 0, 0, Green, 0));
        Assert.Equal(Red, PenColour(engine, 3));
    }

    [Fact]
    public void BlendOverlay_OrsAndAndsTheRect_AndMarksIt_OnlyWhereItMeetsTheClipRect()
    {
        Ce_industry* engine = TestSupport.NewEngine();
        HDC__* dc = TestSupport.NewDC(64, 64);
        Module.SelectObject(dc, Module.CreateSolidBrush(0x000080));
        Module.Rectangle(dc, 0, 0, 64, 64);
        Module.InitializeSurface(engine, &dc, 0, 0, 64, 64);
        Cj_industry* map = TestSupport.NewMap();
        Module.AttachDirtyMap(engine, map);
        *(int*)((nint)engine + 16 + 4) = (int)Module.CreateSolidBrush(0x004040);
        *(int*)((nint)engine + 144 + 4) = (int)Module.CreateSolidBrush(0x00FFA0);
        *(tagRECT*)((nint)engine + 266284) = new tagRECT { left = 10, top = 10, right = 30, bottom = 30 };
        // The rect 10..30 is ORed with the brush at 16 + 4 and ANDed with the one at 144 + 4:
        // 0x000080 | 0x004040 = 0x0040C0, and & 0x00FFA0 gives 0x004080, while outside it the
        // pixel stays 0x000080.
        Module.BlendOverlay(engine, &dc, 1);
        Assert.Equal(0x004080u, TestSupport.Pixel(dc, 20, 20));
        Assert.Equal(0x000080u, TestSupport.Pixel(dc, 40, 40));
        Assert.True(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
        // Row 0's rect covers tile columns 0 and 1, the rect 10..30 snapped to 0..32.
        Assert.Equal(new tagRECT { left = 0, top = 0, right = 32, bottom = 16 }, *(tagRECT*)((nint)map + 4));

        Module.ClearDirtyLevel(map, 1);
        *(tagRECT*)((nint)engine + 266284) = new tagRECT { left = 70, top = 10, right = 90, bottom = 30 };
        Module.BlendOverlay(engine, &dc, 1);
        // A rect at 70..90 lies outside the 64-wide clip given to InitializeSurface, so nothing is
        // drawn or marked.
        Assert.False(Module.BuildDirtyRects(map, 1, 0, 0, 640, 480));
    }
}
