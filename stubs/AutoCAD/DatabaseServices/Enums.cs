// Stand-in for AutoCAD's .NET API (not available here): the Autodesk.AutoCAD.DatabaseServices
// enumerations the plug-in uses.
namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Only six versions are defined here, whereas AutoCAD's DwgVersion has more members, such as
/// Current and Newest.
/// </summary>
public enum DwgVersion { AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33 }

public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

public enum FindFileHint { Default = 0, FontFile, CompiledShapeFile, TrueTypeFontFile, EmbeddedImageFile, XRefDrawing }

public enum LineWeight
{
    ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
    LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
    LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
    LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
    LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
    LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
}
