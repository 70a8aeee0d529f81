// Stand-in for the Windows API (user32, gdi32) and the C runtime that Module.cs was written
// against, so that the program builds and runs under Mono. It draws for real with System.Drawing
// into 32-bit bitmaps and shows the window with Windows Forms. Handles are small numbers (an index
// into one table, never 0), as the program keeps them in int fields.
// The program also keeps pointers in 32-bit fields, as it could in its 32-bit process; Mono here is
// 64-bit, so @new hands out memory from one block reserved below 2 GB.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal struct HDC__ { }
internal struct HBRUSH__ { }
internal struct HPEN__ { }
internal struct HBITMAP__ { }
internal struct HFONT__ { }
internal struct HWND__ { }
internal struct HMENU__ { }
internal struct HINSTANCE__ { }
internal struct _BLENDFUNCTION { }
internal struct tagPOINT { public int x, y; }
internal struct tagRECT { public int left, top, right, bottom; }
internal unsafe struct tagMSG { public HWND__* hwnd; public uint message; public uint wParam; public int lParam; }
internal unsafe struct tagWNDCLASSA { public void* lpfnWndProc; public sbyte* lpszClassName; }

internal partial class Module
{
    private sealed class Dc { public int bitmap, pen = 2, brush = 1; public Point position; public Form window; }

    private sealed unsafe class Window { public int dc; public void* proc; public bool invalid = true; }

    // Handle 1 is the stock NULL_BRUSH (5), handle 2 the stock NULL_PEN (8): they draw nothing.
    private static readonly List<object> handles = new List<object> { new SolidBrush(Color.Transparent), new Pen(Color.Transparent) };
    private static readonly List<int> windows = new List<int>();
    private static readonly Dictionary<string, IntPtr> classes = new Dictionary<string, IntPtr>();
    private static readonly Queue<tagMSG> messages = new Queue<tagMSG>();
    private static Random random = new Random(1);
    private static nint heap, heapEnd;

    [DllImport("libc")]
    private static extern nint mmap(nint addr, nint length, int prot, int flags, int fd, nint offset);

    private static unsafe void* NewHandle(object item)
    {
        handles.Add(item);
        return (void*)handles.Count;
    }

    private static unsafe T HandleObject<T>(void* handle) => (T)handles[(int)handle - 1];

    internal static unsafe Bitmap SelectedBitmap(HDC__* hdc) => HandleObject<Bitmap>((void*)HandleObject<Dc>(hdc).bitmap);

    private static Color ColorOf(uint colorref) => Color.FromArgb((int)(colorref & 255), (int)(colorref >> 8 & 255), (int)(colorref >> 16 & 255));

    private static unsafe int Draw(HDC__* hdc, Action<Graphics, Pen, Brush> draw)
    {
        Dc dc = HandleObject<Dc>(hdc);
        using (Graphics graphics = Graphics.FromImage(HandleObject<Bitmap>((void*)dc.bitmap)))
        {
            draw(graphics, HandleObject<Pen>((void*)dc.pen), HandleObject<Brush>((void*)dc.brush));
        }
        dc.window?.Invalidate();
        return 1;
    }

    private static unsafe Point[] Points(tagPOINT* points, int count)
    {
        Point[] result = new Point[count];
        for (int index = 0; index < count; index++)
        {
            result[index] = new Point(points[index].x, points[index].y);
        }
        return result;
    }

    // GDI's Pie and Arc run counterclockwise on the screen from the radial through the first point
    // to the radial through the second; System.Drawing's angles run clockwise.
    private static void ArcAngles(int left, int top, int right, int bottom, int x1, int y1, int x2, int y2, out float start, out float sweep)
    {
        start = (float)(Math.Atan2(y1 * 2 - top - bottom, x1 * 2 - left - right) * 180 / Math.PI);
        float end = (float)(Math.Atan2(y2 * 2 - top - bottom, x2 * 2 - left - right) * 180 / Math.PI);
        sweep = ((start - end) % 360 + 360) % 360;
        sweep = sweep == 0 ? -360 : -sweep;
    }

