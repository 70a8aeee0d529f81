/*
 * Provides a 2D effects layer for a Win32 program by working on raw memory blocks through fixed
 * byte offsets. It binds native GDI, window and C runtime functions, which do the actual drawing.
 * The effects block (Ce_industry) holds brush and pen tables, color patterns, seven levels of 500
 * timed drawing units, one clock per level, and unit presets. Callers fill the tables, add units
 * timed against the level clocks, and then alternate AdvanceAllLevels and DrawLevels; both wait on
 * the busy byte at offset 0. A separate object table (Cf_industry) has its own slots, cursor and
 * curve lookups. A dirty-tile map (Cj_industry) records changed 16-pixel tiles on two alternating
 * levels so that only those areas are copied between device contexts.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module
{
    /// <summary>
    /// Each declaration from here through _WinMainCRTStartup binds directly to a native function.
    /// PreserveSig passes the native return value through as is, so GDI handles arrive as raw
    /// pointers and BOOL results arrive as int.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial int rand();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HBRUSH__* CreateSolidBrush(uint color);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial double sin(double _X);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial double cos(double _X);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial double tan(double _X);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HPEN__* CreatePen(int iStyle, int cWidth, uint color);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial double fabs(double _X);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial int abs(int _X);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int AlphaBlend(HDC__* hdcDest, int xoriginDest, int yoriginDest, int wDest, int hDest, HDC__* hdcSrc, int xoriginSrc, int yoriginSrc, int wSrc, int hSrc, _BLENDFUNCTION ftn);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Rectangle(HDC__* hdc, int left, int top, int right, int bottom);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int LineTo(HDC__* hdc, int x, int y);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int MoveToEx(HDC__* hdc, int x, int y, tagPOINT* lppt);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Pie(HDC__* hdc, int left, int top, int right, int bottom, int xr1, int yr1, int xr2, int yr2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Arc(HDC__* hdc, int left, int top, int right, int bottom, int xr1, int yr1, int xr2, int yr2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Polygon(HDC__* hdc, tagPOINT* apt, int cpt);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Polyline(HDC__* hdc, tagPOINT* apt, int cpt);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int Ellipse(HDC__* hdc, int left, int top, int right, int bottom);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int BitBlt(HDC__* hdc, int x, int y, int cx, int cy, HDC__* hdcSrc, int x1, int y1, uint rop);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial void* SelectObject(HDC__* hdc, void* h);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HBITMAP__* CreateCompatibleBitmap(HDC__* hdc, int cx, int cy);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HDC__* CreateCompatibleDC(HDC__* hdc);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial void* GetStockObject(int i);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HFONT__* CreateFontA(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight, uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet, uint iOutPrecision, uint iClipPrecision, uint iQuality, uint iPitchAndFamily, sbyte* pszFaceName);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenA(sbyte* lpString);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int TextOutA(HDC__* hdc, int x, int y, sbyte* lpString, int c);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SetTextColor(HDC__* hdc, uint color);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ScreenToClient(HWND__* hWnd, tagPOINT* lpPoint);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetCursorPos(tagPOINT* lpPoint);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int DefWindowProcA(HWND__* hWnd, uint Msg, uint wParam, int lParam);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void PostQuitMessage(int nExitCode);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial uint GetTickCount();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void srand(uint _Seed);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetBkMode(HDC__* hdc, int mode);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial void* LoadImageA(HINSTANCE__* hInst, sbyte* name, uint type, int cx, int cy, uint fuLoad);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HDC__* GetDC(HWND__* hWnd);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int DispatchMessageA(tagMSG* lpMsg);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial int GetMessageA(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial HWND__* CreateWindowExA(uint dwExStyle, sbyte* lpClassName, sbyte* lpWindowName, uint dwStyle, int X, int Y, int nWidth, int nHeight, HWND__* hWndParent, HMENU__* hMenu, HINSTANCE__* hInstance, void* lpParam);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial ushort RegisterClassA(tagWNDCLASSA* lpWndClass);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void game_update();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void game_paint();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _WinMainCRTStartup();

    /// <summary>
    /// These float helpers compute in double and narrow the result to float. The float overloads of
    /// abs and tan sit beside the native int abs and double tan, and overload resolution chooses
    /// between them by argument type.
    /// </summary>
    public static float fabsf(float _X) { return (float)Module.fabs(_X); }
    public static float tanf(float _X) { return (float)Module.tan((double)_X); }
    public static float abs(float _X) { return Module.fabsf(_X); }
    /// <summary>
    /// A float argument binds to this overload rather than to the native double tan. InitMathTables
    /// relies on this, so its tan calls return float precision.
    /// </summary>
    public static float tan(float _X) { return Module.tanf(_X); }

    /// <summary>
    /// Fills the lookup tables of a Ce_math block at fixed offsets. The block holds a 513-float
    /// sine table at 0, a 513-float cosine table at 2052, four 101-float tables at 4104, 4508, 4912
    /// and 5316, a 513-int running sum at 5720, and that sum normalized to floats at 7772. Entry i
    /// of the sine and cosine tables is taken at angle (i - 128) * 3.14159 / 256, so entry 128 is
    /// the zero angle.
    /// </summary>
    public static unsafe void InitMathTables(Ce_industry.Ce_math* math)
    {
        int step;
        for (int index = 0; index < 513; index++)
        {
            *(float*)((nint)math + 2052 + index * 4) = (float)Module.cos((index - 128) / 256D * 3.14159);
        }
        for (int index = 0; index < 513; index++)
        {
            *(float*)((nint)math + index * 4) = (float)Module.sin((index - 128) / 256D * 3.14159);
        }
        float angle;
        // Writes positions 0 to 50 of the four tables. Position i uses tan((50 - i) * 0.02). For i
        // = 0, tan(1.0) is about 1.5574, times 81.4874 / 2 gives 63.45, and rounding gives step
        // 63, so the four tables get 193, 63, 191 and 321.
        for (int index = 0; index < 51; index++)
        {
            angle = (float)(50D - index) * 0.02f;
            // Adding 0.5 before the int cast rounds to nearest for these positive values. The
            // float angle selects the float tan overload.
            step = (int)(Module.tan(angle) * 81.4874D / 2D + 0.5D);
            *(float*)((nint)math + 4104 + index * 4) = 256 - step;
            *(float*)((nint)math + 4508 + index * 4) = step;
            *(float*)((nint)math + 4912 + index * 4) = step + 128;
            *(float*)((nint)math + 5316 + index * 4) = 384 - step;
        }
        // Writes positions 50 to 100, so position 50 is written a second time and this loop's
        // value stands. At index 0 the step is 0, so position 50 ends as 256, 512, 128 and 384 in
        // the four tables.
        for (int index = 0; index < 51; index++)
        {
            angle = index * 0.02f;
            step = (int)(Module.tan(angle) * 81.4874D / 2D + 0.5D);
            *(float*)((nint)math + 4104 + (index + 50) * 4) = step + 256;
            *(float*)((nint)math + 4508 + (index + 50) * 4) = 512 - step;
            *(float*)((nint)math + 4912 + (index + 50) * 4) = 128 - step;
            *(float*)((nint)math + 5316 + (index + 50) * 4) = step + 384;
        }
        // Builds a running sum of i*(i+256)/256. Each term is zero or more, so the sum never
        // decreases from entry 0 to entry 512.
        int total = 0;
        for (int index = 0; index <= 512; index++)
        {
            // The division is an integer division: i = 1 adds 257/256 = 1 and i = 2 adds 516/256 =
            // 2, so the first entries are 0, 1 and 3.
            total = total + index * (index + 256) / 256;
            *(int*)((nint)math + 5720 + index * 4) = total;
        }
        // Dividing by the final total maps the sum to a float curve that runs from 0 at index 0 to
        // exactly 1 at index 512.
        for (int index = 0; index <= 512; index++)
        {
            *(float*)((nint)math + 7772 + index * 4) = (float)*(int*)((nint)math + 5720 + index * 4) / total;
        }
    }

    /// <summary>
    /// Has an empty body, so calling it changes no state.
    /// </summary>
    public static unsafe void EffectsTerminate(Ce_industry* engine)
    {
    }

    /// <summary>
    /// Creates count solid brushes whose colors step linearly from c1 to c2. They are stored in the
    /// brush table at 308, where each 8-byte entry holds a handle and, at +4, a used flag set to
    /// 99. Writing starts at the first free slot and covers slots first to first + count - 1,
    /// whatever their flags. The index of the first brush is returned.
    /// </summary>
    public static unsafe short CreateBrushGradient(Ce_industry* engine, int count, uint c1, uint c2)
    {
        int first = Module.FindFreeBrush(engine);
        // A single brush takes c1 directly, which keeps the loop below from dividing by count - 1
        // = 0.
        if (count == 1)
        {
            *(int*)((nint)engine + 308 + first * 8) = (int)Module.CreateSolidBrush(c1);
            *(sbyte*)((nint)engine + 308 + first * 8 + 4) = 99;
        }
        else
        {
            // Splits the color into its low, middle and high bytes; the code names them red, green
            // and blue.
            short red1 = (byte)c1;
            short green1 = (byte)((ushort)c1 >> 8);
            short blue1 = (byte)(c1 >> 16);
            short red2 = (byte)c2;
            short green2 = (byte)((ushort)c2 >> 8);
            short blue2 = (byte)(c2 >> 16);
            // Step 0 yields c1 and step count - 1 yields c2. With count 3 and the low byte going
            // from 0 to 255, the brushes get 0, 127 and 255. When count is 0, nothing is created
            // and the free index is still returned.
            for (int step = 0; step < count; step++)
            {
                *(int*)((nint)engine + 308 + (step + first) * 8) = (int)Module.CreateSolidBrush((uint)(byte)(red1 + (red2 - red1) * step / (count - 1)) | (uint)(byte)(green1 + (green2 - green1) * step / (count - 1)) << 8 | (uint)(byte)(blue1 + (blue2 - blue1) * step / (count - 1)) << 16);
                *(sbyte*)((nint)engine + 308 + (step + first) * 8 + 4) = 99;
            }
        }
        return (short)first;
    }

    /// <summary>
    /// Builds a pen run like CreateBrushGradient, but in the pen table at 2636, and it also
    /// interpolates the width from size_1 to size_2. Each entry's byte at +4 holds the pen width
    /// clamped to at least 1. That byte serves both as the used marker that FindFreePen tests and
    /// as the width that GetUnitPenSize reads.
    /// </summary>
    public static unsafe short CreatePenGradient(Ce_industry* engine, int count, int size_1, int size_2, uint c1, uint c2)
    {
        int first = Module.FindFreePen(engine);
        int red1 = (byte)c1;
        int green1 = (byte)((ushort)c1 >> 8);
        int blue1 = (byte)(c1 >> 16);
        int red2 = (byte)c2;
        int green2 = (byte)((ushort)c2 >> 8);
        int blue2 = (byte)(c2 >> 16);
        // With one pen, the pen is created from c1 and size_1, which avoids the division by count
        // - 1.
        if (count == 1)
        {
            *(int*)((nint)engine + 2636 + first * 8) = (int)Module.CreatePen(0, size_1, (uint)red1 | (uint)green1 << 8 | (uint)blue1 << 16);
            *(sbyte*)((nint)engine + 2636 + first * 8 + 4) = (sbyte)System.Math.Max(size_1, 1);
        }
        else
        {
            // Creates each pen with style 0 and its interpolated width and color, then stores its
            // handle and its clamped width byte.
            for (int step = 0; step < count; step++)
            {
                *(int*)((nint)engine + 2636 + (step + first) * 8) = (int)Module.CreatePen(0, size_1 + (size_2 - size_1) * step / (count - 1), (uint)(byte)(red1 + (red2 - red1) * step / (count - 1)) | (uint)(byte)(green1 + (green2 - green1) * step / (count - 1)) << 8 | (uint)(byte)(blue1 + (blue2 - blue1) * step / (count - 1)) << 16);
                *(sbyte*)((nint)engine + 2636 + (step + first) * 8 + 4) = (sbyte)System.Math.Max(size_1 + (size_2 - size_1) * step / count, 1);
            }
        }
        return (short)first;
    }

    /// <summary>
    /// Advances the clocks of all seven levels as one step. The byte at offset 0 of the engine is a
    /// busy marker shared with DrawLevels, so a clock step and a drawing pass on the same engine do
    /// not run together.
    /// </summary>
    public static unsafe void AdvanceAllLevels(Ce_industry* engine)
    {
        // Spins until the marker drops to 0, then sets it to 1 itself and clears it once the
        // clocks have moved.
        while (*(sbyte*)engine == 1)
        {
        }
        *(sbyte*)engine = 1;
        // Levels 0 to 6 are the full range used by the unit table, which is 7 blocks of 34000
        // bytes.
        Module.AdvanceLevels(engine, 0, 6);
        *(sbyte*)engine = 0;
    }

    /// <summary>
    /// Returns a value between s1 and s2 for counter c out of mc, following the curve chosen by
    /// gpt. The callers set c to the ticks a unit has left and mc to its total ticks. gpt 1 is
    /// linear, gpt 2 and 3 use the float curve at engine offset 14936, and gpt 4 runs out and back.
    /// mc must be non-zero and c must lie between 0 and mc, which keeps the curve index within 0 to
    /// 512.
    /// </summary>
    public static unsafe short InterpolateByCurve(Ce_industry* engine, short gpt, short c, short mc, short s1, short s2)
    {
        short result;
        // Curve 0 and equal endpoints both return s1 and skip any division.
        if (gpt == 0 || s1 == s2)
        {
            result = s1;
        }
        else
        {
            switch (gpt - 1)
            {
                case 0:
                    // Linear: c = mc gives s1 and c = 0 gives s2. For s1 = 10, s2 = 110, c = 25
                    // and mc = 100, the result is 110 - 100*25/100 = 85.
                    result = (short)(s2 - (s2 - s1) * c / mc);
                    break;
                case 1:
                    // Eased with index c*512/mc, so a full counter reads entry 512 (1.0) and gives
                    // s1, and an empty counter reads entry 0 and gives s2.
                    result = (short)(int)(s2 - (s2 - s1) * *(float*)((nint)engine + 14936 + c * 512 / mc * 4));
                    break;
                case 2:
                    // The mirrored easing starts from s1 and reads the curve at (mc - c)*512/mc,
                    // so the curve's shape is reversed in time compared with case 1.
                    result = (short)(int)(s1 + (s2 - s1) * *(float*)((nint)engine + 14936 + (mc - c) * 512 / mc * 4));
                    break;
                case 3:
                    // The index |c*1024/mc - 512| is 0 halfway through and 512 at both ends, so
                    // the value goes from s1 to s2 and back to s1.
                    result = (short)(int)(s2 - (s2 - s1) * *(float*)((nint)engine + 14936 + Module.abs(c * 1024 / mc - 512) * 4));
                    break;
                default:
                    result = 0;
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Claims a unit slot on the given level and fills it. A unit is a 68-byte record at 16988 +
    /// level*34000 + index*68 with the pattern at +0, start tick at +4, end tick at +8, x at +12, y
    /// at +20, s1/s2 at +28/+30, r1/r2 at +44/+46, a/ma at +52/+54, mx/my at +60/+62 and the color
    /// pattern at +64. The unit is live while start &lt;= level clock &lt; end. For example, clock
    /// 100, wait 5 and count 20 give ticks 105 to 124. Unlike the other Add variants, this one does
    /// not check the per-level count at 264140.
    /// </summary>
    public static unsafe short AddUnit(Ce_industry* engine, short b_paturn, short x, short y, short mx, short my, short a, short ma, short r1, short r2, short s1, short s2, short c_paturn, short count, short wait, short level)
    {
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x;
        *(short*)(unit + 20) = y;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 52) = a;
        *(short*)(unit + 54) = ma;
        *(short*)(unit + 44) = r1;
        *(short*)(unit + 46) = r2;
        *(short*)(unit + 28) = s1;
        *(short*)(unit + 30) = s2;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
        // Returns the slot index so the caller can change fields of the new unit afterwards.
        return index;
    }

    /// <summary>
    /// Interpolates with the shared float ratio at 267068: a ratio of 0 returns p2 and a ratio of 1
    /// returns p1.
    /// </summary>
    public static unsafe short InterpolateByRatio(Ce_industry* engine, short p1, short p2)
    {
        return (short)(int)(p2 - (p2 - p1) * *(float*)((nint)engine + 267068));
    }

    /// <summary>
    /// Draws every live unit on levels first_level to finish_level, inclusive, through DrawUnit
    /// while holding the busy byte. Before each call it sets the shared fields that the per-unit
    /// helpers read. It sets the current level at 267022, the pass number at 286, the remaining
    /// ticks at 267076 and the total ticks at 267078. GetUnitPenSize and SelectColorPattern depend
    /// on these values.
    /// </summary>
    public static unsafe void DrawLevels(Ce_industry* engine, HDC__** hdc, int first_level, int finish_level)
    {
        while (*(sbyte*)engine == 1)
        {
        }
        *(sbyte*)engine = 1;
        for (int level = first_level; level <= finish_level; level++)
        {
            *(short*)((nint)engine + 267022) = (short)level;
            // The afterimage count set by SetAfterimageCount decides the number of passes. A count
            // of zero or less draws each live unit once with pass 0.
            if (*(short*)((nint)engine + 272 + level * 2) <= 0)
            {
                *(short*)((nint)engine + 286) = 0;
                for (short index = 0; index < 500; index++)
                {
                    nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
                    // The live test is start <= clock < end. A slot whose end equals the clock is
                    // no longer drawn, yet FindFreeUnit does not reuse it until the clock passes
                    // end.
                    if (*(int*)(unit + 4) <= *(int*)((nint)engine + 267024 + level * 4) && *(int*)(unit + 8) > *(int*)((nint)engine + 267024 + level * 4))
                    {
                        *(short*)((nint)engine + 267076) = (short)(*(int*)(unit + 8) - *(int*)((nint)engine + 267024 + level * 4));
                        *(short*)((nint)engine + 267078) = (short)(*(int*)(unit + 8) - *(int*)(unit + 4));
                        Module.DrawUnit(engine, hdc, (Ce_industry.Cunit*)unit);
                    }
                }
            }
            else
            {
                *(short*)((nint)engine + 286) = 1;
                // With an afterimage count of 3, every live unit is drawn three times, with pass
                // values 0, 1 and 2. SelectColorPattern adds the pass to its brush or pen index,
                // so each pass can use the next table entry.
                for (int pass = 0; pass < *(short*)((nint)engine + 272 + level * 2); pass++)
                {
                    for (short index = 0; index < 500; index++)
                    {
                        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
                        if (*(int*)(unit + 4) <= *(int*)((nint)engine + 267024 + level * 4) && *(int*)(unit + 8) > *(int*)((nint)engine + 267024 + level * 4))
                        {
                            *(short*)((nint)engine + 267076) = (short)(*(int*)(unit + 8) - *(int*)((nint)engine + 267024 + level * 4));
                            *(short*)((nint)engine + 267078) = (short)(*(int*)(unit + 8) - *(int*)(unit + 4));
                            Module.DrawUnit(engine, hdc, (Ce_industry.Cunit*)unit);
                        }
                    }
                    *(short*)((nint)engine + 286) = (short)(*(short*)((nint)engine + 286) + 1);
                }
            }
        }
        *(sbyte*)engine = 0;
    }

    /// <summary>
    /// Creates two memory DCs compatible with *hdc, stored at +4 and +8, and two bitmaps of (x2 -
    /// x1) by (y2 - y1), stored at +304 and +12. Each DC selects one bitmap. Handles are kept as
    /// 32-bit ints in the engine block. BlendOverlay draws through the DC at +8 and combines
    /// through the DC at +4.
    /// </summary>
    public static unsafe void CreateWorkSurfaces(Ce_industry* engine, HDC__** hdc, int x1, int y1, int x2, int y2)
    {
        *(int*)((nint)engine + 4) = (int)Module.CreateCompatibleDC(*hdc);
        *(int*)((nint)engine + 8) = (int)Module.CreateCompatibleDC(*hdc);
        *(int*)((nint)engine + 304) = (int)Module.CreateCompatibleBitmap(*hdc, x2 - x1, y2 - y1);
        *(int*)((nint)engine + 12) = (int)Module.CreateCompatibleBitmap(*hdc, x2 - x1, y2 - y1);
        // The objects that SelectObject returns from the new DCs are not kept.
        Module.SelectObject((HDC__*)*(int*)((nint)engine + 4), (void*)*(int*)((nint)engine + 304));
        Module.SelectObject((HDC__*)*(int*)((nint)engine + 8), (void*)*(int*)((nint)engine + 12));
    }

    /// <summary>
    /// Adds a single-point unit like AddUnit, and also sets the two values at +36 and +38 from m_a
    /// and m_ma.
    /// </summary>
    public static unsafe void AddUnitMoving(Ce_industry* engine, short b_paturn, short x, short y, short mx, short my, short a, short ma, short r1, short r2, short m_a, short m_ma, short s1, short s2, short c_paturn, short count, short wait, short level)
    {
        // Returns without adding a unit when the per-level count at 264140 has reached 500, the
        // number of slots on a level.
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x;
        *(short*)(unit + 20) = y;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 52) = a;
        *(short*)(unit + 54) = ma;
        *(short*)(unit + 44) = r1;
        *(short*)(unit + 46) = r2;
        *(short*)(unit + 28) = s1;
        *(short*)(unit + 30) = s2;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
        *(short*)(unit + 36) = m_a;
        *(short*)(unit + 38) = m_ma;
    }

    /// <summary>
    /// Builds fd_pt gradients of gra_pt brushes each, one CreateBrushGradient call per gradient.
    /// Gradient i runs from a color between c1 and c3 to a color between c2 and c4, both taken at
    /// position i of fd_pt. This forms a grid of brushes. When the slots after the first free one
    /// are empty, they fill in order. For gra_pt = 4 and fd_pt = 3, row r and column k land at
    /// first + r*4 + k.
    /// </summary>
    public static unsafe short CreateBrushSet(Ce_industry* engine, int gra_pt, int fd_pt, uint c1, uint c2, uint c3, uint c4)
    {
        short first = Module.FindFreeBrush(engine);
        int red1 = (byte)c1;
        int green1 = (byte)((ushort)c1 >> 8);
        int blue1 = (byte)(c1 >> 16);
        int red2 = (byte)c2;
        int green2 = (byte)((ushort)c2 >> 8);
        int blue2 = (byte)(c2 >> 16);
        int red3 = (byte)c3;
        int green3 = (byte)((ushort)c3 >> 8);
        int blue3 = (byte)(c3 >> 16);
        int red4 = (byte)c4;
        int green4 = (byte)((ushort)c4 >> 8);
        int blue4 = (byte)(c4 >> 16);
        for (int step = 0; step < fd_pt; step++)
        {
            int fromRed, fromGreen, fromBlue, toRed, toGreen, toBlue;
            // With one gradient, the run is simply c1 to c2, which avoids a division by fd_pt - 1
            // = 0.
            if (fd_pt > 1)
            {
                fromRed = red1 + (red3 - red1) * step / (fd_pt - 1);
                fromGreen = green1 + (green3 - green1) * step / (fd_pt - 1);
                fromBlue = blue1 + (blue3 - blue1) * step / (fd_pt - 1);
                toRed = red2 + (red4 - red2) * step / (fd_pt - 1);
                toGreen = green2 + (green4 - green2) * step / (fd_pt - 1);
                toBlue = blue2 + (blue4 - blue2) * step / (fd_pt - 1);
            }
            else
            {
                fromRed = red1;
                fromGreen = green1;
                fromBlue = blue1;
                toRed = red2;
                toGreen = green2;
                toBlue = blue2;
            }
            // Each call looks up the first free brush again, so the rows stay next to each other
            // only while the slots after the first free one are empty. The returned index is the
            // first one found before the loop.
            Module.CreateBrushGradient(engine, gra_pt, (uint)(byte)fromRed | (uint)(byte)fromGreen << 8 | (uint)(byte)fromBlue << 16, (uint)(byte)toRed | (uint)(byte)toGreen << 8 | (uint)(byte)toBlue << 16);
        }
        return first;
    }

    /// <summary>
    /// Selects into *hdc the pen or brush that a color pattern names, for pass number pass.
    /// Patterns are 16-byte records at 254988 with a type at +0, a base index at +2, a row stride
    /// at +4 and a row count at +6. The entry used is base + pass + (int)(rows * ratio) * stride,
    /// where ratio is the float at 267072. With base 10, pass 1, rows 4, ratio 0.5 and stride 8,
    /// that is entry 10 + 1 + 2*8 = 27.
    /// </summary>
    public static unsafe void SelectColorPattern(Ce_industry* engine, HDC__** hdc, short c_paturn, short c, short mc, short pass)
    {
        nint pattern = (nint)engine + 254988 + c_paturn * 16;
        // Type 0 uses the pen table at 2636 and any other type uses the brush table at 308. Before
        // that, it selects a stock object by a fixed index, and the other kind of object stays
        // selected as that stock object.
        if (*(short*)pattern == 0)
        {
            Module.SelectObject(*hdc, Module.GetStockObject(5));
            Module.SelectObject(*hdc, (void*)*(int*)((nint)engine + 2636 + (*(short*)(pattern + 2) + pass + (int)(*(short*)(pattern + 6) * *(float*)((nint)engine + 267072)) * *(short*)(pattern + 4)) * 8));
        }
        else
        {
            Module.SelectObject(*hdc, Module.GetStockObject(8));
            Module.SelectObject(*hdc, (void*)*(int*)((nint)engine + 308 + (*(short*)(pattern + 2) + pass + (int)(*(short*)(pattern + 6) * *(float*)((nint)engine + 267072)) * *(short*)(pattern + 4)) * 8));
        }
    }

    /// <summary>
    /// Stores the clip rectangle at 288 as left, top, right and bottom. BlendOverlay reads the same
    /// 16 bytes as a tagRECT.
    /// </summary>
    public static unsafe void SetClipRect(Ce_industry* engine, int x1, int y1, int x2, int y2)
    {
        *(int*)((nint)engine + 288) = x1;
        *(int*)((nint)engine + 292) = y1;
        *(int*)((nint)engine + 296) = x2;
        *(int*)((nint)engine + 300) = y2;
    }

    /// <summary>
    /// Builds a pen grid, as CreateBrushSet does for brushes. Each of the fd_pt gradients moves its
    /// start color and width from c1/s1 toward c3/s3 and its end color and width from c2/s2 toward
    /// c4/s4. Each call to CreatePenGradient creates gra_pt pens.
    /// </summary>
    public static unsafe short CreatePenSet(Ce_industry* engine, int gra_pt, int fd_pt, uint c1, int s1, uint c2, int s2, uint c3, int s3, uint c4, int s4)
    {
        int first = Module.FindFreePen(engine);
        int red1 = (byte)c1;
        int green1 = (byte)((ushort)c1 >> 8);
        int blue1 = (byte)(c1 >> 16);
        int red2 = (byte)c2;
        int green2 = (byte)((ushort)c2 >> 8);
        int blue2 = (byte)(c2 >> 16);
        int red3 = (byte)c3;
        int green3 = (byte)((ushort)c3 >> 8);
        int blue3 = (byte)(c3 >> 16);
        int red4 = (byte)c4;
        int green4 = (byte)((ushort)c4 >> 8);
        int blue4 = (byte)(c4 >> 16);
        for (int step = 0; step < fd_pt; step++)
        {
            int fromRed, fromGreen, fromBlue, fromSize, toRed, toGreen, toBlue, toSize;
            if (fd_pt > 1)
            {
                fromRed = red1 + (red3 - red1) * step / (fd_pt - 1);
                fromGreen = green1 + (green3 - green1) * step / (fd_pt - 1);
                fromBlue = blue1 + (blue3 - blue1) * step / (fd_pt - 1);
                fromSize = s1 + (s3 - s1) * step / (fd_pt - 1);
                toRed = red2 + (red4 - red2) * step / (fd_pt - 1);
                toGreen = green2 + (green4 - green2) * step / (fd_pt - 1);
                toBlue = blue2 + (blue4 - blue2) * step / (fd_pt - 1);
                toSize = s2 + (s4 - s2) * step / (fd_pt - 1);
            }
            else
            {
                fromRed = red1;
                fromGreen = green1;
                fromBlue = blue1;
                fromSize = s1;
                toRed = red2;
                toGreen = green2;
                toBlue = blue2;
                toSize = s2;
            }
            Module.CreatePenGradient(engine, gra_pt, fromSize, toSize, (uint)(byte)fromRed | (uint)(byte)fromGreen << 8 | (uint)(byte)fromBlue << 16, (uint)(byte)toRed | (uint)(byte)toGreen << 8 | (uint)(byte)toBlue << 16);
        }
        return (short)first;
    }

    /// <summary>
    /// Stores the clip rectangle first and then creates work surfaces of the same size, so both
    /// always describe one rectangle.
    /// </summary>
    public static unsafe void InitializeSurface(Ce_industry* engine, HDC__** hdc, int x1, int y1, int x2, int y2)
    {
        Module.SetClipRect(engine, x1, y1, x2, y2);
        Module.CreateWorkSurfaces(engine, hdc, x1, y1, x2, y2);
    }

    /// <summary>
    /// Returns the first brush slot whose flag byte is 0. The scan has no upper bound, so it stops
    /// only at a zero flag. ClearBrushesAndPens resets the first 256 flags.
    /// </summary>
    public static unsafe short FindFreeBrush(Ce_industry* engine)
    {
        int index = 0;
        while (*(sbyte*)((nint)engine + 308 + index * 8 + 4) != 0)
        {
            index = index + 1;
        }
        return (short)index;
    }

    /// <summary>
    /// Does the same as FindFreeBrush for the pen table. There, the flag byte is the stored width,
    /// which is at least 1 for every pen that was created.
    /// </summary>
    public static unsafe short FindFreePen(Ce_industry* engine)
    {
        int index = 0;
        while (*(sbyte*)((nint)engine + 2636 + index * 8 + 4) != 0)
        {
            index = index + 1;
        }
        return (short)index;
    }

    /// <summary>
    /// Makes all 3500 units on levels 0 to 6 inactive and resets each per-level count at 264140.
    /// With start and end both 0, no clock of 0 or more satisfies start &lt;= clock &lt; end.
    /// </summary>
    public static unsafe void ClearAllUnits(Ce_industry* engine)
    {
        for (int level = 0; level <= 6; level++)
        {
            for (int index = 0; index < 500; index++)
            {
                *(int*)((nint)engine + 16988 + level * 34000 + index * 68 + 4) = 0;
                *(int*)((nint)engine + 16988 + level * 34000 + index * 68 + 8) = 0;
            }
            *(int*)((nint)engine + 264140 + level * 4) = 0;
        }
    }

    /// <summary>
    /// Resets only the marker fields: the byte at +14 of the 256 color-pattern records and the
    /// first short of the 128 records of 32 bytes at 259404. The other fields keep their old
    /// values.
    /// </summary>
    public static unsafe void ClearPatterns(Ce_industry* engine)
    {
        for (int index = 0; index < 256; index++)
        {
            *(sbyte*)((nint)engine + 254988 + index * 16 + 14) = 0;
        }
        for (int index = 0; index < 128; index++)
        {
            *(short*)((nint)engine + 259404 + index * 32) = 0;
        }
    }

    /// <summary>
    /// Clears only the flag bytes of 256 pen and 256 brush slots, which makes those slots free for
    /// FindFreePen and FindFreeBrush. The stored handles stay in place until new ones overwrite
    /// them.
    /// </summary>
    public static unsafe void ClearBrushesAndPens(Ce_industry* engine)
    {
        for (int index = 0; index < 256; index++)
        {
            *(sbyte*)((nint)engine + 2636 + index * 8 + 4) = 0;
        }
        for (int index = 0; index < 256; index++)
        {
            *(sbyte*)((nint)engine + 308 + index * 8 + 4) = 0;
        }
    }

    /// <summary>
    /// Returns the width of the pen a unit would use at the current clock, or 0 when its color
    /// pattern has type 1. The entry is base + rows * elapsed / duration * stride, where elapsed is
    /// clock - start. The current level comes from 267022, which DrawLevels sets.
    /// </summary>
    public static unsafe short GetUnitPenSize(Ce_industry* engine, Ce_industry.Cunit* z_unit)
    {
        int size;
        nint pattern = (nint)engine + 254988 + *(short*)((nint)z_unit + 64) * 16;
        if (*(short*)pattern == 1)
        {
            size = 0;
        }
        else
        {
            // (end - start) - (end - clock) is the elapsed ticks. With rows 3, elapsed 5 and
            // duration 10, integer math gives 15/10 = 1, so the width byte of entry base + stride
            // is read. Unlike SelectColorPattern, the pass is not added here.
            size = *(sbyte*)((nint)engine + 2636 + (*(short*)(pattern + 2) + *(short*)(pattern + 6) * (*(int*)((nint)z_unit + 8) - *(int*)((nint)z_unit + 4) - (*(int*)((nint)z_unit + 8) - *(int*)((nint)engine + 267024 + *(short*)((nint)engine + 267022) * 4))) / (*(int*)((nint)z_unit + 8) - *(int*)((nint)z_unit + 4)) * *(short*)(pattern + 4)) * 8 + 4);
        }

        return (short)size;
    }

    /// <summary>
    /// Adds a single-point unit with every value field set: s3/s4 at +32/+34 and m_a/m_ma at
    /// +36/+38, beside the AddUnit fields. It does not check the level count and returns the slot
    /// index.
    /// </summary>
    public static unsafe short AddUnitFull(Ce_industry* engine, short b_paturn, short x, short y, short mx, short my, short a, short ma, short r1, short r2, short m_a, short m_ma, short s1, short s2, short s3, short s4, short c_paturn, short count, short wait, short level)
    {
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x;
        *(short*)(unit + 20) = y;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 52) = a;
        *(short*)(unit + 54) = ma;
        *(short*)(unit + 44) = r1;
        *(short*)(unit + 46) = r2;
        *(short*)(unit + 28) = s1;
        *(short*)(unit + 30) = s2;
        *(short*)(unit + 32) = s3;
        *(short*)(unit + 34) = s4;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = count + *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(short*)(unit + 36) = m_a;
        *(short*)(unit + 38) = m_ma;
        return index;
    }

    /// <summary>
    /// Does the same as AddUnitFull, but returns early on a full level and stores a random value
    /// from 0 to 127 at +40. rand() is never negative, so % 128 stays in that range.
    /// </summary>
    public static unsafe void AddUnitFullRandom(Ce_industry* engine, short b_paturn, short x, short y, short mx, short my, short a, short ma, short r1, short r2, short m_a, short m_ma, short s1, short s2, short s3, short s4, short c_paturn, short count, short wait, short level)
    {
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x;
        *(short*)(unit + 20) = y;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 52) = a;
        *(short*)(unit + 54) = ma;
        *(short*)(unit + 44) = r1;
        *(short*)(unit + 46) = r2;
        *(short*)(unit + 28) = s1;
        *(short*)(unit + 30) = s2;
        *(short*)(unit + 32) = s3;
        *(short*)(unit + 34) = s4;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + count + wait;
        *(short*)(unit + 36) = m_a;
        *(short*)(unit + 38) = m_ma;
        *(short*)(unit + 40) = (short)(Module.rand() % 128);
    }

    /// <summary>
    /// Adds a four-corner unit. Corner x values go to +12..+18 and y values to +20..+26. The
    /// per-corner ax and ay values reuse the fields at +52..+58 and +44..+50, which single-point
    /// units use for a/ma and r1/r2.
    /// </summary>
    public static unsafe void AddQuadUnitWithAngles(Ce_industry* engine, short b_paturn, short x1, short y1, short x2, short y2, short x3, short y3, short x4, short y4, short ax1, short ay1, short ax2, short ay2, short ax3, short ay3, short ax4, short ay4, short mx, short my, short c_paturn, short count, short wait, short level)
    {
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x1;
        *(short*)(unit + 20) = y1;
        *(short*)(unit + 14) = x2;
        *(short*)(unit + 22) = y2;
        *(short*)(unit + 16) = x3;
        *(short*)(unit + 24) = y3;
        *(short*)(unit + 18) = x4;
        *(short*)(unit + 26) = y4;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 52) = ax1;
        *(short*)(unit + 44) = ay1;
        *(short*)(unit + 54) = ax2;
        *(short*)(unit + 46) = ay2;
        *(short*)(unit + 56) = ax3;
        *(short*)(unit + 48) = ay3;
        *(short*)(unit + 58) = ax4;
        *(short*)(unit + 50) = ay4;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
    }

    /// <summary>
    /// Adds a four-corner unit with only its corners, motion and color pattern set. All other
    /// fields keep whatever the slot held before.
    /// </summary>
    public static unsafe void AddQuadUnit(Ce_industry* engine, short b_paturn, short x1, short y1, short x2, short y2, short x3, short y3, short x4, short y4, short mx, short my, short c_paturn, short count, short wait, short level)
    {
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x1;
        *(short*)(unit + 20) = y1;
        *(short*)(unit + 14) = x2;
        *(short*)(unit + 22) = y2;
        *(short*)(unit + 16) = x3;
        *(short*)(unit + 24) = y3;
        *(short*)(unit + 18) = x4;
        *(short*)(unit + 26) = y4;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
    }

    /// <summary>
    /// Does the same as AddQuadUnit and also stores a random value from 0 to 127 at +40.
    /// </summary>
    public static unsafe void AddQuadUnitRandom(Ce_industry* engine, short b_paturn, short x1, short y1, short x2, short y2, short x3, short y3, short x4, short y4, short mx, short my, short c_paturn, short count, short wait, short level)
    {
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x1;
        *(short*)(unit + 20) = y1;
        *(short*)(unit + 14) = x2;
        *(short*)(unit + 22) = y2;
        *(short*)(unit + 16) = x3;
        *(short*)(unit + 24) = y3;
        *(short*)(unit + 18) = x4;
        *(short*)(unit + 26) = y4;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
        *(short*)(unit + 40) = (short)(Module.rand() % 128);
    }

    /// <summary>
    /// Adds a four-corner unit with polar values for each corner: the angle at +52..+58, its change
    /// at +36..+42, the radius at +44..+50 and the radius change at +28..+34. These share fields
    /// that other unit kinds use for other purposes.
    /// </summary>
    public static unsafe void AddPolarQuadUnit(Ce_industry* engine, short b_paturn, short x1, short y1, short a1, short ma1, short r1, short ar1, short x2, short y2, short a2, short ma2, short r2, short ar2, short x3, short y3, short a3, short ma3, short r3, short ar3, short x4, short y4, short a4, short ma4, short r4, short ar4, short mx, short my, short c_paturn, short count, short wait, short level)
    {
        if (*(int*)((nint)engine + 264140 + level * 4) >= 500)
        {
            return;
        }
        short index = Module.FindFreeUnit(engine, level);
        nint unit = (nint)engine + 16988 + level * 34000 + index * 68;
        *(short*)unit = b_paturn;
        *(short*)(unit + 12) = x1;
        *(short*)(unit + 20) = y1;
        *(short*)(unit + 52) = a1;
        *(short*)(unit + 36) = ma1;
        *(short*)(unit + 44) = r1;
        *(short*)(unit + 28) = ar1;
        *(short*)(unit + 14) = x2;
        *(short*)(unit + 22) = y2;
        *(short*)(unit + 54) = a2;
        *(short*)(unit + 38) = ma2;
        *(short*)(unit + 46) = r2;
        *(short*)(unit + 30) = ar2;
        *(short*)(unit + 16) = x3;
        *(short*)(unit + 24) = y3;
        *(short*)(unit + 56) = a3;
        *(short*)(unit + 40) = ma3;
        *(short*)(unit + 48) = r3;
        *(short*)(unit + 32) = ar3;
        *(short*)(unit + 18) = x4;
        *(short*)(unit + 26) = y4;
        *(short*)(unit + 58) = a4;
        *(short*)(unit + 42) = ma4;
        *(short*)(unit + 50) = r4;
        *(short*)(unit + 34) = ar4;
        *(short*)(unit + 64) = c_paturn;
        *(int*)(unit + 4) = *(int*)((nint)engine + 267024 + level * 4) + wait;
        *(int*)(unit + 8) = *(int*)((nint)engine + 267024 + level * 4) + wait + count;
        *(short*)(unit + 60) = mx;
        *(short*)(unit + 62) = my;
    }

    /// <summary>
    /// Zeroes the unit-shaped template record at 264176. It follows the unit layout: pattern at +0,
    /// ticks at +4/+8, corners from +12 to +58, motion at +60/+62 and the color pattern at +64.
    /// CreateUnitsFromPreset fills this record before each unit is added.
    /// </summary>
    public static unsafe void ClearUnitTemplate(Ce_industry* engine)
    {
        for (int corner = 0; corner < 4; corner++)
        {
            *(short*)((nint)engine + 264228 + corner * 2) = 0;
            *(short*)((nint)engine + 264220 + corner * 2) = 0;
            *(short*)((nint)engine + 264204 + corner * 2) = 0;
            *(short*)((nint)engine + 264212 + corner * 2) = 0;
            *(short*)((nint)engine + 264188 + corner * 2) = 0;
            *(short*)((nint)engine + 264196 + corner * 2) = 0;
        }
        *(short*)((nint)engine + 264176) = 0;
        *(short*)((nint)engine + 264240) = 0;
        *(int*)((nint)engine + 264180) = 0;
        *(int*)((nint)engine + 264184) = 0;
        *(short*)((nint)engine + 264236) = 0;
        *(short*)((nint)engine + 264238) = 0;
    }

    /// <summary>
    /// Zeroes preset number pointa. A preset is 204 bytes at 264244 + pointa*204, made of three
    /// unit-shaped parts of 68 bytes.
    /// </summary>
    public static unsafe void ClearUnitPreset(Ce_industry* engine, int pointa)
    {
        for (int part = 0; part < 3; part++)
        {
            // The parts are the base values (+0), the total change across a run (+68) and the
            // random ranges (+136). CreateUnitsFromPreset combines them field by field.
            nint entry = (nint)engine + 264244 + pointa * 204 + part * 68;
            for (int corner = 0; corner < 4; corner++)
            {
                *(short*)(entry + 52 + corner * 2) = 0;
                *(short*)(entry + 44 + corner * 2) = 0;
                *(short*)(entry + 28 + corner * 2) = 0;
                *(short*)(entry + 36 + corner * 2) = 0;
                *(short*)(entry + 12 + corner * 2) = 0;
                *(short*)(entry + 20 + corner * 2) = 0;
            }
            *(short*)entry = 0;
            *(short*)(entry + 64) = 0;
            *(int*)(entry + 4) = 0;
            *(int*)(entry + 8) = 0;
            *(short*)(entry + 60) = 0;
            *(short*)(entry + 62) = 0;
        }
    }

    /// <summary>
    /// Creates units numbered 1 to units from one preset. Each template field is base + rand() %
    /// (range + 1) + change * n / units. With base x 100, change 60, range 0 and units 3, the x
    /// values are 120, 140 and 160. The first unit is already one step past the base and the last
    /// one reaches base + change. When units is 0 or less, no unit is made and nothing is divided.
    /// </summary>
    public static unsafe void CreateUnitsFromPreset(Ce_industry* engine, int pointa, int units, int create_level)
    {
        // The template is cleared once, and every field it clears is written again on each pass
        // below.
        Module.ClearUnitTemplate(engine);
        nint preset = (nint)engine + 264244 + pointa * 204;
        for (int unit = 1; unit <= units; unit++)
        {
            for (int corner = 0; corner < 4; corner++)
            {
                *(short*)((nint)engine + 264228 + corner * 2) = (short)(*(short*)(preset + 52 + corner * 2) + Module.rand() % (*(short*)(preset + 188 + corner * 2) + 1) + *(short*)(preset + 120 + corner * 2) * unit / units);
                *(short*)((nint)engine + 264220 + corner * 2) = (short)(*(short*)(preset + 44 + corner * 2) + Module.rand() % (*(short*)(preset + 180 + corner * 2) + 1) + *(short*)(preset + 112 + corner * 2) * unit / units);
                *(short*)((nint)engine + 264204 + corner * 2) = (short)(*(short*)(preset + 28 + corner * 2) + Module.rand() % (*(short*)(preset + 164 + corner * 2) + 1) + *(short*)(preset + 96 + corner * 2) * unit / units);
                *(short*)((nint)engine + 264212 + corner * 2) = (short)(*(short*)(preset + 36 + corner * 2) + Module.rand() % (*(short*)(preset + 172 + corner * 2) + 1) + *(short*)(preset + 104 + corner * 2) * unit / units);
                *(short*)((nint)engine + 264188 + corner * 2) = (short)(*(short*)(preset + 12 + corner * 2) + Module.rand() % (*(short*)(preset + 148 + corner * 2) + 1) + *(short*)(preset + 80 + corner * 2) * unit / units);
                *(short*)((nint)engine + 264196 + corner * 2) = (short)(*(short*)(preset + 20 + corner * 2) + Module.rand() % (*(short*)(preset + 156 + corner * 2) + 1) + *(short*)(preset + 88 + corner * 2) * unit / units);
            }
            *(short*)((nint)engine + 264176) = (short)(*(short*)preset + Module.rand() % (*(short*)(preset + 136) + 1) + *(short*)(preset + 68) * unit / units);
            *(short*)((nint)engine + 264240) = (short)(*(short*)(preset + 64) + Module.rand() % (*(short*)(preset + 200) + 1) + *(short*)(preset + 132) * unit / units);
            *(int*)((nint)engine + 264180) = *(int*)(preset + 4) + Module.rand() % (*(int*)(preset + 140) + 1) + *(int*)(preset + 72) * unit / units;
            *(int*)((nint)engine + 264184) = *(int*)(preset + 8) + Module.rand() % (*(int*)(preset + 144) + 1) + *(int*)(preset + 76) * unit / units;
            *(short*)((nint)engine + 264236) = (short)(*(short*)(preset + 60) + Module.rand() % (*(short*)(preset + 196) + 1) + *(short*)(preset + 128) * unit / units);
            *(short*)((nint)engine + 264238) = (short)(*(short*)(preset + 62) + Module.rand() % (*(short*)(preset + 198) + 1) + *(short*)(preset + 130) * unit / units);
            // AddUnitFromTemplate adds the filled template as a unit on create_level.
            Module.AddUnitFromTemplate(engine, create_level);
        }
    }

    /// <summary>
    /// Does what CreateBrushGradient does, but writes from slot pointa, which the caller picks,
    /// instead of searching for a free slot. It returns nothing.
    /// </summary>
    public static unsafe void SetBrushGradient(Ce_industry* engine, int pointa, int count, uint c1, uint c2)
    {
        int first = pointa;
        if (count == 1)
        {
            *(int*)((nint)engine + 308 + first * 8) = (int)Module.CreateSolidBrush(c1);
            *(sbyte*)((nint)engine + 308 + first * 8 + 4) = 99;
        }
        else
        {
            short red1 = (byte)c1;
            short green1 = (byte)((ushort)c1 >> 8);
            short blue1 = (byte)(c1 >> 16);
            short red2 = (byte)c2;
            short green2 = (byte)((ushort)c2 >> 8);
            short blue2 = (byte)(c2 >> 16);
            for (int step = 0; step < count; step++)
            {
                *(int*)((nint)engine + 308 + (step + first) * 8) = (int)Module.CreateSolidBrush((uint)(byte)(red1 + (red2 - red1) * step / (count - 1)) | (uint)(byte)(green1 + (green2 - green1) * step / (count - 1)) << 8 | (uint)(byte)(blue1 + (blue2 - blue1) * step / (count - 1)) << 16);
                *(sbyte*)((nint)engine + 308 + (step + first) * 8 + 4) = 99;
            }
        }
    }

    /// <summary>
    /// Does what CreatePenGradient does, starting at the caller's slot pointa. Each width byte
    /// still marks its slot as used.
    /// </summary>
    public static unsafe void SetPenGradient(Ce_industry* engine, int pointa, int count, uint c1, int size_1, uint c2, int size_2)
    {
        int first = pointa;
        int red1 = (byte)c1;
        int green1 = (byte)((ushort)c1 >> 8);
        int blue1 = (byte)(c1 >> 16);
        int red2 = (byte)c2;
        int green2 = (byte)((ushort)c2 >> 8);
        int blue2 = (byte)(c2 >> 16);
        if (count == 1)
        {
            *(int*)((nint)engine + 2636 + first * 8) = (int)Module.CreatePen(0, size_1, (uint)red1 | (uint)green1 << 8 | (uint)blue1 << 16);
            *(sbyte*)((nint)engine + 2636 + first * 8 + 4) = (sbyte)System.Math.Max(size_1, 1);
        }
        else
        {
            for (int step = 0; step < count; step++)
            {
                *(int*)((nint)engine + 2636 + (step + first) * 8) = (int)Module.CreatePen(0, size_1 + (size_2 - size_1) * step / (count - 1), (uint)(byte)(red1 + (red2 - red1) * step / (count - 1)) | (uint)(byte)(green1 + (green2 - green1) * step / (count - 1)) << 8 | (uint)(byte)(blue1 + (blue2 - blue1) * step / (count - 1)) << 16);
                *(sbyte*)((nint)engine + 2636 + (step + first) * 8 + 4) = (sbyte)System.Math.Max(size_1 + (size_2 - size_1) * step / count, 1);
            }
        }
    }

    /// <summary>
    /// Stores the shake length twice: 267018 is the countdown that AdvanceLevels lowers on level 0,
    /// and 267016 keeps the starting value. renge goes to 267020.
    /// </summary>
    public static unsafe void SetShake(Ce_industry* engine, short count, short renge)
    {
        *(short*)((nint)engine + 267018) = count;
        *(short*)((nint)engine + 267016) = count;
        *(short*)((nint)engine + 267020) = renge;
    }

    /// <summary>
    /// Sets the number of drawing passes that DrawLevels uses for this level; 0 or less means one
    /// pass.
    /// </summary>
    public static unsafe void SetAfterimageCount(Ce_industry* engine, short level, short gra_pt)
    {
        *(short*)((nint)engine + 272 + level * 2) = gra_pt;
    }

    /// <summary>
    /// Looks for a reusable unit slot with a cursor that rotates per level and is stored at 267052
    /// + level*2. A slot is free once its end tick is below the level clock. The cursor stays on
    /// the slot it returns. The next search then starts there and moves past it, because the new
    /// unit's end tick is not below the clock.
    /// </summary>
    public static unsafe short FindFreeUnit(Ce_industry* engine, short level)
    {
        short remaining = 499;
        nint cursor = (nint)engine + 267052 + level * 2;
        // The cursor moves at most 499 times. When every slot it reaches is still in use, it
        // returns the slot it stopped on, and the caller overwrites that unit.
        while (*(int*)((nint)engine + 16988 + level * 34000 + *(short*)cursor * 68 + 8) >= *(int*)((nint)engine + 267024 + level * 4) && remaining > 0)
        {
            *(short*)cursor = (short)(*(short*)cursor + 1);
            // Wraps the cursor at 500, the number of slots per level.
            if (*(short*)cursor >= 500)
            {
                *(short*)cursor = 0;
            }
            remaining = (short)(remaining - 1);
        }

        return *(short*)cursor;
    }

    /// <summary>
    /// Adds one tick to the clocks of levels l1 to l2. While level 0 is advanced, the shake
    /// countdown at 267018 also drops by 1 and stops at 0.
    /// </summary>
    public static unsafe void AdvanceLevels(Ce_industry* engine, short l1, short l2)
    {
        for (short level = l1; level <= l2; level++)
        {
            if (level == 0)
            {
                *(short*)((nint)engine + 267018) = (short)(*(short*)((nint)engine + 267018) - (*(short*)((nint)engine + 267018) > 0 ? 1 : 0));
            }
            *(int*)((nint)engine + 267024 + level * 4) = *(int*)((nint)engine + 267024 + level * 4) + 1;
        }
    }

    /// <summary>
    /// Has an empty body, so calling it changes no state.
    /// </summary>
    public static unsafe void DrawRegion(Ce_industry* engine, HDC__** hdc, short x1, short y1, short x2, short y2)
    {
    }

    /// <summary>
    /// Tints the rectangle at 266284 on *hdc through the two work DCs. alpha_p chooses one brush
    /// from each 32-entry table at +16 and +144, so it must be between 0 and 31. Nothing is drawn
    /// unless the rectangle overlaps the clip rectangle at 288. If a dirty map is attached, the
    /// rectangle is marked dirty afterwards.
    /// </summary>
    public static unsafe void BlendOverlay(Ce_industry* engine, HDC__** hdc, short alpha_p)
    {
        if (Module.RectsOverlap(engine, *(tagRECT*)((nint)engine + 266284), *(tagRECT*)((nint)engine + 288)) == 0)
        {
            return;
        }
        HDC__* workDc = (HDC__*)*(int*)((nint)engine + 8);
        HDC__* maskDc = (HDC__*)*(int*)((nint)engine + 4);
        int left = *(int*)((nint)engine + 266284);
        int top = *(int*)((nint)engine + 266288);
        int right = *(int*)((nint)engine + 266292);
        int bottom = *(int*)((nint)engine + 266296);
        // The first fill uses the brush from the +16 table. The fill goes one pixel past the width
        // and height that the blits use.
        Module.SelectObject(workDc, (void*)*(int*)((nint)engine + 16 + alpha_p * 4));
        Module.SelectObject(workDc, Module.GetStockObject(8));
        Module.Rectangle(workDc, 0, 0, right - left + 1, bottom - top + 1);
        // Combines the filled work DC into *hdc at the rectangle's position with a fixed raster
        // code.
        Module.BitBlt(*hdc, left, top, right - left, bottom - top, workDc, 0, 0, 15597702);
        // The second fill uses the brush from the +144 table. It goes through the mask DC and is
        // then combined into *hdc with a different raster code.
        Module.SelectObject(workDc, (void*)*(int*)((nint)engine + 144 + alpha_p * 4));
        Module.Rectangle(workDc, 0, 0, right - left + 1, bottom - top + 1);
        Module.BitBlt(maskDc, 0, 0, right - left, bottom - top, workDc, 0, 0, 15597702);
        Module.BitBlt(*hdc, left, top, right - left, bottom - top, maskDc, 0, 0, 8913094);
        // AttachDirtyMap sets the flag at 267084 and the map pointer at 267080. The blended area
        // is then recorded so the dirty-map copy routines include it.
        if (*(byte*)((nint)engine + 267084) != 0)
        {
            Module.MarkDirty((Cj_industry*)*(int*)((nint)engine + 267080), left, top, right, bottom);
        }
    }

    /// <summary>
    /// Sets only the end tick of every unit on all seven levels to 0. That stops drawing and frees
    /// the slots for FindFreeUnit. Start ticks and the counts at 264140 stay as they are, unlike in
    /// ClearAllUnits.
    /// </summary>
    public static unsafe void ExpireAllUnits(Ce_industry* engine)
    {
        for (int level = 0; level <= 6; level++)
        {
            for (short index = 0; index < 500; index++)
            {
                *(int*)((nint)engine + 16988 + level * 34000 + index * 68 + 8) = 0;
            }
        }
    }

    /// <summary>
    /// Links a dirty map to the engine, after which BlendOverlay marks the areas it changes.
    /// </summary>
    public static unsafe void AttachDirtyMap(Ce_industry* engine, Cj_industry* j_industry)
    {
        *(sbyte*)((nint)engine + 267084) = 1;
        *(int*)((nint)engine + 267080) = (int)j_industry;
    }

    /// <summary>
    /// Has an empty body, so calling it changes no state.
    /// </summary>
    public static unsafe void ReleaseObjects(Cf_industry* objects)
    {
    }

    /// <summary>
    /// Sets objects nom1 to nom2, inclusive, with x, y and angle values stepping linearly from the
    /// first set of values to the second. With nom1 10, nom2 12 and sx 0 to 100, the three objects
    /// get x 0, 50 and 100.
    /// </summary>
    public static unsafe void SetObjectRange(Cf_industry* objects, short nom1, short nom2, short sx1, short sx2, short sy1, short sy2, short sa1, short sa2)
    {
        short span = (short)(nom2 - nom1);
        // A divisor of 1 when span is 0 lets a single object take the start values without
        // dividing by zero. A negative span makes the loop skip.
        int parts = span > 0 ? span : 1;
        for (short step = 0; step <= span; step++)
        {
            Module.SetObject(objects, (short)(nom1 + step), (short)((sx2 - sx1) * step / parts + sx1), (short)((sy2 - sy1) * step / parts + sy1), (short)((sa2 - sa1) * step / parts + sa1));
        }
    }

    /// <summary>
    /// Returns the first of the 164-byte object records at 1584 whose byte at +32 is not 1. The
    /// scan has no upper bound.
    /// </summary>
    public static unsafe short FindFreeObject(Cf_industry* objects)
    {
        short index = 0;
        while (*(byte*)((nint)objects + 1584 + index * 164 + 32) == 1)
        {
            index = (short)(index + 1);
        }

        return index;
    }

    /// <summary>
    /// Resets the enumeration cursor at 49776, so that NextObject starts again from record 0.
    /// </summary>
    public static unsafe void ResetObjectCursor(Cf_industry* objects)
    {
        *(short*)((nint)objects + 49776) = 0;
    }

    /// <summary>
    /// Moves the object cursor forward to the next active record (byte +32 equal to 1) that matches
    /// both level filters. A filter of 0 matches any value. It writes the record index, moves the
    /// cursor past it and returns true. Once the cursor reaches 256, it writes 0 and returns false.
    /// Index 0 is also a valid result, so only the return value tells the cases apart. The cursor
    /// stays at 256 until ResetObjectCursor.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool NextObject(Cf_industry* objects, short* unit_pointa, byte lv1, byte lv2)
    {
        int found;
        nint cursor = (nint)objects + 49776;
        while (true)
        {
            if (*(short*)cursor >= 256)
            {
                *unit_pointa = 0;
                found = 0;
                break;
            }
            nint entry = (nint)objects + 1584 + *(short*)cursor * 164;
            if (*(byte*)(entry + 32) == 1
                && (lv1 == 0 || lv1 == *(sbyte*)(entry + 33))
                && (lv2 == 0 || lv2 == *(sbyte*)(entry + 34)))
            {
                *unit_pointa = *(short*)cursor;
                *(short*)cursor = (short)(*(short*)cursor + 1);
                found = 1;
                break;
            }
            *(short*)cursor = (short)(*(short*)cursor + 1);
        }
        return found != 0;
    }

    /// <summary>
    /// Interpolates from p2 (count 0) to p1 (count equal to count_max) by curve type. A count_max
    /// of 0 becomes 1 and a negative count becomes 0. A count above count_max is not limited, so
    /// types 3 and 4 need count &lt;= count_max to keep the curve index between 0 and 512.
    /// </summary>
    public static unsafe short InterpolateObjectValue(Cf_industry* objects, short p1, short p2, short count, short count_max, sbyte type)
    {
        if (count_max == 0)
        {
            count_max = 1;
        }
        if (count < 0)
        {
            count = 0;
        }
        short result;
        switch (type)
        {
            case 0:
                result = p1;
                break;
            case 1:
                // Linear: p1 100, p2 0, count 3 and count_max 4 give 300/4 + 0 = 75.
                result = (short)((p1 - p2) * count / count_max + p2);
                break;
            case 2:
                // Type 2 is V-shaped: count 0 and count count_max both give p1, and the midpoint
                // gives p2. For count_max 10, counts 0, 5 and 10 give p1, p2 and p1.
                if (count * 2 > count_max)
                {
                    result = (short)((p1 - p2) * (count * 2 - count_max) / count_max + p2);
                }
                else
                {
                    result = (short)((p1 - p2) * (count_max - count * 2) / count_max + p2);
                }
                break;
            case 3:
                // Reads the float curve at offset 47704 of the object block with index
                // count*512/count_max.
                result = (short)(int)(*(float*)((nint)objects + 47704 + count * 512 / count_max * 4) * (p1 - p2) + p2);
                break;
            case 4:
                // Mirrors type 3: the curve is read at (count_max - count)*512/count_max and
                // scaled from p1 toward p2.
                result = (short)(int)(*(float*)((nint)objects + 47704 + (count_max - count) * 512 / count_max * 4) * (p2 - p1) + p1);
                break;
            default:
                result = 0;
                break;
        }

        return result;
    }

    /// <summary>
    /// Sets the flag at 43572 and stores the map pointer at 43568. The pointer is kept as a 32-bit
    /// int.
    /// </summary>
    public static unsafe void AttachObjectDirtyMap(Cf_industry* objects, Cj_industry* j_industry)
    {
        *(sbyte*)((nint)objects + 43572) = 1;
        *(int*)((nint)objects + 43568) = (int)j_industry;
    }

    /// <summary>
    /// Stores the address of the caller's HDC variable rather than the handle itself, so the object
    /// code reads whatever handle that variable holds later.
    /// </summary>
    public static unsafe void SetObjectBufferDC(Cf_industry* objects, HDC__** buffer_dc)
    {
        *(int*)((nint)objects + 49756) = (int)buffer_dc;
    }

    /// <summary>
    /// Sets up a dirty map. Level 0 at 16004 is the level that is copied and level 1 at 16008 is
    /// the level that receives marks. The tile limit is 1200 and the full threshold 1200*85/100 =
    /// 1020, both kept in the map. The map has two grids of 45 by 45 tiles: flags at 16020 for
    /// level 0 and at 18045 for level 1, with 2025 bytes per level.
    /// </summary>
    [SpecialName]
    public static unsafe Cj_industry* ConstructDirtyMap(Cj_industry* map)
    {
        *(int*)((nint)map + 16004) = 0;
        *(int*)((nint)map + 16008) = 1;
        *(int*)((nint)map + 16012) = 1200;
        *(int*)((nint)map + 16016) = *(int*)((nint)map + 16012) * 85 / 100;
        // Tile edges are 16 pixels apart, so column c starts at x = c*16 and the 45 entries reach
        // x = 704. Rows use the same spacing.
        for (int column = 0; column < 45; column++)
        {
            *(int*)((nint)map + 20072 + column * 4) = column * 16;
        }
        for (int row = 0; row < 45; row++)
        {
            *(int*)((nint)map + 20252 + row * 4) = row * 16;
        }

        return map;
    }

    /// <summary>
    /// Has an empty body, so calling it changes no state.
    /// </summary>
    public static unsafe void DestroyDirtyMap(Cj_industry* map)
    {
    }

    /// <summary>
    /// Resets one level: all 2025 tile flags, its mark count at 20432 and its full flag at 20440.
    /// </summary>
    public static unsafe void ClearDirtyLevel(Cj_industry* map, int level)
    {
        for (int column = 0; column < 45; column++)
        {
            for (int row = 0; row < 45; row++)
            {
                *(sbyte*)((nint)map + 16020 + level * 2025 + column * 45 + row) = 0;
            }
        }
        *(int*)((nint)map + 20432 + level * 4) = 0;
        *(sbyte*)((nint)map + 20440 + level) = 0;
    }

    /// <summary>
    /// Copies the changed areas of one level from *in to *out. The output rectangle is x1..x2 by
    /// y1..y2, and the source origin is (x3, y3). A full level copies the whole rectangle in one
    /// BitBlt. Otherwise BuildDirtyRects lists the changed tiles, and each rectangle is copied with
    /// its source moved by x3 - x1 and y3 - y1.
    /// </summary>
    public static unsafe void CopyDirtyRegions(Cj_industry* map, int level, HDC__** @out, int x1, int y1, int x2, int y2, HDC__** @in, int x3, int y3)
    {
        if (*(byte*)((nint)map + 20440 + level) != 0)
        {
            Module.BitBlt(*@out, x1, y1, x2 - x1, y2 - y1, *@in, x3, y3, 13369376);
        }
        else if (Module.BuildDirtyRects(map, level, x1, y1, x2, y2))
        {
            // The rectangle count is kept in the first int of the map and the rectangles start at
            // +4, 16 bytes each. For example, with x1 0 and x3 100, a rectangle with left 32 is
            // read from source x 132.
            for (int index = 0; index < *(int*)map; index++)
            {
                nint rect = (nint)map + 4 + index * 16;
                Module.BitBlt(*@out, *(int*)rect, *(int*)(rect + 4), *(int*)(rect + 8) - *(int*)rect, *(int*)(rect + 12) - *(int*)(rect + 4), *@in, *(int*)rect + x3 - x1, *(int*)(rect + 4) + y3 - y1, 13369376);
            }
        }
    }

    /// <summary>
    /// Works like CopyDirtyRegions but covers the union of both levels. The whole rectangle is
    /// copied when either level is full.
    /// </summary>
    public static unsafe void CopyDirtyRegionsBoth(Cj_industry* map, HDC__** @out, int x1, int y1, int x2, int y2, HDC__** @in, int x3, int y3)
    {
        if (*(byte*)((nint)map + 20440) != 0 || *(byte*)((nint)map + 20441) != 0)
        {
            Module.BitBlt(*@out, x1, y1, x2 - x1, y2 - y1, *@in, x3, y3, 13369376);
        }
        else if (Module.BuildDirtyRectsBoth(map, x1, y1, x2, y2))
        {
            for (int index = 0; index < *(int*)map; index++)
            {
                nint rect = (nint)map + 4 + index * 16;
                Module.BitBlt(*@out, *(int*)rect, *(int*)(rect + 4), *(int*)(rect + 8) - *(int*)rect, *(int*)(rect + 12) - *(int*)(rect + 4), *@in, *(int*)rect + x3 - x1, *(int*)(rect + 4) + y3 - y1, 13369376);
            }
        }
    }

    /// <summary>
    /// Swaps the two levels' roles: the level that was receiving marks becomes the one that is
    /// copied. The new marking level is then cleared. From the start state (copy 0, mark 1), one
    /// swap gives copy 1 and mark 0.
    /// </summary>
    public static unsafe void SwapDirtyLevels(Cj_industry* map)
    {
        *(int*)((nint)map + 16004) = *(int*)((nint)map + 16004) == 0 ? 1 : 0;
        *(int*)((nint)map + 16008) = *(int*)((nint)map + 16008) == 0 ? 1 : 0;
        Module.ClearDirtyLevel(map, *(int*)((nint)map + 16008));
    }

    /// <summary>
    /// Copies the changed areas of the level at 16004, which holds the marks made before the last
    /// SwapDirtyLevels.
    /// </summary>
    public static unsafe void CopyCurrentDirtyRegions(Cj_industry* map, HDC__** @out, int x1, int y1, int x2, int y2, HDC__** @in, int x3, int y3)
    {
        Module.CopyDirtyRegions(map, *(int*)((nint)map + 16004), @out, x1, y1, x2, y2, @in, x3, y3);
    }

    /// <summary>
    /// Turns the marked tiles of one level into rectangles inside x1..x2 by y1..y2 and returns
    /// whether any exist. Negative x1 and y1 are first raised to 0. A full level yields the whole
    /// rectangle as a single entry. Tile indices, including the one after the last column, must
    /// stay below 45 to stay inside the 45-entry tables.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool BuildDirtyRects(Cj_industry* map, int level, int x1, int y1, int x2, int y2)
    {
        int startTile = 0;
        if (x1 < 0)
        {
            x1 = 0;
        }
        if (y1 < 0)
        {
            y1 = 0;
        }
        int result;
        // A full level needs no per-tile scan: the clamped rectangle is the only entry.
        if (*(byte*)((nint)map + 20440 + level) != 0)
        {
            *(int*)((nint)map + 4) = x1;
            *(int*)((nint)map + 8) = y1;
            *(int*)((nint)map + 12) = x2;
            *(int*)((nint)map + 16) = y2;
            *(int*)map = 1;
            result = 1;
        }
        else
        {
            *(int*)map = 0;
            // Covers each tile row that touches y1..y2 + 1. Each row adds its own rectangles, so a
            // dirty block spanning several rows gives one rectangle per row.
            for (int row = y1 / 16; row <= (y2 + 1) / 16; row++)
            {
                int inRun = 0;
                // The row's top and bottom edges are clamped to y1 and y2.
                int top = *(int*)((nint)map + 20252 + row * 4);
                int bottom = (row + 1) * 16;
                if (top < y1)
                {
                    top = y1;
                }
                if (bottom > y2)
                {
                    bottom = y2;
                }
                int column;
                // Joins adjacent dirty columns into a single horizontal run. For x1 0, x2 47 and
                // dirty tiles 1 and 2, the columns scanned are 0 to 3. The run ends at clean
                // column 3 and gives left 16 and right 48.
                for (column = x1 / 16; column <= (x2 + 1) / 16; column++)
                {
                    if (*(byte*)((nint)map + 16020 + level * 2025 + column * 45 + row) == 1)
                    {
                        if (inRun == 0)
                        {
                            inRun = 1;
                            startTile = column;
                        }
                    }
                    else if (inRun == 1)
                    {
                        inRun = 0;
                        // The run ends at the left edge of the first clean column. The new
                        // rectangle is written at the current count, which is then raised by one.
                        nint rect = (nint)map + 4 + *(int*)map * 16;
                        *(int*)rect = *(int*)((nint)map + 20072 + startTile * 4);
                        *(int*)(rect + 8) = *(int*)((nint)map + 20072 + column * 4);
                        *(int*)(rect + 4) = top;
                        *(int*)(rect + 12) = bottom;
                        if (*(int*)rect < x1)
                        {
                            *(int*)rect = x1;
                        }
                        // The right edge may be x2 + 1 but not beyond, because the width is taken
                        // as right - left.
                        if (*(int*)(rect + 8) > x2 + 1)
                        {
                            *(int*)(rect + 8) = x2 + 1;
                        }
                        *(int*)map = *(int*)map + 1;
                    }
                }
                // Closes a run that reaches the last column. Here column is one past that last
                // column, so the right edge is that tile's left edge, which is then clamped to x2
                // + 1.
                if (inRun == 1)
                {
                    nint rect = (nint)map + 4 + *(int*)map * 16;
                    *(int*)rect = *(int*)((nint)map + 20072 + startTile * 4);
                    *(int*)(rect + 8) = *(int*)((nint)map + 20072 + column * 4);
                    *(int*)(rect + 4) = top;
                    *(int*)(rect + 12) = bottom;
                    if (*(int*)rect < x1)
                    {
                        *(int*)rect = x1;
                    }
                    if (*(int*)(rect + 8) > x2 + 1)
                    {
                        *(int*)(rect + 8) = x2 + 1;
                    }
                    *(int*)map = *(int*)map + 1;
                }
            }
            if (*(int*)map == 0)
            {
                result = 0;
            }
            else
            {
                result = 1;
            }
        }
        return result != 0;
    }

    /// <summary>
    /// Does the same as BuildDirtyRects on the union of both levels. A tile counts when either grid
    /// marks it, and the whole rectangle is used when either level is full.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool BuildDirtyRectsBoth(Cj_industry* map, int x1, int y1, int x2, int y2)
    {
        int startTile = 0;
        if (x1 < 0)
        {
            x1 = 0;
        }
        if (y1 < 0)
        {
            y1 = 0;
        }
        int result;
        if (*(byte*)((nint)map + 20440) != 0 || *(byte*)((nint)map + 20441) != 0)
        {
            *(int*)((nint)map + 4) = x1;
            *(int*)((nint)map + 8) = y1;
            *(int*)((nint)map + 12) = x2;
            *(int*)((nint)map + 16) = y2;
            *(int*)map = 1;
            result = 1;
        }
        else
        {
            *(int*)map = 0;
            for (int row = y1 / 16; row <= (y2 + 1) / 16; row++)
            {
                int inRun = 0;
                int top = *(int*)((nint)map + 20252 + row * 4);
                int bottom = (row + 1) * 16;
                if (top < y1)
                {
                    top = y1;
                }
                if (bottom > y2)
                {
                    bottom = y2;
                }
                int column;
                for (column = x1 / 16; column <= (x2 + 1) / 16; column++)
                {
                    // Level 0 flags are read at 16020 and level 1 flags 2025 bytes further on, at
                    // 18045.
                    if (*(byte*)((nint)map + 16020 + column * 45 + row) != 0 || *(byte*)((nint)map + 18045 + column * 45 + row) != 0)
                    {
                        if (inRun == 0)
                        {
                            inRun = 1;
                            startTile = column;
                        }
                    }
                    else if (inRun == 1)
                    {
                        inRun = 0;
                        nint rect = (nint)map + 4 + *(int*)map * 16;
                        *(int*)rect = *(int*)((nint)map + 20072 + startTile * 4);
                        *(int*)(rect + 8) = *(int*)((nint)map + 20072 + column * 4);
                        *(int*)(rect + 4) = top;
                        *(int*)(rect + 12) = bottom;
                        if (*(int*)rect < x1)
                        {
                            *(int*)rect = x1;
                        }
                        if (*(int*)(rect + 8) > x2 + 1)
                        {
                            *(int*)(rect + 8) = x2 + 1;
                        }
                        *(int*)map = *(int*)map + 1;
                    }
                }
                if (inRun == 1)
                {
                    nint rect = (nint)map + 4 + *(int*)map * 16;
                    *(int*)rect = *(int*)((nint)map + 20072 + startTile * 4);
                    *(int*)(rect + 8) = *(int*)((nint)map + 20072 + column * 4);
                    *(int*)(rect + 4) = top;
                    *(int*)(rect + 12) = bottom;
                    if (*(int*)rect < x1)
                    {
                        *(int*)rect = x1;
                    }
                    if (*(int*)(rect + 8) > x2 + 1)
                    {
                        *(int*)(rect + 8) = x2 + 1;
                    }
                    *(int*)map = *(int*)map + 1;
                }
            }
            if (*(int*)map == 0)
            {
                result = 0;
            }
            else
            {
                result = 1;
            }
        }
        return result != 0;
    }

    /// <summary>
    /// Marks every tile that touches x1..x2 + 1 by y1..y2 + 1 on one level, counting only tiles
    /// that were not yet marked. A rectangle from (10, 10) to (40, 20) covers columns 0 to 2 and
    /// rows 0 to 1, which is six tiles. This method does not clamp negative coordinates; MarkDirty
    /// does.
    /// </summary>
    public static unsafe void MarkDirtyLevel(Cj_industry* map, int level, int x1, int y1, int x2, int y2)
    {
        // Once a level is full, the whole area is copied anyway, so no tiles need marking.
        if (*(byte*)((nint)map + 20440 + level) != 0)
        {
            return;
        }
        for (int column = x1 / 16; column <= (x2 + 1) / 16; column++)
        {
            for (int row = y1 / 16; row <= (y2 + 1) / 16; row++)
            {
                if (*(byte*)((nint)map + 16020 + level * 2025 + column * 45 + row) == 0)
                {
                    *(sbyte*)((nint)map + 16020 + level * 2025 + column * 45 + row) = 1;
                    *(int*)((nint)map + 20432 + level * 4) = *(int*)((nint)map + 20432 + level * 4) + 1;
                    // When the count reaches the full threshold (1020 after ConstructDirtyMap),
                    // the level is flagged full and the remaining tiles are skipped.
                    if (*(int*)((nint)map + 20432 + level * 4) >= *(int*)((nint)map + 16016))
                    {
                        *(sbyte*)((nint)map + 20440 + level) = 1;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raises negative x1 and y1 to 0 and marks the rectangle on the level at 16008, which receives
    /// marks until the next SwapDirtyLevels.
    /// </summary>
    public static unsafe void MarkDirty(Cj_industry* map, int x1, int y1, int x2, int y2)
    {
        if (x1 < 0)
        {
            x1 = 0;
        }
        if (y1 < 0)
        {
            y1 = 0;
        }
        Module.MarkDirtyLevel(map, *(int*)((nint)map + 16008), x1, y1, x2, y2);
    }

    /// <summary>
    /// Copies the union of the dirty areas of both levels.
    /// </summary>
    public static unsafe void CopyAllDirtyRegions(Cj_industry* map, HDC__** @out, int x1, int y1, int x2, int y2, HDC__** @in, int x3, int y3)
    {
        Module.CopyDirtyRegionsBoth(map, @out, x1, y1, x2, y2, @in, x3, y3);
    }

    /// <summary>
    /// Tiles a 64-by-64 source, taken from bmpDC at x = number*64, across bf3DC starting from the
    /// top-left corner.
    /// </summary>
    public static unsafe void create_backpaturn(int number)
    {
        for (int x = 0; x < 640; x += 64)
        {
            // The loops use ten columns and eight rows. The last row starts at y 448 and its tiles
            // extend past 480.
            for (int y = 0; y < 480; y += 64)
            {
                Module.BitBlt(Module.bf3DC, x, y, 64, 64, Module.bmpDC, number * 64, 0, 13369376);
            }
        }
    }

    /// <summary>
    /// Sets the four game counters to zero before building the background and starting the stage.
    /// </summary>
    public static void game1_start()
    {
        Module.timecounter = 0;
        Module.gamemodesub = 0;
        Module.misscount = 0;
        Module.gamecount = 0;
        Module.game1_backcreate();
        Module.game1_stagestart();
    }
}
