/*
 * Tests the object table built by Module.ConstructObjects. The table is read and written by raw
 * offsets from its base address. Helpers mark slots as used, and the tests then check searching
 * for a free slot, walking used slots by level, spreading values across a range of slots, and
 * interpolating values by type.
 */
using Xunit;

public unsafe class ObjectTableTests
{
    private static Cf_industry* NewObjects() => Module.ConstructObjects((Cf_industry*)Module.@new((uint)sizeof(Cf_industry)));

    /// <summary>
    /// Slot addresses are the base plus 1584 plus 164 per index, so slot 2 starts 1912 bytes in.
    /// </summary>
    private static nint Entry(Cf_industry* objects, int index) => (nint)objects + 1584 + index * 164;

    /// <summary>
    /// Writes 1 at offset 32 of the slot and the two level bytes at offsets 33 and 34, which is how
    /// these tests mark a slot as used.
    /// </summary>
    private static void Use(Cf_industry* objects, int index, byte lv1, byte lv2)
    {
        *(byte*)(Entry(objects, index) + 32) = 1;
        *(byte*)(Entry(objects, index) + 33) = lv1;
        *(byte*)(Entry(objects, index) + 34) = lv2;
    }

    [Fact]
    public void FindFreeObject_SkipsSlotsInUse()
    {
        Cf_industry* objects = NewObjects();
        Use(objects, 0, 1, 1);
        Use(objects, 1, 1, 1);
        Use(objects, 3, 1, 1);
        // Slots 0, 1 and 3 are taken, so the lowest untaken index, 2, is expected.
        Assert.Equal(2, Module.FindFreeObject(objects));
    }

    [Fact]
    public void NextObject_WalksTheSlotsInUse_FilteredByLevels()
    {
        Cf_industry* objects = NewObjects();
        Use(objects, 1, 1, 2);
        Use(objects, 4, 1, 3);
        Use(objects, 7, 2, 2);
        // A zero level matches any value: lv1 = 1 keeps slots 1 and 4, lv2 = 2 keeps slots 1 and
        // 7, and both zero keep all three.
        Assert.Equal(new short[] { 1, 4 }, Walk(objects, 1, 0));
        Assert.Equal(new short[] { 1, 7 }, Walk(objects, 0, 2));
        Assert.Equal(new short[] { 1, 4, 7 }, Walk(objects, 0, 0));
    }

    private static short[] Walk(Cf_industry* objects, byte lv1, byte lv2)
    {
        var found = new System.Collections.Generic.List<short>();
        // Starts at -1, and the cursor is reset before the first NextObject call.
        short nom = -1;
        Module.ResetObjectCursor(objects);
        while (Module.NextObject(objects, &nom, lv1, lv2))
        {
            found.Add(nom);
        }
        // After the last match, NextObject leaves the index at 0.
        Assert.Equal(0, nom);
        return found.ToArray();
    }

    [Fact]
    public void SetObjectRange_SpreadsPositionAndAngleEvenly()
    {
        Cf_industry* objects = NewObjects();
        // Five slots share four steps, so 40 / 4 = 10 per step for the first value, -10 for the
        // second, and 128 / 4 = 32 for the third.
        Module.SetObjectRange(objects, 2, 6, 0, 40, 100, 60, 0, 128);
        for (int step = 0; step <= 4; step++)
        {
            Assert.Equal(step * 10, *(short*)Entry(objects, 2 + step));
            Assert.Equal(100 - step * 10, *(short*)(Entry(objects, 2 + step) + 2));
            Assert.Equal(step * 32, *(short*)(Entry(objects, 2 + step) + 4));
        }
        // A one-slot range takes only the start values.
        Module.SetObjectRange(objects, 9, 9, 5, 40, 7, 60, 3, 128);
        Assert.Equal(new short[] { 5, 7, 3 }, new[] { *(short*)Entry(objects, 9), *(short*)(Entry(objects, 9) + 2), *(short*)(Entry(objects, 9) + 4) });
    }

    [Fact]
    public void InterpolateObjectValue_FollowsEachType()
    {
        Cf_industry* objects = NewObjects();
        Assert.Equal(100, Module.InterpolateObjectValue(objects, 100, 0, 5, 10, 0));
        Assert.Equal(50, Module.InterpolateObjectValue(objects, 100, 0, 5, 10, 1));
        // With a total of 0, type 1 yields the full value rather than dividing.
        Assert.Equal(100, Module.InterpolateObjectValue(objects, 100, 0, 1, 0, 1));
        Assert.Equal(0, Module.InterpolateObjectValue(objects, 100, 0, -5, 10, 1));
        Assert.Equal(60, Module.InterpolateObjectValue(objects, 100, 0, 2, 10, 2));
        Assert.Equal(60, Module.InterpolateObjectValue(objects, 100, 0, 8, 10, 2));
        Assert.Equal(17, Module.InterpolateObjectValue(objects, 100, 0, 5, 10, 3));
        Assert.Equal(100, Module.InterpolateObjectValue(objects, 100, 0, 10, 10, 3));
        Assert.Equal(82, Module.InterpolateObjectValue(objects, 100, 0, 5, 10, 4));
        Assert.Equal(0, Module.InterpolateObjectValue(objects, 100, 0, 0, 10, 4));
        Assert.Equal(0, Module.InterpolateObjectValue(objects, 100, 0, 5, 10, 5));
    }
}