    /// <summary>
    /// Same range as the C runtime's rand (0 to 32767), but the numbers come from .NET Random, so a
    /// given seed yields a different sequence than on Windows.
    /// </summary>
    public static partial int rand() => random.Next(32768);

    public static partial void srand(uint _Seed) => random = new Random((int)_Seed);

    public static partial double sin(double _X) => Math.Sin(_X);

    public static partial double cos(double _X) => Math.Cos(_X);

    public static partial double tan(double _X) => Math.Tan(_X);

    public static partial double fabs(double _X) => Math.Abs(_X);

    public static partial int abs(int _X) => Math.Abs(_X);

    public static partial uint GetTickCount() => (uint)Environment.TickCount;

    public static unsafe void* @new(uint size)
    {
        if (heap == 0)
        {
            heap = mmap(0x40000000, 0x4000000, 3, 0x22, -1, 0);
            if ((ulong)heap > 0x7C000000)
            {
                throw new OutOfMemoryException("no memory below 2 GB");
            }
            heapEnd = heap + 0x4000000;
        }
        void* block = (void*)heap;
        heap = heap + (nint)((size + 15) & ~15u);
        if (heap > heapEnd)
        {
            throw new OutOfMemoryException("the block below 2 GB is used up");
        }
        return block;
    }

    public static unsafe partial HBRUSH__* CreateSolidBrush(uint color) => (HBRUSH__*)NewHandle(new SolidBrush(ColorOf(color)));

    /// <summary>
    /// iStyle is ignored, so every pen is solid, where Windows draws dashed and other styles.
    /// </summary>
    public static unsafe partial HPEN__* CreatePen(int iStyle, int cWidth, uint color) => (HPEN__*)NewHandle(new Pen(ColorOf(color), Math.Max(1, cWidth)));

    /// <summary>
    /// Only index 5 (NULL_BRUSH) gives its own object; every other index gives the null pen,
    /// whereas Windows returns a distinct stock object for each.
    /// </summary>
    public static unsafe partial void* GetStockObject(int i) => (void*)(i == 5 ? 1 : 2);

    /// <summary>
    /// Windows starts a memory DC with a 1×1 monochrome bitmap; this one gets a 1×1 32-bit black
    /// bitmap.
    /// </summary>
    public static unsafe partial HDC__* CreateCompatibleDC(HDC__* hdc) => (HDC__*)NewHandle(new Dc { bitmap = (int)CreateCompatibleBitmap(hdc, 1, 1) });

