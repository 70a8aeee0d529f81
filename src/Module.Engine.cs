/*
 * Builds the engine block in place and draws its units. The engine keeps all its state at fixed
 * byte offsets: math tables from 7164, unit records of 68 bytes from 16988 in levels of 34000
 * bytes (500 slots each), a unit template at 264176, and drawing state near the end. DrawUnit
 * reads one record, interpolates its position and shape between stored pairs of values, draws it
 * through GDI, and can mark the drawn box in a dirty map whose address the engine holds as an int.
 */
using System;
using System.Runtime.CompilerServices;

internal partial class Module
{
    [SpecialName]
    public static unsafe Ce_industry* ConstructEngine(Ce_industry* engine)
    {
        *(sbyte*)engine = 0;
        // The tables start 7164 bytes in, where UnitSin reads; UnitCos reads 2052 bytes further
        // on.
        Module.InitMathTables((Ce_industry.Ce_math*)((nint)engine + 7164));
        Module.ClearBrushesAndPens(engine);
        Module.ClearPatterns(engine);
        Module.ClearAllUnits(engine);
        return engine;
    }

    /// <summary>
    /// Builds a full math table on the stack only to copy its last 2052 bytes (7772 + 2052 = 9824,
    /// the size of Ce_math) into the object block at 47704, so InitMathTables must fill that tail
    /// before the copy.
    /// </summary>
    [SpecialName]
    public static unsafe Cf_industry* ConstructObjects(Cf_industry* objects)
    {
        Ce_industry.Ce_math math;
        Module.InitMathTables(&math);
        Buffer.MemoryCopy((void*)((nint)(&math) + 7772), (void*)((nint)objects + 47704), 2052, 2052);
        return objects;
    }

    /// <summary>
    /// Comparisons are strict, so rectangles that only share an edge do not overlap: a.right 10 and
    /// b.left 10 give 0.
    /// </summary>
    public static unsafe int RectsOverlap(Ce_industry* engine, tagRECT a, tagRECT b)
    {
        return a.left < b.right && b.left < a.right && a.top < b.bottom && b.top < a.bottom ? 1 : 0;
    }

    /// <summary>
    /// Copies the 68-byte template at 264176 into the slot FindFreeUnit gives for the level, then
    /// replaces its ints at +4 and +8: +4 is the level's int at 267024 plus the template's int at
    /// +8, and +8 is that plus the template's int at +4. With a level value of 7 and template ints
    /// 23 (+4) and 2 (+8), the unit gets 9 and 32.
    /// </summary>
    public static unsafe void AddUnitFromTemplate(Ce_industry* engine, int level)
    {
        // Slot 3 of level 2 lies at 16988 + 2 × 34000 + 3 × 68 = 85192 bytes into the engine.
        nint unit = (nint)engine + 16988 + level * 34000 + Module.FindFreeUnit(engine, (short)level) * 68;
        *(Ce_industry.Cunit*)unit = *(Ce_industry.Cunit*)((nint)engine + 264176);
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + *(int*)((nint)engine + 264184);
        *(int*)(unit + 8) = *(int*)(unit + 4) + *(int*)((nint)engine + 264180);
    }

    public static unsafe void SetObject(Cf_industry* objects, short nom, short x, short y, short a)
    {
        // Entries are 164 bytes from 1584 and only their first three shorts are written here, so
        // entry 2 gets x, y and a at 1912, 1914 and 1916.
        nint entry = (nint)objects + 1584 + nom * 164;
        *(short*)entry = x;
        *(short*)(entry + 2) = y;
        *(short*)(entry + 4) = a;
    }

    // Angles are 512 to a turn.
    public static unsafe float UnitCos(Ce_industry* engine, int angle)
    {
        // The +128 shifts by a quarter turn and & 511 wraps any int, negatives included, into
        // 0..511: angle −1 reads entry 127 and angle 400 reads entry 16.
        return *(float*)((nint)engine + 9216 + ((angle + 128) & 511) * 4);
    }

    public static unsafe float UnitSin(Ce_industry* engine, int angle)
    {
        // Same wrapped index as UnitCos, read from the table at 7164, 2052 bytes before the one
        // UnitCos reads.
        return *(float*)((nint)engine + 7164 + ((angle + 128) & 511) * 4);
    }

