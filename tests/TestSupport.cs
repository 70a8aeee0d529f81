using System.Drawing;
using Xunit;

// The stand-in keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static unsafe class TestSupport
{
    /// <summary>
    /// The memory DC gets its own bitmap selected, so drawing has a surface to land on.
    /// </summary>
    public static HDC__* NewDC(int width, int height)
    {
        HDC__* dc = Module.CreateCompatibleDC(null);
        Module.SelectObject(dc, Module.CreateCompatibleBitmap(dc, width, height));
        return dc;
    }

    // The pixel as a COLORREF (0x00BBGGRR).
    public static uint Pixel(HDC__* dc, int x, int y)
    {
        Color color = Module.SelectedBitmap(dc).GetPixel(x, y);
        return (uint)(color.R | color.G << 8 | color.B << 16);
    }

    public static Ce_industry* NewEngine() => Module.ConstructEngine((Ce_industry*)Module.@new((uint)sizeof(Ce_industry)));

    public static Cj_industry* NewMap() => Module.ConstructDirtyMap((Cj_industry*)Module.@new((uint)sizeof(Cj_industry)));

    // Colour pattern p, as the game's caller sets it: kind 0 = pen pattern, 1 = brush pattern.
    public static void SetPattern(Ce_industry* engine, int p, short kind, short first, short stride, short steps)
    {
        // Patterns are 16-byte records starting at offset 254988, so pattern 1 sits at 255004.
        // Byte 14 is set to 1 on every pattern written here.
        nint pattern = (nint)engine + 254988 + p * 16;
        *(short*)pattern = kind;
        *(short*)(pattern + 2) = first;
        *(short*)(pattern + 4) = stride;
        *(short*)(pattern + 6) = steps;
        *(sbyte*)(pattern + 14) = 1;
    }
}
