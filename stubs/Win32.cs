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

    public static partial int rand() => random.Next(32768);

    public static partial void srand(uint p0) => random = new Random((int)p0);

    public static partial double sin(double p0) => Math.Sin(p0);

    public static partial double cos(double p0) => Math.Cos(p0);

    public static partial double tan(double p0) => Math.Tan(p0);

    public static partial double fabs(double p0) => Math.Abs(p0);

    public static partial int abs(int p0) => Math.Abs(p0);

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

    public static unsafe partial HBRUSH__* CreateSolidBrush(uint p0) => (HBRUSH__*)NewHandle(new SolidBrush(ColorOf(p0)));

    public static unsafe partial HPEN__* CreatePen(int p0, int p1, uint p2) => (HPEN__*)NewHandle(new Pen(ColorOf(p2), Math.Max(1, p1)));

    public static unsafe partial void* GetStockObject(int p0) => (void*)(p0 == 5 ? 1 : 2);

    public static unsafe partial HDC__* CreateCompatibleDC(HDC__* p0) => (HDC__*)NewHandle(new Dc { bitmap = (int)CreateCompatibleBitmap(p0, 1, 1) });

    public static unsafe partial HBITMAP__* CreateCompatibleBitmap(HDC__* p0, int p1, int p2)
    {
        Bitmap bitmap = new Bitmap(p1, p2, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Black);
        }
        return (HBITMAP__*)NewHandle(bitmap);
    }

    public static unsafe partial void* SelectObject(HDC__* p0, void* p1)
    {
        Dc dc = HandleObject<Dc>(p0);
        int previous;
        switch (HandleObject<object>(p1))
        {
            case Bitmap _:
                previous = dc.bitmap;
                dc.bitmap = (int)p1;
                break;
            case Pen _:
                previous = dc.pen;
                dc.pen = (int)p1;
                break;
            default:
                previous = dc.brush;
                dc.brush = (int)p1;
                break;
        }
        return (void*)previous;
    }

    public static unsafe partial int Rectangle(HDC__* p0, int p1, int p2, int p3, int p4) => Draw(p0, (graphics, pen, brush) =>
    {
        graphics.FillRectangle(brush, p1, p2, p3 - p1, p4 - p2);
        graphics.DrawRectangle(pen, p1, p2, p3 - p1 - 1, p4 - p2 - 1);
    });

    public static unsafe partial int Ellipse(HDC__* p0, int p1, int p2, int p3, int p4) => Draw(p0, (graphics, pen, brush) =>
    {
        graphics.FillEllipse(brush, p1, p2, p3 - p1, p4 - p2);
        graphics.DrawEllipse(pen, p1, p2, p3 - p1 - 1, p4 - p2 - 1);
    });

    public static unsafe partial int Pie(HDC__* p0, int p1, int p2, int p3, int p4, int p5, int p6, int p7, int p8)
    {
        ArcAngles(p1, p2, p3, p4, p5, p6, p7, p8, out float start, out float sweep);
        return Draw(p0, (graphics, pen, brush) =>
        {
            graphics.FillPie(brush, p1, p2, p3 - p1, p4 - p2, start, sweep);
            graphics.DrawPie(pen, p1, p2, p3 - p1 - 1, p4 - p2 - 1, start, sweep);
        });
    }

    public static unsafe partial int Arc(HDC__* p0, int p1, int p2, int p3, int p4, int p5, int p6, int p7, int p8)
    {
        ArcAngles(p1, p2, p3, p4, p5, p6, p7, p8, out float start, out float sweep);
        return Draw(p0, (graphics, pen, brush) => graphics.DrawArc(pen, p1, p2, p3 - p1 - 1, p4 - p2 - 1, start, sweep));
    }

    public static unsafe partial int Polygon(HDC__* p0, tagPOINT* p1, int p2)
    {
        Point[] points = Points(p1, p2);
        return Draw(p0, (graphics, pen, brush) =>
        {
            graphics.FillPolygon(brush, points);
            graphics.DrawPolygon(pen, points);
        });
    }

    public static unsafe partial int Polyline(HDC__* p0, tagPOINT* p1, int p2)
    {
        Point[] points = Points(p1, p2);
        return Draw(p0, (graphics, pen, brush) => graphics.DrawLines(pen, points));
    }

    public static unsafe partial int MoveToEx(HDC__* p0, int p1, int p2, tagPOINT* p3)
    {
        Dc dc = HandleObject<Dc>(p0);
        if (p3 != null)
        {
            *p3 = new tagPOINT { x = dc.position.X, y = dc.position.Y };
        }
        dc.position = new Point(p1, p2);
        return 1;
    }

    public static unsafe partial int LineTo(HDC__* p0, int p1, int p2)
    {
        Dc dc = HandleObject<Dc>(p0);
        Point from = dc.position;
        dc.position = new Point(p1, p2);
        return Draw(p0, (graphics, pen, brush) => graphics.DrawLine(pen, from, dc.position));
    }

    // SRCCOPY 0xCC0020, SRCPAINT 0xEE0086 (OR), SRCAND 0x8800C6 (AND).
    public static unsafe partial int BitBlt(HDC__* p0, int p1, int p2, int p3, int p4, HDC__* p5, int p6, int p7, uint p8)
    {
        Bitmap target = SelectedBitmap(p0), source = SelectedBitmap(p5);
        int left = Math.Max(0, Math.Max(-p1, -p6)), top = Math.Max(0, Math.Max(-p2, -p7));
        int width = Math.Min(p3, Math.Min(target.Width - p1, source.Width - p6)) - left;
        int height = Math.Min(p4, Math.Min(target.Height - p2, source.Height - p7)) - top;
        if (width <= 0 || height <= 0)
        {
            return 1;
        }
        BitmapData to = target.LockBits(new System.Drawing.Rectangle(p1 + left, p2 + top, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        BitmapData from = source.LockBits(new System.Drawing.Rectangle(p6 + left, p7 + top, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++)
        {
            uint* pixel = (uint*)(to.Scan0 + y * to.Stride);
            uint* sourcePixel = (uint*)(from.Scan0 + y * from.Stride);
            for (int x = 0; x < width; x++)
            {
                pixel[x] = p8 == 0xEE0086 ? pixel[x] | sourcePixel[x] : p8 == 0x8800C6 ? pixel[x] & sourcePixel[x] : sourcePixel[x];
            }
        }
        source.UnlockBits(from);
        target.UnlockBits(to);
        HandleObject<Dc>(p0).window?.Invalidate();
        return 1;
    }

    // LR_LOADFROMFILE (0x10): a bitmap file, a relative name found beside the program.
    public static unsafe partial void* LoadImageA(HINSTANCE__* p0, sbyte* p1, uint p2, int p3, int p4, uint p5)
    {
        if ((p5 & 0x10) == 0)
        {
            return null;
        }
        try
        {
            using (Image image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new string(p1))))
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

    public static unsafe partial ushort RegisterClassA(tagWNDCLASSA* p0)
    {
        classes[new string(p0->lpszClassName)] = (IntPtr)p0->lpfnWndProc;
        return 1;
    }

    // The form's client area is the window's DC bitmap; drawing on that DC repaints the form.
    public static unsafe partial HWND__* CreateWindowExA(uint p0, sbyte* p1, sbyte* p2, uint p3, int p4, int p5, int p6, int p7, HWND__* p8, HMENU__* p9, HINSTANCE__* p10, void* p11)
    {
        int bitmap = (int)CreateCompatibleBitmap(null, p6, p7);
        Form form = new Form { Text = new string(p2), ClientSize = new Size(p6, p7), BackgroundImage = HandleObject<Bitmap>((void*)bitmap) };
        int dc = (int)NewHandle(new Dc { bitmap = bitmap, window = form });
        int hwnd = (int)NewHandle(new Window { dc = dc, proc = (void*)classes[new string(p1)] });
        windows.Add(hwnd);
        form.FormClosed += (sender, e) => messages.Enqueue(new tagMSG { hwnd = (HWND__*)hwnd, message = 2 });
        form.Show();
        return (HWND__*)hwnd;
    }

    public static unsafe partial HDC__* GetDC(HWND__* p0) => (HDC__*)HandleObject<Window>(p0).dc;

    // WM_PAINT (15) comes whenever the queue is empty and a window is invalid; WM_QUIT (0x12) ends.
    public static unsafe partial int GetMessageA(tagMSG* p0, HWND__* p1, uint p2, uint p3)
    {
        while (true)
        {
            Application.DoEvents();
            if (messages.Count > 0)
            {
                *p0 = messages.Dequeue();
                return p0->message == 0x12 ? 0 : 1;
            }
            Thread.Sleep(1);
            int invalid = windows.Find(hwnd => HandleObject<Window>((void*)hwnd).invalid);
            if (invalid != 0)
            {
                *p0 = new tagMSG { hwnd = (HWND__*)invalid, message = 15 };
                return 1;
            }
        }
    }

    public static unsafe partial int DispatchMessageA(tagMSG* p0)
    {
        return ((delegate*<HWND__*, uint, uint, int, int>)HandleObject<Window>(p0->hwnd).proc)(p0->hwnd, p0->message, p0->wParam, p0->lParam);
    }

    public static unsafe partial int DefWindowProcA(HWND__* p0, uint p1, uint p2, int p3)
    {
        if (p1 == 15)
        {
            HandleObject<Window>(p0).invalid = false;
        }
        return 0;
    }

    public static partial void PostQuitMessage(int p0) => messages.Enqueue(new tagMSG { message = 0x12, wParam = (uint)p0 });
}
