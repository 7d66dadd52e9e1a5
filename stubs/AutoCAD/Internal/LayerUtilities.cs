// Stand-in for AutoCAD's .NET API (not available here): Autodesk.AutoCAD.Internal.LayerUtilities,
// the per-layer flags saying which properties of an xref-dependent layer the host overrides.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal;

public enum XrefProp
{
    On = 0, Freeze = 1, Lock = 2, Plot = 3, Color = 4, Linetype = 5, Lineweight = 6,
    Transparency = 7, PlotStyle = 8, NewVPFreeze = 9, Description = 10,
}

public static class LayerUtilities
{
    public static bool IsXrefLayerPropertyOverridden(ObjectId layerId, int property)
    {
        return LayerTableRecord.Of(layerId).Overrides.Contains(property);
    }

    public static void addXRefLayerOverride(ObjectId layerId, int property)
    {
        LayerTableRecord.Of(layerId).Overrides.Add(property);
    }

    public static void removeXRefLayerOverride(ObjectId layerId, int property)
    {
        LayerTableRecord.Of(layerId).Overrides.Remove(property);
    }
}