    public static unsafe partial HBITMAP__* CreateCompatibleBitmap(HDC__* hdc, int cx, int cy)
    {
        Bitmap bitmap = new Bitmap(cx, cy, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Black);
        }
        return (HBITMAP__*)NewHandle(bitmap);
    }

    public static unsafe partial void* SelectObject(HDC__* hdc, void* h)
    {
        Dc dc = HandleObject<Dc>(hdc);
        int previous;
        switch (HandleObject<object>(h))
        {
            case Bitmap _:
                previous = dc.bitmap;
                dc.bitmap = (int)h;
                break;
            case Pen _:
                previous = dc.pen;
                dc.pen = (int)h;
                break;
            default:
                previous = dc.brush;
                dc.brush = (int)h;
                break;
        }
        return (void*)previous;
    }

    public static unsafe partial int Rectangle(HDC__* hdc, int left, int top, int right, int bottom) => Draw(hdc, (graphics, pen, brush) =>
    {
        graphics.FillRectangle(brush, left, top, right - left, bottom - top);
        graphics.DrawRectangle(pen, left, top, right - left - 1, bottom - top - 1);
    });

    public static unsafe partial int Ellipse(HDC__* hdc, int left, int top, int right, int bottom) => Draw(hdc, (graphics, pen, brush) =>
    {
        graphics.FillEllipse(brush, left, top, right - left, bottom - top);
        graphics.DrawEllipse(pen, left, top, right - left - 1, bottom - top - 1);
    });

    public static unsafe partial int Pie(HDC__* hdc, int left, int top, int right, int bottom, int xr1, int yr1, int xr2, int yr2)
    {
        ArcAngles(left, top, right, bottom, xr1, yr1, xr2, yr2, out float start, out float sweep);
        return Draw(hdc, (graphics, pen, brush) =>
        {
            graphics.FillPie(brush, left, top, right - left, bottom - top, start, sweep);
            graphics.DrawPie(pen, left, top, right - left - 1, bottom - top - 1, start, sweep);
        });
    }

    public static unsafe partial int Arc(HDC__* hdc, int left, int top, int right, int bottom, int xr1, int yr1, int xr2, int yr2)
    {
        ArcAngles(left, top, right, bottom, xr1, yr1, xr2, yr2, out float start, out float sweep);
        return Draw(hdc, (graphics, pen, brush) => graphics.DrawArc(pen, left, top, right - left - 1, bottom - top - 1, start, sweep));
    }

    public static unsafe partial int Polygon(HDC__* hdc, tagPOINT* apt, int cpt)
    {
        Point[] points = Points(apt, cpt);
        return Draw(hdc, (graphics, pen, brush) =>
        {
            graphics.FillPolygon(brush, points);
            graphics.DrawPolygon(pen, points);
        });
    }

    public static unsafe partial int Polyline(HDC__* hdc, tagPOINT* apt, int cpt)
    {
        Point[] points = Points(apt, cpt);
        return Draw(hdc, (graphics, pen, brush) => graphics.DrawLines(pen, points));
    }

    public static unsafe partial int MoveToEx(HDC__* hdc, int x, int y, tagPOINT* lppt)
    {
        Dc dc = HandleObject<Dc>(hdc);
        if (lppt != null)
        {
            *lppt = new tagPOINT { x = dc.position.X, y = dc.position.Y };
        }
        dc.position = new Point(x, y);
        return 1;
    }

    public static unsafe partial int LineTo(HDC__* hdc, int x, int y)
    {
        Dc dc = HandleObject<Dc>(hdc);
        Point from = dc.position;
        dc.position = new Point(x, y);
        return Draw(hdc, (graphics, pen, brush) => graphics.DrawLine(pen, from, dc.position));
    }

    // SRCCOPY 0xCC0020, SRCPAINT 0xEE0086 (OR), SRCAND 0x8800C6 (AND).
    public static unsafe partial int BitBlt(HDC__* hdc, int x, int y, int cx, int cy, HDC__* hdcSrc, int x1, int y1, uint rop)
    {
        Bitmap target = SelectedBitmap(hdc), source = SelectedBitmap(hdcSrc);
        int left = Math.Max(0, Math.Max(-x, -x1)), top = Math.Max(0, Math.Max(-y, -y1));
        int width = Math.Min(cx, Math.Min(target.Width - x, source.Width - x1)) - left;
        int height = Math.Min(cy, Math.Min(target.Height - y, source.Height - y1)) - top;
        if (width <= 0 || height <= 0)
        {
            return 1;
        }
        BitmapData to = target.LockBits(new System.Drawing.Rectangle(x + left, y + top, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        BitmapData from = source.LockBits(new System.Drawing.Rectangle(x1 + left, y1 + top, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int row = 0; row < height; row++)
        {
            uint* pixel = (uint*)(to.Scan0 + row * to.Stride);
            uint* sourcePixel = (uint*)(from.Scan0 + row * from.Stride);
            for (int column = 0; column < width; column++)
            {
                // Only SRCPAINT and SRCAND combine pixels; every other rop copies like SRCCOPY,
                // unlike Windows, which applies each raster operation.
                pixel[column] = rop == 0xEE0086 ? pixel[column] | sourcePixel[column] : rop == 0x8800C6 ? pixel[column] & sourcePixel[column] : sourcePixel[column];
            }
        }
        source.UnlockBits(from);
        target.UnlockBits(to);
        HandleObject<Dc>(hdc).window?.Invalidate();
        return 1;
    }

    // LR_LOADFROMFILE (0x10): a bitmap file, a relative name found beside the program.
    public static unsafe partial void* LoadImageA(HINSTANCE__* hInst, sbyte* name, uint type, int cx, int cy, uint fuLoad)
    {
        // Only file loads work: without LR_LOADFROMFILE this returns null where Windows would load
        // a resource, and type, cx and cy are ignored.
        if ((fuLoad & 0x10) == 0)
        {
            return null;
        }
        try
        {
            using (Image image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new string(name))))
            {
                Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                return NewHandle(bitmap);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only the name and window procedure and returns 1, where Windows returns the class
    /// atom.
    /// </summary>
    public static unsafe partial ushort RegisterClassA(tagWNDCLASSA* lpWndClass)
    {
        classes[new string(lpWndClass->lpszClassName)] = (IntPtr)lpWndClass->lpfnWndProc;
        return 1;
    }

    // The form's client area is the window's DC bitmap; drawing on that DC repaints the form.
    public static unsafe partial HWND__* CreateWindowExA(uint dwExStyle, sbyte* lpClassName, sbyte* lpWindowName, uint dwStyle, int X, int Y, int nWidth, int nHeight, HWND__* hWndParent, HMENU__* hMenu, HINSTANCE__* hInstance, void* lpParam)
    {
        // Style, extended style, position, parent and menu are ignored; the form is shown whatever
        // the style.
        int bitmap = (int)CreateCompatibleBitmap(null, nWidth, nHeight);
        Form form = new Form { Text = new string(lpWindowName), ClientSize = new Size(nWidth, nHeight), BackgroundImage = HandleObject<Bitmap>((void*)bitmap) };
        int dc = (int)NewHandle(new Dc { bitmap = bitmap, window = form });
        int hwnd = (int)NewHandle(new Window { dc = dc, proc = (void*)classes[new string(lpClassName)] });
        windows.Add(hwnd);
        form.FormClosed += (sender, e) => messages.Enqueue(new tagMSG { hwnd = (HWND__*)hwnd, message = 2 });
        form.Show();
        return (HWND__*)hwnd;
    }

    public static unsafe partial HDC__* GetDC(HWND__* hWnd) => (HDC__*)HandleObject<Window>(hWnd).dc;

    // WM_PAINT (15) comes whenever the queue is empty and a window is invalid; WM_QUIT (0x12) ends.
    public static unsafe partial int GetMessageA(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        while (true)
        {
            Application.DoEvents();
            if (messages.Count > 0)
            {
                *lpMsg = messages.Dequeue();
                return lpMsg->message == 0x12 ? 0 : 1;
            }
            Thread.Sleep(1);
            int invalid = windows.Find(hwnd => HandleObject<Window>((void*)hwnd).invalid);
            if (invalid != 0)
            {
                *lpMsg = new tagMSG { hwnd = (HWND__*)invalid, message = 15 };
                return 1;
            }
        }
    }

    public static unsafe partial int DispatchMessageA(tagMSG* lpMsg)
    {
        return ((delegate*<HWND__*, uint, uint, int, int>)HandleObject<Window>(lpMsg->hwnd).proc)(lpMsg->hwnd, lpMsg->message, lpMsg->wParam, lpMsg->lParam);
    }

    public static unsafe partial int DefWindowProcA(HWND__* hWnd, uint Msg, uint wParam, int lParam)
    {
        // Apart from validating on WM_PAINT, this handles no message, whereas Windows'
        // DefWindowProc does much more, such as destroying the window on WM_CLOSE.
        if (Msg == 15)
        {
            HandleObject<Window>(hWnd).invalid = false;
        }
        return 0;
    }

    public static partial void PostQuitMessage(int nExitCode) => messages.Enqueue(new tagMSG { message = 0x12, wParam = (uint)nExitCode });
}
