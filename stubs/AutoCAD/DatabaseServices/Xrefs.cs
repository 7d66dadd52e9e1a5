// Stand-in for AutoCAD's .NET API (not available here): external references (the xref graph,
// resolving, reloading, binding, renaming and erasing xrefs) and Database.Purge. Nested xrefs are
// not modelled: symbols of an xref file that are themselves xref-dependent are not brought in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public class GraphNode
{
    internal readonly List<GraphNode> Children = new List<GraphNode>();
    internal GraphNode() { }
    public int NumOut => Children.Count;
    public GraphNode Out(int index) => Children[index];
}

public class XrefGraphNode : GraphNode
{
    internal XrefGraphNode(string name, ObjectId id, XrefStatus status) { Name = name; BlockTableRecordId = id; XrefStatus = status; }
    public string Name { get; }
    public ObjectId BlockTableRecordId { get; }
    public XrefStatus XrefStatus { get; }
}

public class XrefGraph
{
    internal XrefGraph(XrefGraphNode host) => HostDrawing = host;
    public XrefGraphNode HostDrawing { get; }
}

public sealed partial class Database
{
    static readonly string[] FixedLinetypes = { "ByLayer", "ByBlock", "Continuous" };

    IEnumerable<BlockTableRecord> Xrefs => Blocks.Records.Cast<BlockTableRecord>().Where(b => b.IsXref).ToList();

    /// <summary>A snapshot: the host drawing, whose children are its xref blocks.</summary>
    public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
    {
        // includeGhosts is ignored. The host's children are only the xref blocks of this drawing,
        // with nothing below them, whereas AutoCAD's graph also has nodes for xrefs nested inside
        // other xrefs.
        XrefGraphNode host = new XrefGraphNode(FilePath == null ? "" : Path.GetFileNameWithoutExtension(FilePath), ObjectId.Null, XrefStatus.NotAnXref);
        foreach (BlockTableRecord b in Xrefs) host.Children.Add(new XrefGraphNode(b.NameValue, b.ObjectId, b.Status));
        return new XrefGraph(host);
    }

    public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
    {
        foreach (BlockTableRecord b in Xrefs)
            if (!doNewOnly || b.Status != XrefStatus.Resolved) LoadXref(b, false);
    }

    /// <summary>Reads the xref files again and resets their layers (and linetypes, text
    /// styles) to the files' settings, clearing the override flags.</summary>
    public void ReloadXrefs(ObjectIdCollection xrefIds)
    {
        foreach (ObjectId id in xrefIds) LoadXref(XrefOf(id), true);
    }

    static BlockTableRecord XrefOf(ObjectId id)
    {
        BlockTableRecord b = id.As<BlockTableRecord>();
        if (b == null || b.IsErased || !b.IsXref) throw new AcEx(ErrorStatus.NotApplicable, "not an xref block: " + id);
        return b;
    }

    /// <summary>The stored path (relative to this drawing's folder), else the file name in this
    /// drawing's folder; null when neither exists.</summary>
    string FindXrefFile(string path)
    {
        string[] candidates = { ResolvePath(path), Folder == null ? null : Path.Combine(Folder, Path.GetFileName(path)) };
        string found = candidates.FirstOrDefault(c => c != null && File.Exists(c));
        return found == null ? null : Path.GetFullPath(found);
    }

