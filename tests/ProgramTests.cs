/*
 * Runs Main on its own thread and waits for its window and drawing context. It checks the tiled
 * background colour at two corners, adds a single-colour unit through the form's thread, and
 * confirms it is drawn only at its own spot. It then closes the form and expects Main to return 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public unsafe class ProgramTests
{
    /// <summary>
    /// Polls every 20 ms and returns false once the time limit has passed without the condition
    /// holding.
    /// </summary>
    private static bool Within(int milliseconds, Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > milliseconds)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }

    [Fact]
    public void Main_ShowsTheTiledBackground_DrawsUnitsEachFrame_AndReturnsZeroOnClose()
    {
        int result = -1;
        // Main blocks until its window closes, so it runs off the test thread.
        Thread program = new Thread(() => result = Module.Main());
        program.Start();
        Assert.True(Within(10000, () => Module.hdc != null && Application.OpenForms.Count > 0));
        Form form = Application.OpenForms[0];
        // Pixels are read through Invoke so the drawing context is read on the form's thread.
        uint Window(int x, int y) => (uint)form.Invoke(new Func<uint>(() => TestSupport.Pixel(Module.hdc, x, y)));

        Assert.True(Within(10000, () => Window(5, 5) == 0x3060A0 && Window(639, 479) == 0x3060A0));

        form.Invoke(new Action(() =>
        {
            short brush = Module.CreateBrushGradient(Module.e_industry, 1, 0x0000FF, 0);
            TestSupport.SetPattern(Module.e_industry, 0, 1, brush, 0, 0);
            Module.AddUnit(Module.e_industry, 0, 320, 240, 0, 0, 0, 0, 20, 20, 0, 0, 0, 1000, 0, 3);
        }));
        Assert.True(Within(10000, () => Window(320, 240) == 0x0000FF));
        // 40 pixels to the right lies outside the 20-wide unit, so the background colour is
        // expected there.
        Assert.Equal(0x3060A0u, Window(360, 240));

        form.Invoke(new Action(form.Close));
        Assert.True(program.Join(10000));
        Assert.Equal(0, result);
    }
}