    /// <summary>
    /// Draws one unit to *hdc for the engine's current pass, choosing the shape by the short at
    /// offset 0 of the record; when the byte at 267084 is set it also marks the drawn box, widened
    /// by the pen, in the dirty map.
    /// </summary>
    public static unsafe void DrawUnit(Ce_industry* engine, HDC__** hdc, Ce_industry.Cunit* z_unit)
    {
        nint unit = (nint)z_unit;
        // c over mc gives the colour position and the interpolation weights; the pass number is at
        // 286, and the afterimage count is read for the level whose index is at 267022.
        short c = *(short*)((nint)engine + 267076);
        short mc = *(short*)((nint)engine + 267078);
        short pass = *(short*)((nint)engine + 286);
        short afterimages = *(short*)((nint)engine + 272 + *(short*)((nint)engine + 267022) * 2);
        // With c 3, mc 10 and two afterimages, pass 1 uses 4 and pass 2 uses 3; the sum is clamped
        // so c never passes mc.
        if (afterimages > 0)
        {
            // Passes run 1..afterimages; the last one shows the unit as it is now.
            c = (short)Math.Min(c + afterimages - pass, mc);
        }
        *(float*)((nint)engine + 267068) = (float)c / mc;
        *(float*)((nint)engine + 267072) = (float)(mc - c) / mc;
        // The two weights just stored, c/mc and (mc − c)/mc, add up to 1 (0.4 and 0.6 for c 4, mc
        // 10); the pattern index comes from offset 64 of the record.
        Module.SelectColorPattern(engine, hdc, *(short*)(unit + 64), c, mc, pass);
        int dx = 0;
        int dy = 0;
        // A positive count at 267018 turns on the shake; the offset is drawn afresh on every call
        // and added to x and y only.
        if (*(short*)((nint)engine + 267018) > 0)
        {
            // The short at 267020 is scaled by the count at 267018 over the one at 267016: 40 × 3
            // / 3 = 40 gives offsets from −40 to 40 (rand() % 81 − 40), and at a count of 1 it is
            // 40 / 3 = 13, truncated.
            int amplitude = *(short*)((nint)engine + 267020) * *(short*)((nint)engine + 267018) / *(short*)((nint)engine + 267016);
            dx = Module.rand() % (amplitude * 2 + 1) - amplitude;
            dy = Module.rand() % (amplitude * 2 + 1) - amplitude;
        }
        // Position, radius, angle and sweep each blend between a stored pair: x and y between a
        // start and start plus the deltas at 60 and 62, the others between two stored shorts.
        int x = Module.InterpolateByRatio(engine, *(short*)(unit + 12), (short)(*(short*)(unit + 12) + *(short*)(unit + 60))) + dx;
        int y = Module.InterpolateByRatio(engine, *(short*)(unit + 20), (short)(*(short*)(unit + 20) + *(short*)(unit + 62))) + dy;
        int radius = Module.InterpolateByRatio(engine, *(short*)(unit + 44), *(short*)(unit + 46));
        int angle = Module.InterpolateByRatio(engine, *(short*)(unit + 52), *(short*)(unit + 54));
        int sweep = Module.InterpolateByRatio(engine, *(short*)(unit + 28), *(short*)(unit + 30));
        // The circle's box; kinds 3 and up replace it below with the box of their points.
        int left = x - radius;
        int top = y - radius;
        int right = x + radius;
        int bottom = y + radius;
        short b_paturn = *(short*)unit;
        // Five slots, because kind 5 repeats the first corner to close its outline.
        tagPOINT* points = stackalloc tagPOINT[5];
        // Kind 0 is a circle, 1 a pie, 2 an arc, 3 a ray, 5 a closed outline, 6 a quad with polar
        // corners; 4 and any other value give a filled quad.
        if (b_paturn == 0)
        {
            Module.Ellipse(*hdc, left, top, right, bottom);
        }
        else if (b_paturn == 1 || b_paturn == 2)
        {
            // GDI's pie and arc run between the radials through these two points, the first at
            // angle + sweep and the second at angle, so only their directions matter.
            int x1 = x + (int)(radius * Module.UnitCos(engine, angle + sweep));
            int y1 = y + (int)(radius * Module.UnitSin(engine, angle + sweep));
            int x2 = x + (int)(radius * Module.UnitCos(engine, angle));
            int y2 = y + (int)(radius * Module.UnitSin(engine, angle));
            if (b_paturn == 1)
            {
                Module.Pie(*hdc, left, top, right, bottom, x1, y1, x2, y2);
            }
            else
            {
                Module.Arc(*hdc, left, top, right, bottom, x1, y1, x2, y2);
            }
        }
        else
        {
            int count = 4;
            if (b_paturn == 3)
            {
                // For a ray, sweep is a length: the line runs along angle from radius to radius +
                // sweep, and count 2 makes the box below use just these two points.
                count = 2;
                points[0].x = x + (int)(radius * Module.UnitCos(engine, angle));
                points[0].y = y + (int)(radius * Module.UnitSin(engine, angle));
                points[1].x = x + (int)((radius + sweep) * Module.UnitCos(engine, angle));
                points[1].y = y + (int)((radius + sweep) * Module.UnitSin(engine, angle));
                Module.MoveToEx(*hdc, points[0].x, points[0].y, null);
                Module.LineTo(*hdc, points[1].x, points[1].y);
            }
            else
            {
                // Corner c takes its x from the short at 12 + 2c and its y from 20 + 2c, all
                // shifted by the shared deltas at 60 and 62 and by the shake.
                for (int corner = 0; corner < 4; corner++)
                {
                    points[corner].x = Module.InterpolateByRatio(engine, *(short*)(unit + 12 + corner * 2), (short)(*(short*)(unit + 12 + corner * 2) + *(short*)(unit + 60))) + dx;
                    points[corner].y = Module.InterpolateByRatio(engine, *(short*)(unit + 20 + corner * 2), (short)(*(short*)(unit + 20 + corner * 2) + *(short*)(unit + 62))) + dy;
                    // Kind 6 also pushes each corner out by its own polar offset, with the angle
                    // from 52 + 2c plus the delta at 36 + 2c and the radius from 44 + 2c plus the
                    // delta at 28 + 2c; these offsets overlap the fields the other kinds read as
                    // radius, angle and sweep, so the record means different things per kind.
                    if (b_paturn == 6)
                    {
                        int cornerAngle = Module.InterpolateByRatio(engine, *(short*)(unit + 52 + corner * 2), (short)(*(short*)(unit + 52 + corner * 2) + *(short*)(unit + 36 + corner * 2)));
                        int cornerRadius = Module.InterpolateByRatio(engine, *(short*)(unit + 44 + corner * 2), (short)(*(short*)(unit + 44 + corner * 2) + *(short*)(unit + 28 + corner * 2)));
                        points[corner].x += (int)(cornerRadius * Module.UnitCos(engine, cornerAngle));
                        points[corner].y += (int)(cornerRadius * Module.UnitSin(engine, cornerAngle));
                    }
                }
                // The repeated first corner lets the 5-point Polyline of kind 5 close; Polygon
                // with 4 points closes by itself.
                points[4] = points[0];
                if (b_paturn == 5)
                {
                    Module.Polyline(*hdc, points, 5);
                }
                else
                {
                    Module.Polygon(*hdc, points, 4);
                }
            }
            // Count is 2 for a ray and 4 for the quads, so only the points actually drawn set the
            // box.
            left = right = points[0].x;
            top = bottom = points[0].y;
            for (int corner = 1; corner < count; corner++)
            {
                left = Math.Min(left, points[corner].x);
                right = Math.Max(right, points[corner].x);
                top = Math.Min(top, points[corner].y);
                bottom = Math.Max(bottom, points[corner].y);
            }
        }
        // The box grows by the pen size plus 1 to cover the outline, then is clipped to the rect
        // stored at 288 to 300 before marking: left 30 with pen size 3 becomes 26 unless the
        // clip's left is larger.
        if (*(byte*)((nint)engine + 267084) != 0)
        {
            int grow = Module.GetUnitPenSize(engine, z_unit) + 1;
            Module.MarkDirty((Cj_industry*)*(int*)((nint)engine + 267080), Math.Max(left - grow, *(int*)((nint)engine + 288)), Math.Max(top - grow, *(int*)((nint)engine + 292)), Math.Min(right + grow, *(int*)((nint)engine + 296)), Math.Min(bottom + grow, *(int*)((nint)engine + 300)));
        }
    }
}
