// Stand-in for AutoCAD's .NET API (not available here): DBObject, transactions and the entities a
// drawing holds (plain entities, block references, viewports). Objects are the database's own
// live objects; a transaction only opens them (no undo: changes apply at once).
using System.Collections;
using System.Collections.Generic;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class DBObject : System.IDisposable
{
    internal Database Db;
    internal long Handle;
    bool _disposed;
    internal bool Write, Erased;
    internal DBDictionary OwnerDict;

    internal DBObject(Database db) { Db = db; Handle = db == null ? 0 : ++db.LastHandle; }

    public ObjectId ObjectId => new ObjectId(this);
    public ObjectId Id => new ObjectId(this);
    public Database Database => Db;
    public bool IsErased => Erased;
    public bool IsDisposed => _disposed;
    public bool IsWriteEnabled => Write;

    public void UpgradeOpen() => Write = true;
    public void DowngradeOpen() => Write = false;

    public void Erase()
    {
        W();
        OnErase();
        Erased = true;
    }

    /// <summary>Checks and removes the object from its owner; throws when it may not go.</summary>
    internal virtual void OnErase() { if (OwnerDict != null) OwnerDict.Items.RemoveAll(p => p.Value == this); }

    internal void Reopen() => _disposed = false;
    public void Dispose() => _disposed = true;

    /// <summary>Throws unless the object is open for write (as AutoCAD does).</summary>
    internal void W()
    {
        if (Erased) throw new AcEx(ErrorStatus.WasErased);
        if (!Write) throw new AcEx(ErrorStatus.NotOpenForWrite, GetType().Name);
    }

    internal static AcEx Err(ErrorStatus status, string message) => new AcEx(status, message);
}

public sealed class TransactionManager
{
    readonly Database _db;
    internal TransactionManager(Database db) => _db = db;
    public Transaction StartTransaction() => new Transaction(_db);
}

public sealed class Transaction : System.IDisposable
{
    readonly Database _db;
    readonly List<DBObject> _turnedWrite = new List<DBObject>();
    readonly HashSet<DBObject> _opened = new HashSet<DBObject>();

    internal Transaction(Database db) => _db = db;

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        DBObject o = id.Obj;
        if (o == null) throw DBObject.Err(ErrorStatus.NullObjectId, null);
        if (o.Db != _db) throw DBObject.Err(ErrorStatus.WrongDatabase, null);
        if (o.IsErased) throw DBObject.Err(ErrorStatus.WasErased, id.ToString());
        // Objects this transaction opens and makes writable go back to read when it ends.
        if (_opened.Add(o) && !o.Write) _turnedWrite.Add(o);
        // Opening for write never checks the entity's layer in this stub. In AutoCAD, opening an
        // entity on a locked layer for write throws eOnLockedLayer, while here only Erase throws.
        if (mode == OpenMode.ForWrite) o.Write = true;
        o.Reopen();
        return o;
    }

    public void Commit() => End();
    /// <summary>
    /// In this stub, Dispose does the same as Commit, so changes made in a transaction that is
    /// never committed are kept. In AutoCAD, disposing an uncommitted transaction aborts it and
    /// undoes them.
    /// </summary>
    public void Dispose() => End();

    void End()
    {
        foreach (DBObject o in _turnedWrite) o.Write = false;
        _turnedWrite.Clear();
        _opened.Clear();
    }
}

public abstract class Entity : DBObject
{
    internal ObjectId Layer;
    internal BlockTableRecord Owner;

    internal Entity(Database db, ObjectId layer) : base(db) => Layer = layer;

    public ObjectId LayerId => Layer;

    internal override void OnErase()
    {
        LayerTableRecord layer = Layer.As<LayerTableRecord>();
        if (layer != null && layer.IsLocked) throw Err(ErrorStatus.OnLockedLayer, layer.Name);
        if (Owner != null) Owner.Entities.Remove(this);
    }
}

/// <summary>Any other entity (a line, a text...): only its layer matters here.</summary>
internal sealed class PlainEntity : Entity
{
    internal PlainEntity(Database db, ObjectId layer) : base(db, layer) { }
}

public sealed class BlockReference : Entity
{
    internal BlockTableRecord Block;
    internal BlockReference(Database db, ObjectId layer, BlockTableRecord block) : base(db, layer) => Block = block;
}

public sealed class Viewport : Entity
{
    internal readonly HashSet<DBObject> Frozen = new HashSet<DBObject>();

    internal Viewport(Database db, ObjectId layer) : base(db, layer) { }

    public bool IsLayerFrozenInViewport(ObjectId layerId) => Frozen.Contains(layerId.Obj);

    /// <summary>Freezes the layers whose ObjectIds the enumerator gives.</summary>
    public void FreezeLayersInViewport(IEnumerator layerIds)
    {
        W();
        while (layerIds.MoveNext()) Frozen.Add(LayerTableRecord.Of((ObjectId)layerIds.Current));
    }
}

/// <summary>One layer's properties in one viewport; setting a value marks it overridden.</summary>
public sealed class LayerViewportProperties
{
    readonly LayerTableRecord _layer;
    internal Colors.Color ColorValue;
    internal ObjectId LinetypeValue, PlotStyleValue;
    internal LineWeight? LineWeightValue;
    internal Colors.Transparency? TransparencyValue;

    internal LayerViewportProperties(LayerTableRecord layer) => _layer = layer;

    public Colors.Color Color { get => ColorValue ?? _layer.Color; set { _layer.W(); ColorValue = value; } }
    public bool IsColorOverridden => ColorValue != null;
    public ObjectId LinetypeObjectId { get => LinetypeValue.IsNull ? _layer.LinetypeObjectId : LinetypeValue; set { _layer.W(); LinetypeValue = value; } }
    public bool IsLinetypeOverridden => !LinetypeValue.IsNull;
    public LineWeight LineWeight { get => LineWeightValue ?? _layer.LineWeight; set { _layer.W(); LineWeightValue = value; } }
    public bool IsLineWeightOverridden => LineWeightValue.HasValue;
    public Colors.Transparency Transparency { get => TransparencyValue ?? _layer.Transparency; set { _layer.W(); TransparencyValue = value; } }
    public bool IsTransparencyOverridden => TransparencyValue.HasValue;
    public ObjectId PlotStyleNameId { get => PlotStyleValue.IsNull ? _layer.PlotStyleNameId : PlotStyleValue; set { _layer.W(); PlotStyleValue = value; } }
    public bool IsPlotStyleOverridden => !PlotStyleValue.IsNull;

    internal bool Any => IsColorOverridden || IsLinetypeOverridden || IsLineWeightOverridden || IsTransparencyOverridden || IsPlotStyleOverridden;
}
