/*
 * Opaque fixed-size memory blocks: their contents exist only as byte offsets that Module reads and
 * writes through pointers, so each Size must cover every offset used.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 267088)]
internal struct Ce_industry
{
    [StructLayout(LayoutKind.Sequential, Size = 9824)]
    internal struct Ce_math
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 68)]
    internal struct Cunit
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 49780)]
internal struct Cf_industry
{
}

[StructLayout(LayoutKind.Sequential, Size = 20444)]
internal struct Cj_industry
{
}
