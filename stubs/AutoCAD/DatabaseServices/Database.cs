// Stand-in for AutoCAD's .NET API (not available here): Database, a drawing held in memory and
// read from / written to a JSON drawing file (see DwgFile.cs for the format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database : IDisposable
{
    internal long LastHandle;
    internal BlockTable Blocks;
    internal LayerTable Layers;
    internal LinetypeTable Linetypes;
    internal TextStyleTable TextStyles;
    internal DimStyleTable DimStyles;
    internal RegAppTable RegApps;
    internal UcsTable Ucs;
    internal ViewTable Views;
    internal DBDictionary Materials;
    /// <summary>The image dictionary; null while the drawing has no images.</summary>
    internal DBDictionary Images;
    readonly Dictionary<string, PlotStyleName> _plotStyles = new Dictionary<string, PlotStyleName>(StringComparer.OrdinalIgnoreCase);
    readonly TransactionManager _transactionManager;
    /// <summary>Full path of the file the drawing was read from (null for a new drawing).</summary>
    internal string FilePath;
    FileStream _input;

    /// <summary>
    /// Both arguments are ignored in this stub: every new Database gets the default tables and
    /// records. In AutoCAD, false for buildDefaultDrawing gives an empty database for ReadDwgFile
    /// to fill.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        _transactionManager = new TransactionManager(this);
        Clear();
    }

    void Clear()
    {
        Blocks = new BlockTable(this); Layers = new LayerTable(this); Linetypes = new LinetypeTable(this);
        TextStyles = new TextStyleTable(this); DimStyles = new DimStyleTable(this); RegApps = new RegAppTable(this);
        Ucs = new UcsTable(this); Views = new ViewTable(this);
        Materials = new DBDictionary(this);
        Images = null;
        _plotStyles.Clear();
        foreach (string m in new[] { "Global", "ByLayer", "ByBlock" }) Materials.Add(m, new Material(this, m));
        foreach (string l in new[] { "ByBlock", "ByLayer", "Continuous" }) Linetypes.Add(new LinetypeTableRecord(this), l);
        TextStyles.Add(new TextStyleTableRecord(this), "Standard").Set("txt", false);
        Layers.Add(new LayerTableRecord(this), "0");
        Blocks.Add(new BlockTableRecord(this), "*Model_Space");
        Blocks.Add(new BlockTableRecord(this), "*Paper_Space");
        DimStyles.Add(new DimStyleTableRecord(this), "Standard");
        RegApps.Add(new RegAppTableRecord(this), "ACAD");
        PlotStyleMode = true;
        OriginalFileVersion = DwgVersion.AC1032;
        FilePath = null;
    }

    public TransactionManager TransactionManager => _transactionManager;
    public ObjectId BlockTableId => Blocks.ObjectId;
    public ObjectId LayerTableId => Layers.ObjectId;
    public ObjectId LinetypeTableId => Linetypes.ObjectId;
    public ObjectId TextStyleTableId => TextStyles.ObjectId;
    public ObjectId DimStyleTableId => DimStyles.ObjectId;
    public ObjectId RegAppTableId => RegApps.ObjectId;
    public ObjectId UcsTableId => Ucs.ObjectId;
    public ObjectId ViewTableId => Views.ObjectId;
    public ObjectId MaterialDictionaryId => Materials.ObjectId;

    /// <summary>True: colour-dependent plot styles (CTB); false: named plot styles (STB).</summary>
    public bool PlotStyleMode { get; internal set; }

    /// <summary>The version of the file the drawing was read from.</summary>
    public DwgVersion OriginalFileVersion { get; internal set; }

    /// <summary>
    /// allowCPConversion and password are ignored in this stub, while AutoCAD uses the password to
    /// open an encrypted drawing.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        CloseInput(true);
        FileStream fs = Open(fileName, mode);
        try
        {
            string text = new StreamReader(fs, Encoding.UTF8, true, 4096, true).ReadToEnd();
            Clear();
            FilePath = Path.GetFullPath(fileName);
            DwgFile.Load(this, text);
        }
        catch
        {
            fs.Dispose();
            Clear();
            throw;
        }
        // Kept open (with its sharing mode) until CloseInput, as AutoCAD does.
        _input = fs;
    }

    static FileStream Open(string fileName, FileOpenMode mode)
    {
        bool exclusive = mode == FileOpenMode.OpenForReadAndWriteNoShare;
        FileShare share = exclusive ? FileShare.None
            : mode == FileOpenMode.OpenForReadAndReadShare ? FileShare.Read : FileShare.ReadWrite | FileShare.Delete;
        try { return new FileStream(fileName, FileMode.Open, exclusive ? FileAccess.ReadWrite : FileAccess.Read, share); }
        catch (System.Exception e) when (IoError(e)) { throw Fail(e, ErrorStatus.FileNotFound); }
    }

    static bool IoError(System.Exception e) => e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException;

    /// <summary>FileAccessErr for sharing/permission failures, else the given status.</summary>
    static AcEx Fail(System.Exception e, ErrorStatus other)
    {
        bool access = e is UnauthorizedAccessException || e is IOException && !(e is FileNotFoundException || e is DirectoryNotFoundException);
        return new AcEx(access ? ErrorStatus.FileAccessErr : other, e.Message);
    }

    /// <summary>Releases the file read by ReadDwgFile (the drawing stays in memory).</summary>
    public void CloseInput(bool closeFile)
    {
        // closeFile is ignored in this stub, and the file is always released. In AutoCAD, false
        // loads the whole drawing into memory but keeps the file open.
        if (_input != null) _input.Dispose();
        _input = null;
    }

    public void SaveAs(string fileName, DwgVersion version)
    {
        if (!Enum.IsDefined(typeof(DwgVersion), version)) throw new AcEx(ErrorStatus.InvalidDwgVersion, version.ToString());
        string text = DwgFile.Save(this, version);
        try
        {
            string full = Path.GetFullPath(fileName);
            if (_input != null && string.Equals(_input.Name, full, StringComparison.OrdinalIgnoreCase)) CloseInput(true);
            File.WriteAllText(full, text, new UTF8Encoding(false));
        }
        catch (System.Exception e) when (IoError(e)) { throw Fail(e, ErrorStatus.FilerError); }
    }

    public void Dispose() => CloseInput(true);

    /// <summary>The viewports of the paper space layout.</summary>
    public ObjectIdCollection GetViewports(bool allViewports) => new ObjectIdCollection(PaperSpace.Entities.OfType<Viewport>().Select(v => v.ObjectId).ToArray());

    internal BlockTableRecord ModelSpace => (BlockTableRecord)Blocks.Find("*Model_Space");
    internal BlockTableRecord PaperSpace => (BlockTableRecord)Blocks.Find("*Paper_Space");
    internal IEnumerable<Entity> AllEntities() => Blocks.Records.Cast<BlockTableRecord>().SelectMany(b => b.Entities).ToList();
    internal string Folder => FilePath == null ? null : Path.GetDirectoryName(FilePath);

    /// <summary>A stored path resolved against the drawing's folder (when relative).</summary>
    internal string ResolvePath(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || Folder == null) return path;
        return Path.GetFullPath(Path.Combine(Folder, path));
    }

    internal ObjectId PlotStyle(string name)
    {
        if (!_plotStyles.TryGetValue(name, out PlotStyleName p)) _plotStyles[name] = p = new PlotStyleName(this, name);
        return p.ObjectId;
    }
}
