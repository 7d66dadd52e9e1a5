// Stand-in for AutoCAD's .NET API (not available here): symbol tables and their records. Names
// are case-insensitive, as in AutoCAD; erasing a record removes it from its table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();

    internal SymbolTable(Database db) : base(db) { }

    public bool Has(string name) => Find(name) != null;

    public ObjectId this[string name]
    {
        get
        {
            SymbolTableRecord r = Find(name);
            if (r == null) throw Err(ErrorStatus.KeyNotFound, name);
            return r.ObjectId;
        }
    }

    internal SymbolTableRecord Find(string name) => Records.FirstOrDefault(r => string.Equals(r.NameValue, name, StringComparison.OrdinalIgnoreCase));

    internal T Add<T>(T record, string name) where T : SymbolTableRecord
    {
        if (Has(name)) throw Err(ErrorStatus.DuplicateRecordName, name);
        record.NameValue = name;
        record.Table = this;
        Records.Add(record);
        return record;
    }

    public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BlockTable : SymbolTable { internal BlockTable(Database db) : base(db) { } }
public sealed class LayerTable : SymbolTable { internal LayerTable(Database db) : base(db) { } }
public sealed class LinetypeTable : SymbolTable { internal LinetypeTable(Database db) : base(db) { } }
public sealed class TextStyleTable : SymbolTable { internal TextStyleTable(Database db) : base(db) { } }
public sealed class DimStyleTable : SymbolTable { internal DimStyleTable(Database db) : base(db) { } }
public sealed class RegAppTable : SymbolTable { internal RegAppTable(Database db) : base(db) { } }
public sealed class UcsTable : SymbolTable { internal UcsTable(Database db) : base(db) { } }
public sealed class ViewTable : SymbolTable { internal ViewTable(Database db) : base(db) { } }

public abstract class SymbolTableRecord : DBObject
{
    internal SymbolTable Table;
    internal string NameValue;

    internal SymbolTableRecord(Database db) : base(db) { }

    public string Name
    {
        get => NameValue;
        set
        {
            W();
            if (string.IsNullOrEmpty(value) || value.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw Err(ErrorStatus.InvalidInput, value);
            SymbolTableRecord other = Table == null ? null : Table.Find(value);
            if (other != null && other != this) throw Err(ErrorStatus.DuplicateRecordName, value);
            string old = NameValue;
            NameValue = value;
            OnRenamed(old);
        }
    }

    internal virtual void OnRenamed(string oldName) { }

    internal override void OnErase() { if (Table != null) Table.Records.Remove(this); }
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    Color _color = new Color(7);
    ObjectId _linetype, _material;
    LineWeight _lineWeight = LineWeight.ByLineWeightDefault;
    Transparency _transparency = Transparency.FromPercent(0);
    string _plotStyle = "Normal", _description = "";
    bool _plottable = true, _off, _frozen, _locked, _vpDefault, _hidden;
    /// <summary>Xref layer override flags (XrefProp values).</summary>
    internal readonly HashSet<int> Overrides = new HashSet<int>();
    internal readonly Dictionary<Viewport, LayerViewportProperties> VpOverrides = new Dictionary<Viewport, LayerViewportProperties>();

    internal LayerTableRecord(Database db) : base(db)
    {
        _linetype = db.Linetypes["Continuous"];
        _material = db.Materials["Global"];
    }

    internal static LayerTableRecord Of(ObjectId id)
    {
        LayerTableRecord l = id.As<LayerTableRecord>();
        if (l == null) throw Err(id.IsNull ? ErrorStatus.NullObjectId : ErrorStatus.WrongObjectType, "not a layer: " + id);
        return l;
    }

    public Color Color { get => _color; set { W(); _color = value ?? throw Err(ErrorStatus.InvalidInput, "Color"); } }
    public ObjectId LinetypeObjectId { get => _linetype; set { W(); _linetype = Check<LinetypeTableRecord>(value); } }
    public ObjectId MaterialId { get => _material; set { W(); _material = Check<Material>(value); } }
    public LineWeight LineWeight { get => _lineWeight; set { W(); _lineWeight = value; } }
    public Transparency Transparency { get => _transparency; set { W(); _transparency = value; } }
    public string PlotStyleName { get => _plotStyle; set { W(); _plotStyle = value ?? ""; } }
    public ObjectId PlotStyleNameId { get => Db.PlotStyle(_plotStyle); set { W(); _plotStyle = Check<PlotStyleName>(value).As<PlotStyleName>().Name; } }
    public string Description { get => _description; set { W(); _description = value ?? ""; } }
    public bool IsPlottable { get => _plottable; set { W(); _plottable = value; } }
    public bool IsOff { get => _off; set { W(); _off = value; } }
    public bool IsFrozen { get => _frozen; set { W(); _frozen = value; } }
    public bool IsLocked { get => _locked; set { W(); _locked = value; } }
    public bool IsHidden { get => _hidden; set { W(); _hidden = value; } }
    public bool ViewportVisibilityDefault { get => _vpDefault; set { W(); _vpDefault = value; } }

    /// <summary>This layer's properties in the viewport (a live object).</summary>
    public LayerViewportProperties GetViewportOverrides(ObjectId viewportId)
    {
        Viewport vp = viewportId.As<Viewport>();
        if (vp == null || vp.Db != Db) throw Err(ErrorStatus.InvalidInput, "not a viewport of this drawing: " + viewportId);
        LayerViewportProperties p;
        if (!VpOverrides.TryGetValue(vp, out p)) VpOverrides[vp] = p = new LayerViewportProperties(this);
        return p;
    }

    ObjectId Check<T>(ObjectId id) where T : DBObject
    {
        if (id.As<T>() == null || id.Obj.Db != Db || id.IsErased) throw Err(ErrorStatus.InvalidInput, "not a " + typeof(T).Name + " of this drawing: " + id);
        return id;
    }

    /// <summary>Sets the stored values directly (file reading, xref loading).</summary>
    internal void Set(Color color, ObjectId linetype, LineWeight lw, Transparency tr, string plotStyle, bool plottable,
        bool off, bool frozen, bool locked, bool vpDefault, bool hidden, string description, ObjectId material)
    {
        _color = color; _linetype = linetype; _lineWeight = lw; _transparency = tr; _plotStyle = plotStyle; _plottable = plottable;
        _off = off; _frozen = frozen; _locked = locked; _vpDefault = vpDefault; _hidden = hidden; _description = description; _material = material;
    }

    internal void CopyFrom(LayerTableRecord s, ObjectId linetype, ObjectId material)
    {
        Set(s._color, linetype, s._lineWeight, s._transparency, s._plotStyle, s._plottable, s._off, s._frozen, s._locked,
            s._vpDefault, s._hidden, s._description, material);
    }

    internal void SetLinetype(ObjectId id) => _linetype = id;
    internal void SetMaterial(ObjectId id) => _material = id;

    internal override void OnErase()
    {
        if (NameValue == "0" || string.Equals(NameValue, "Defpoints", StringComparison.OrdinalIgnoreCase))
            throw Err(ErrorStatus.CannotBeErasedByCaller, NameValue);
        base.OnErase();
    }
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    /// <summary>One entry per dash: the text style of its shape, or Null.</summary>
    internal readonly List<ObjectId> Shapes = new List<ObjectId>();

    internal LinetypeTableRecord(Database db) : base(db) { }

    public int NumDashes => Shapes.Count;
    public ObjectId ShapeStyleAt(int index) => Shapes[index];

    public void SetShapeStyleAt(int index, ObjectId id)
    {
        W();
        if (!id.IsNull && (id.As<TextStyleTableRecord>() == null || id.Obj.Db != Db)) throw Err(ErrorStatus.InvalidInput, "not a text style: " + id);
        Shapes[index] = id;
    }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    string _fileName = "";
    bool _isShapeFile;

    internal TextStyleTableRecord(Database db) : base(db) { }

    public string FileName { get => _fileName; set { W(); _fileName = value ?? ""; } }
    public bool IsShapeFile { get => _isShapeFile; set { W(); _isShapeFile = value; } }

    internal void Set(string fileName, bool isShapeFile) { _fileName = fileName ?? ""; _isShapeFile = isShapeFile; }
}

public sealed class BlockTableRecord : SymbolTableRecord
{
    internal readonly List<Entity> Entities = new List<Entity>();
    internal string Path;
    internal XrefStatus Status = XrefStatus.NotAnXref;
    /// <summary>The resolved xref file (its folder and content), kept for binding.</summary>
    internal string XrefFile;
    internal Database XrefDb;

