// Stand-in for AutoCAD's .NET API (not available here): named-object dictionaries (images,
// materials), raster image definitions, materials, plot style names and HostApplicationServices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Keys are case-insensitive and kept in insertion order.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    internal readonly List<KeyValuePair<string, DBObject>> Items = new List<KeyValuePair<string, DBObject>>();

    internal DBDictionary(Database db) : base(db) { }

    public ObjectId this[string key]
    {
        get
        {
            int i = IndexOf(key);
            if (i < 0) throw Err(ErrorStatus.KeyNotFound, key);
            return Items[i].Value.ObjectId;
        }
    }

    public void SetName(string oldName, string newName)
    {
        W();
        int i = IndexOf(oldName);
        if (i < 0) throw Err(ErrorStatus.KeyNotFound, oldName);
        if (string.IsNullOrEmpty(newName)) throw Err(ErrorStatus.InvalidInput, "empty key");
        int j = IndexOf(newName);
        if (j >= 0 && j != i) throw Err(ErrorStatus.DuplicateKey, newName);
        Items[i] = new KeyValuePair<string, DBObject>(newName, Items[i].Value);
        if (Items[i].Value is Material) ((Material)Items[i].Value).NameValue = newName;
    }

    internal int IndexOf(string key) => Items.FindIndex(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    internal void Add(string key, DBObject value)
    {
        if (IndexOf(key) >= 0) throw Err(ErrorStatus.DuplicateKey, key);
        value.OwnerDict = this;
        Items.Add(new KeyValuePair<string, DBObject>(key, value));
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Items.Select(p => new DBDictionaryEntry(p.Key, p.Value.ObjectId)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class RasterImageDef : DBObject
{
    string _source, _active;

    internal RasterImageDef(Database db, string source, string active) : base(db) { _source = source ?? ""; _active = active; }

    /// <summary>The image dictionary of the drawing; Null when the drawing has no images.</summary>
    public static ObjectId GetImageDictionary(Database database) => database.Images == null ? ObjectId.Null : database.Images.ObjectId;

    /// <summary>The path as stored in the drawing.</summary>
    public string SourceFileName { get => _source; set { W(); _source = value ?? ""; } }

    /// <summary>The file the image is loaded from: set explicitly, or the stored path resolved
    /// against the drawing's folder.</summary>
    public string ActiveFileName
    {
        get => _active ?? Db.ResolvePath(_source);
        set { W(); _active = value; }
    }

    internal string ActiveValue => _active;

    public void Load()
    {
        if (!File.Exists(ActiveFileName)) throw Err(ErrorStatus.FileNotFound, ActiveFileName);
    }
}

public sealed class Material : DBObject
{
    internal string NameValue;
    internal Material(Database db, string name) : base(db) => NameValue = name;
    public string Name => NameValue;
}

/// <summary>Stands for a plot style name (see LayerTableRecord.PlotStyleNameId).</summary>
internal sealed class PlotStyleName : DBObject
{
    internal readonly string Name;
    internal PlotStyleName(Database db, string name) : base(db) => Name = name;
}

public class HostApplicationServices
{
    internal HostApplicationServices() { }

    public static HostApplicationServices Current { get; } = new HostApplicationServices();

    /// <summary>The file as given if it exists, else a file of that name in the drawing's
    /// folder; throws when neither exists.</summary>
    public string FindFile(string fileName, Database database, FindFileHint hint)
    {
        if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "FindFile");
        if (File.Exists(fileName)) return Path.GetFullPath(fileName);
        string dir = database == null ? null : database.Folder;
        if (dir != null)
        {
            string f = Path.Combine(dir, Path.GetFileName(fileName));
            if (File.Exists(f)) return f;
        }
        throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
    }
}