    void LoadXref(BlockTableRecord b, bool reset)
    {
        string file = FindXrefFile(b.Path);
        Database x = null;
        if (file != null)
        {
            x = new Database(false, true);
            try { x.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, false, null); }
            catch (AcEx) { x = null; }
            finally { x?.CloseInput(true); }
        }
        foreach (Entity e in b.Entities) e.Erased = true;
        b.Entities.Clear();
        b.XrefDb = x;
        b.XrefFile = file;
        b.Status = file == null ? XrefStatus.FileNotFound : x == null ? XrefStatus.Unresolved : XrefStatus.Resolved;
        if (x == null) return;
        string p = b.NameValue + "|";
        foreach (TextStyleTableRecord t in Own<TextStyleTableRecord>(x.TextStyles))
            Dependent(TextStyles, p + t.NameValue, reset, () => new TextStyleTableRecord(this), r => r.Set(t.FileName, t.IsShapeFile));
        foreach (LinetypeTableRecord l in Own<LinetypeTableRecord>(x.Linetypes).Where(l => !IsFixed(l.NameValue)))
            Dependent(Linetypes, p + l.NameValue, reset, () => new LinetypeTableRecord(this), r =>
            {
                r.Shapes.Clear();
                r.Shapes.AddRange(l.Shapes.Select(s => s.IsNull ? ObjectId.Null : TextStyles[p + s.As<TextStyleTableRecord>().NameValue]));
            });
        foreach (LayerTableRecord l in Own<LayerTableRecord>(x.Layers).Where(l => l.NameValue != "0"))
            Dependent(Layers, p + l.NameValue, reset, () => new LayerTableRecord(this), r =>
            {
                string lt = l.LinetypeObjectId.As<LinetypeTableRecord>().NameValue;
                int m = Materials.IndexOf(l.MaterialId.As<Material>().NameValue);
                r.CopyFrom(l, Linetypes[IsFixed(lt) ? lt : p + lt], Materials.Items[Math.Max(0, m)].Value.ObjectId);
                r.Overrides.Clear();
            });
        foreach (Entity e in x.ModelSpace.Entities)
        {
            string ln = e.Layer.As<LayerTableRecord>().NameValue;
            if (ln.Contains("|")) continue;
            PlainEntity copy = new PlainEntity(this, Layers[ln == "0" ? "0" : p + ln]);
            copy.Owner = b;
            b.Entities.Add(copy);
        }
    }

    static bool IsFixed(string linetype) => FixedLinetypes.Contains(linetype, StringComparer.OrdinalIgnoreCase);

    static IEnumerable<T> Own<T>(SymbolTable t) => t.Records.Where(r => !r.NameValue.Contains("|")).Cast<T>();

    static void Dependent<T>(SymbolTable table, string name, bool reset, Func<T> make, Action<T> set) where T : SymbolTableRecord
    {
        T r = table.Find(name) as T;
        bool fresh = r == null;
        if (fresh) r = table.Add(make(), name);
        if (fresh || reset) set(r);
    }

    IEnumerable<SymbolTableRecord> DependentsOf(string xrefName)
    {
        string p = xrefName + "|";
        return new SymbolTable[] { Layers, Linetypes, TextStyles }.SelectMany(t => t.Records)
            .Where(r => r.NameValue.StartsWith(p, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    internal void RenameDependents(string oldName, string newName)
    {
        foreach (SymbolTableRecord r in DependentsOf(oldName))
        {
            string n = newName + r.NameValue.Substring(oldName.Length);
            if (!r.Table.Has(n)) r.NameValue = n;
        }
    }

    internal void EraseDependents(string xrefName)
    {
        foreach (SymbolTableRecord r in DependentsOf(xrefName)) { r.Table.Records.Remove(r); r.Erased = true; }
    }

    /// <summary>Makes the xrefs local blocks: their X|NAME symbols become X$0$NAME, or NAME in
    /// insert mode (merged into an existing NAME, which keeps its settings).</summary>
    public void BindXrefs(ObjectIdCollection xrefIds, bool insertMode)
    {
        foreach (ObjectId id in xrefIds)
        {
            BlockTableRecord b = XrefOf(id);
            if (b.Status != XrefStatus.Resolved) LoadXref(b, false);
            if (b.Status != XrefStatus.Resolved) throw new AcEx(ErrorStatus.FileNotFound, "xref not resolved: " + b.NameValue);
            if (b.XrefDb.Images != null)
            {
                if (Images == null) Images = new DBDictionary(this);
                foreach (KeyValuePair<string, DBObject> item in b.XrefDb.Images.Items)
                {
                    if (Images.IndexOf(item.Key) >= 0) continue;
                    string source = ((RasterImageDef)item.Value).SourceFileName;
                    if (source.Length > 0 && !Path.IsPathRooted(source))
                        source = RelativePath(Folder, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(b.XrefFile), source)));
                    Images.Add(item.Key, new RasterImageDef(this, source, null));
                }
            }
            string prefix = b.NameValue + "|";
            foreach (SymbolTable t in new SymbolTable[] { TextStyles, Linetypes, Layers })
                foreach (SymbolTableRecord r in t.Records.Where(r => r.NameValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    string rest = r.NameValue.Substring(prefix.Length);
                    SymbolTableRecord existing = insertMode ? t.Find(rest) : null;
                    if (existing != null)
                    {
                        ReplaceReferences(r, existing);
                        t.Records.Remove(r);
                        r.Erased = true;
                        continue;
                    }
                    string name = rest;
                    for (int n = 0; !insertMode && (name == rest || t.Has(name)); n++) name = b.NameValue + "$" + n + "$" + rest;
                    r.NameValue = name;
                    LayerTableRecord layer = r as LayerTableRecord, source = b.XrefDb.Layers.Find(rest) as LayerTableRecord;
                    if (layer == null) continue;
                    layer.Overrides.Clear();
                    // The xref's materials come in with its layers (by name, the host's kept).
                    string m = source == null ? null : source.MaterialId.As<Material>().NameValue;
                    if (m != null && Materials.IndexOf(m) < 0) Materials.Add(m, new Material(this, m));
                    if (m != null) layer.SetMaterial(Materials[m]);
                }
            b.Path = null;
            b.Status = XrefStatus.NotAnXref;
            b.XrefDb = null;
            b.XrefFile = null;
        }
    }

    /// <summary>Moves references from a merged record to the existing one; the existing
    /// layer keeps its own viewport freezing and overrides.</summary>
    void ReplaceReferences(SymbolTableRecord from, SymbolTableRecord to)
    {
        foreach (Entity e in AllEntities()) if (e.Layer.Obj == from) e.Layer = to.ObjectId;
        foreach (LayerTableRecord l in Layers.Records.Cast<LayerTableRecord>())
        {
            if (l.LinetypeObjectId.Obj == from) l.SetLinetype(to.ObjectId);
            foreach (LayerViewportProperties o in l.VpOverrides.Values) if (o.LinetypeValue.Obj == from) o.LinetypeValue = to.ObjectId;
        }
        foreach (LinetypeTableRecord l in Linetypes.Records.Cast<LinetypeTableRecord>())
            for (int i = 0; i < l.Shapes.Count; i++) if (l.Shapes[i].Obj == from) l.Shapes[i] = to.ObjectId;
        foreach (Viewport v in PaperSpace.Entities.OfType<Viewport>())
            v.Frozen.Remove(from);
    }

    /// <summary>The path of file relative to folder (file itself when folder is null or on
    /// another root).</summary>
    static string RelativePath(string folder, string file)
    {
        if (folder == null) return file;
        char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string[] a = Path.GetFullPath(folder).TrimEnd(seps).Split(seps), f = file.Split(seps);
        int i = 0;
        while (i < a.Length && i < f.Length - 1 && string.Equals(a[i], f[i], cmp)) i++;
        if (i == 0) return file;
        return string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Repeat("..", a.Length - i).Concat(f.Skip(i)));
    }

    /// <summary>Removes from ids every object still in use.</summary>
    public void Purge(ObjectIdCollection ids)
    {
        HashSet<DBObject> used = new HashSet<DBObject>();
        Action<SymbolTable, string> keep = (t, n) => { SymbolTableRecord r = t.Find(n); if (r != null) used.Add(r); };
        keep(Layers, "0"); keep(Layers, "Defpoints");
        foreach (string n in FixedLinetypes) keep(Linetypes, n);
        keep(TextStyles, "Standard"); keep(DimStyles, "Standard"); keep(RegApps, "ACAD");
        keep(Blocks, "*Model_Space"); keep(Blocks, "*Paper_Space");
        foreach (Entity e in AllEntities())
        {
            used.Add(e.Layer.Obj);
            if (e is BlockReference) used.Add(((BlockReference)e).Block);
        }
        foreach (LayerTableRecord l in Layers.Records.Cast<LayerTableRecord>())
        {
            used.Add(l.LinetypeObjectId.Obj);
            foreach (LayerViewportProperties o in l.VpOverrides.Values) if (!o.LinetypeValue.IsNull) used.Add(o.LinetypeValue.Obj);
        }
        foreach (LinetypeTableRecord l in Linetypes.Records.Cast<LinetypeTableRecord>())
            foreach (ObjectId s in l.Shapes) if (!s.IsNull) used.Add(s.Obj);
        foreach (BlockTableRecord b in Xrefs)
        {
            used.Add(b);
            foreach (SymbolTableRecord r in DependentsOf(b.NameValue)) used.Add(r);
        }
        foreach (ObjectId id in ids.ToList()) if (id.Obj != null && used.Contains(id.Obj)) ids.Remove(id);
    }
}