    internal BlockTableRecord(Database db) : base(db) { }

    internal bool IsXref => !string.IsNullOrEmpty(Path);
    internal bool IsLayout => NameValue.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || NameValue.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

    /// <summary>The stored path of an xref ("" for a local block).</summary>
    public string PathName
    {
        get => Path ?? "";
        set
        {
            W();
            if (!IsXref) throw Err(ErrorStatus.NotApplicable, "not an xref: " + NameValue);
            if (string.IsNullOrEmpty(value)) throw Err(ErrorStatus.InvalidInput, "PathName");
            Path = value;
        }
    }

    /// <summary>
    /// Both arguments are ignored here, and every block reference in the drawing whose block is
    /// this record is returned. AutoCAD uses directOnly to choose between direct references only
    /// and also references nested through other blocks.
    /// </summary>
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
        new ObjectIdCollection(Db.AllEntities().OfType<BlockReference>().Where(r => r.Block == this).Select(r => r.ObjectId).ToArray());

    internal override void OnRenamed(string oldName) { if (IsXref) Db.RenameDependents(oldName, NameValue); }

    internal override void OnErase()
    {
        if (IsLayout) throw Err(ErrorStatus.CannotBeErasedByCaller, NameValue);
        if (GetBlockReferenceIds(true, false).Count > 0) throw Err(ErrorStatus.CannotBeErasedByCaller, "block is referenced: " + NameValue);
        base.OnErase();
        if (IsXref) Db.EraseDependents(NameValue);
    }
}

public sealed class DimStyleTableRecord : SymbolTableRecord { internal DimStyleTableRecord(Database db) : base(db) { } }
public sealed class RegAppTableRecord : SymbolTableRecord { internal RegAppTableRecord(Database db) : base(db) { } }
public sealed class UcsTableRecord : SymbolTableRecord { internal UcsTableRecord(Database db) : base(db) { } }
public sealed class ViewTableRecord : SymbolTableRecord { internal ViewTableRecord(Database db) : base(db) { } }
