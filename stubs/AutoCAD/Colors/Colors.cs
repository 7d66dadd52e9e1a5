// Stand-in for AutoCAD's .NET API (not available here): Autodesk.AutoCAD.Colors, only colours by
// ACI index and transparency by alpha, as layers carry them.
using System;

namespace Autodesk.AutoCAD.Colors;

public sealed class Color
{
    readonly short _index;

    internal Color(short colorIndex) => _index = colorIndex;

    /// <summary>The AutoCAD Color Index (0 ByBlock, 1..255, 256 ByLayer).</summary>
    public short ColorIndex => _index;

    public override bool Equals(object obj) { Color c = obj as Color; return c != null && c._index == _index; }
    public override int GetHashCode() => _index;
    public override string ToString() => _index.ToString();
}

public struct Transparency
{
    readonly byte _alpha;

    internal Transparency(byte alpha) => _alpha = alpha;

    internal byte Alpha => _alpha;

    /// <summary>0 (opaque) .. 100 percent, as the drawing file stores it.</summary>
    internal static Transparency FromPercent(int percent)
    {
        return new Transparency((byte)Math.Round(255.0 * (100 - Math.Max(0, Math.Min(100, percent))) / 100.0));
    }

    internal int Percent => (int)Math.Round(100.0 - _alpha * 100.0 / 255.0);

    public override string ToString() => Percent + "%";
}
