/*
 * Runs the program in a 640×480 window: Main creates the window and three memory DCs, builds the
 * engine and the dirty map in memory from @new and links them, starts the game and pumps messages.
 * WndProc turns WM_PAINT into at most one frame per 16 ms: game_update calls AdvanceAllLevels and
 * counts the frame, and game_paint redraws only dirty regions, going from the background copy
 * bf3DC through the back buffer bf1DC to the window.
 */
using System.Runtime.InteropServices;

internal partial class Module
{
    public static unsafe HWND__* hWnd;
    public static unsafe HDC__* hdc;
    public static unsafe HDC__* bf1DC;
    public static unsafe HDC__* bf3DC;
    public static unsafe HDC__* bmpDC;
    public static unsafe Ce_industry* e_industry;
    public static unsafe Cj_industry* j_industry;
    public static uint lasttime;
    public static int timecounter;
    public static int gamemodesub;
    public static int misscount;
    public static int gamecount;

    public static unsafe void game1_backcreate()
    {
        Module.create_backpaturn(0);
        // Rop 13369376 is SRCCOPY (0xCC0020); marking the full screen afterwards makes the next
        // paint send the new background everywhere.
        Module.BitBlt(Module.bf1DC, 0, 0, 640, 480, Module.bf3DC, 0, 0, 13369376);
        Module.MarkDirty(Module.j_industry, 0, 0, 640, 480);
    }

    public static unsafe void game1_stagestart()
    {
        Module.ClearAllUnits(Module.e_industry);
    }

    public static partial void game_update()
    {
        unsafe
        {
            Module.AdvanceAllLevels(Module.e_industry);
        }
        Module.timecounter = Module.timecounter + 1;
    }

    public static partial void game_paint()
    {
        unsafe
        {
            // The handles are copied to locals because the copy and draw calls take their
            // addresses.
            HDC__* window = Module.hdc;
            HDC__* buffer = Module.bf1DC;
            HDC__* back = Module.bf3DC;
            // The order matters: tiles marked last frame, now the current level, are restored from
            // the background to erase old drawings; levels 0 to 6 are drawn and mark their own
            // tiles; both sets then go to the window so erased and new pixels reach the screen;
            // the swap makes this frame's marks next frame's current level.
            Module.CopyCurrentDirtyRegions(Module.j_industry, &buffer, 0, 0, 640, 480, &back, 0, 0);
            Module.DrawLevels(Module.e_industry, &buffer, 0, 6);
            Module.CopyAllDirtyRegions(Module.j_industry, &window, 0, 0, 640, 480, &buffer, 0, 0);
            Module.SwapDirtyLevels(Module.j_industry);
        }
    }

    // The window is never validated, so WM_PAINT comes whenever the queue is empty: the frame loop.
    public static unsafe int WndProc(HWND__* hwnd, uint message, uint wParam, int lParam)
    {
        switch (message)
        {
            case 15:
                // Unsigned subtraction survives the tick counter wrapping: last 0xFFFFFFF0 and now
                // 0x10 give 32.
                if (Module.GetTickCount() - Module.lasttime >= 16)
                {
                    Module.lasttime = Module.GetTickCount();
                    Module.game_update();
                    Module.game_paint();
                }
                return 0;
            // WM_DESTROY (2) posts WM_QUIT, which ends Main's message loop.
            case 2:
                Module.PostQuitMessage(0);
                return 0;
        }
        return Module.DefWindowProcA(hwnd, message, wParam, lParam);
    }

    public static unsafe int Main()
    {
        Module.srand(Module.GetTickCount());
        tagWNDCLASSA windowClass;
        delegate*<HWND__*, uint, uint, int, int> procedure = &Module.WndProc;
        windowClass.lpfnWndProc = procedure;
        windowClass.lpszClassName = (sbyte*)Marshal.StringToHGlobalAnsi("Program");
        Module.RegisterClassA(&windowClass);
        // 0x10CF0000 is WS_VISIBLE with WS_OVERLAPPEDWINDOW.
        Module.hWnd = Module.CreateWindowExA(0, windowClass.lpszClassName, windowClass.lpszClassName, 0x10CF0000, 0, 0, 640, 480, null, null, null, null);
        HDC__* window = Module.GetDC(Module.hWnd);
        Module.hdc = window;
        Module.bf1DC = Module.CreateCompatibleDC(window);
        Module.SelectObject(Module.bf1DC, Module.CreateCompatibleBitmap(window, 640, 480));
        Module.bf3DC = Module.CreateCompatibleDC(window);
        Module.SelectObject(Module.bf3DC, Module.CreateCompatibleBitmap(window, 640, 480));
        Module.bmpDC = Module.CreateCompatibleDC(window);
        // Type 0 (IMAGE_BITMAP) with LR_LOADFROMFILE (0x10) loads back.bmp from disk into bmpDC.
        Module.SelectObject(Module.bmpDC, Module.LoadImageA(null, (sbyte*)Marshal.StringToHGlobalAnsi("back.bmp"), 0, 0, 0, 0x10));
        // @new returns raw memory the size of Ce_industry, and ConstructEngine initialises it in
        // place and returns the same pointer.
        Module.e_industry = Module.ConstructEngine((Ce_industry*)Module.@new((uint)sizeof(Ce_industry)));
        Module.InitializeSurface(Module.e_industry, &window, 0, 0, 640, 480);
        Module.j_industry = Module.ConstructDirtyMap((Cj_industry*)Module.@new((uint)sizeof(Cj_industry)));
        Module.AttachDirtyMap(Module.e_industry, Module.j_industry);
        Module.game1_start();
        tagMSG message;
        while (Module.GetMessageA(&message, null, 0, 0) != 0)
        {
            Module.DispatchMessageA(&message);
        }
        // GetMessageA returns 0 on WM_QUIT and leaves that message here, so wParam holds the code
        // given to PostQuitMessage.
        return (int)message.wParam;
    }
}
