// Stand-in for AutoCAD's .NET API (not available here): the drawing file format of this stand-in,
// a JSON object (Newtonsoft.Json) in a file named .dwg. See the README for the format.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

internal sealed class DwgFile
{
    public string Version;
    public bool? PlotStyleMode;
    public List<LayerDto> Layers;
    public List<LinetypeDto> Linetypes;
    public List<TextStyleDto> TextStyles;
    public List<string> Materials;
    public List<BlockDto> Blocks;
    public List<EntityDto> Entities;
    public List<InsertDto> Inserts;
    public Dictionary<string, ImageDto> Images;
    public List<ViewportDto> Viewports;
    public List<string> DimStyles, RegApps, Ucs, Views;

    internal sealed class LayerDto
    {
        public string Name; public int? Color; public string Linetype; public int? LineWeight; public int? Transparency;
        public string PlotStyleName; public bool? IsPlottable, IsOff, IsFrozen, IsLocked, ViewportVisibilityDefault, IsHidden;
        public string Description, Material; public List<int> Overrides;
    }
    internal sealed class LinetypeDto { public string Name; public List<string> ShapeStyles; }
    internal sealed class TextStyleDto { public string Name, FileName; public bool? IsShapeFile; }
    internal sealed class BlockDto { public string Name, Path; public List<EntityDto> Entities; }
    internal sealed class EntityDto { public string Layer; }
    internal sealed class InsertDto { public string Block, Layer; }
    internal sealed class ImageDto { public string Source, Active; }
    internal sealed class ViewportDto { public string Layer; public List<string> Frozen; public Dictionary<string, VpOverrideDto> Overrides; }
    internal sealed class VpOverrideDto { public int? Color; public string Linetype; public int? LineWeight; public int? Transparency; public string PlotStyle; }

    static AcEx Bad(string message) => new AcEx(ErrorStatus.BadDwgFile, message);

    static T Need<T>(SymbolTable table, string name, string what) where T : SymbolTableRecord
    {
        T r = table.Find(name) as T;
        if (r == null) throw Bad("unknown " + what + " '" + name + "'");
        return r;
    }

    static T GetOrAdd<T>(SymbolTable table, string name, Func<T> make) where T : SymbolTableRecord
    {
        if (string.IsNullOrEmpty(name)) throw Bad("a " + typeof(T).Name + " without a name");
        return (table.Find(name) as T) ?? table.Add(make(), name);
    }

    static int Range(int? value, int deflt, int min, int max, string what)
    {
        int v = value ?? deflt;
        if (v < min || v > max) throw Bad(what + " out of range: " + v);
        return v;
    }

    static LineWeight Weight(int? value)
    {
        int v = value ?? (int)LineWeight.ByLineWeightDefault;
        if (!Enum.IsDefined(typeof(LineWeight), v)) throw Bad("invalid LineWeight " + v);
        return (LineWeight)v;
    }

    internal static void Load(Database db, string text)
    {
        DwgFile f;
        try
        {
            JObject o = JToken.Parse(text) as JObject;
            if (o == null) throw Bad("not a JSON object");
            f = o.ToObject<DwgFile>();
        }
        catch (AcEx) { throw; }
        catch (System.Exception e) { throw Bad(e.Message); }
        string version = f.Version ?? "AC1032";
        if (!Enum.GetNames(typeof(DwgVersion)).Contains(version)) throw Bad("unknown Version " + version);
        db.OriginalFileVersion = (DwgVersion)Enum.Parse(typeof(DwgVersion), version);
        db.PlotStyleMode = f.PlotStyleMode ?? true;

        foreach (TextStyleDto t in All(f.TextStyles))
            GetOrAdd(db.TextStyles, t.Name, () => new TextStyleTableRecord(db)).Set(t.FileName, t.IsShapeFile ?? false);
        foreach (LinetypeDto l in All(f.Linetypes))
        {
            LinetypeTableRecord r = GetOrAdd(db.Linetypes, l.Name, () => new LinetypeTableRecord(db));
            r.Shapes.Clear();
            foreach (string s in All(l.ShapeStyles))
                r.Shapes.Add(s == null ? ObjectId.Null : Need<TextStyleTableRecord>(db.TextStyles, s, "text style").ObjectId);
        }
        foreach (string m in All(f.Materials))
            if (db.Materials.IndexOf(m) < 0) db.Materials.Add(m, new Material(db, m));
        foreach (LayerDto l in All(f.Layers))
        {
            LayerTableRecord r = GetOrAdd(db.Layers, l.Name, () => new LayerTableRecord(db));
            int i = db.Materials.IndexOf(l.Material ?? "Global");
            if (i < 0) throw Bad("unknown material '" + l.Material + "'");
            r.Set(new Color((short)Range(l.Color, 7, 0, 256, "Color")), Need<LinetypeTableRecord>(db.Linetypes, l.Linetype ?? "Continuous", "linetype").ObjectId,
                Weight(l.LineWeight), Transparency.FromPercent(Range(l.Transparency, 0, 0, 90, "Transparency")), l.PlotStyleName ?? "Normal",
                l.IsPlottable ?? true, l.IsOff ?? false, l.IsFrozen ?? false, l.IsLocked ?? false, l.ViewportVisibilityDefault ?? false,
                l.IsHidden ?? false, l.Description ?? "", db.Materials.Items[i].Value.ObjectId);
            r.Overrides.Clear();
            foreach (int p in All(l.Overrides)) r.Overrides.Add(Range(p, 0, 0, 10, "override flag"));
        }
        IEnumerable<BlockDto> blocks = All(f.Blocks);
        foreach (BlockDto b in blocks)
        {
            BlockTableRecord r = GetOrAdd(db.Blocks, b.Name, () => new BlockTableRecord(db));
            if (!string.IsNullOrEmpty(b.Path) && !r.IsLayout) { r.Path = b.Path; r.Status = XrefStatus.Unresolved; }
        }
        foreach (BlockDto b in blocks)
            foreach (EntityDto e in All(b.Entities))
                Add((BlockTableRecord)db.Blocks.Find(b.Name), new PlainEntity(db, Layer(db, e.Layer)));
        foreach (EntityDto e in All(f.Entities))
            Add(db.ModelSpace, new PlainEntity(db, Layer(db, e.Layer)));
        foreach (InsertDto i in All(f.Inserts))
            Add(db.ModelSpace, new BlockReference(db, Layer(db, i.Layer), Need<BlockTableRecord>(db.Blocks, i.Block ?? "", "block")));
        if (f.Images != null && f.Images.Count > 0)
        {
            db.Images = new DBDictionary(db);
            foreach (KeyValuePair<string, ImageDto> p in f.Images)
                db.Images.Add(p.Key, new RasterImageDef(db, p.Value == null ? "" : p.Value.Source, p.Value == null ? null : p.Value.Active));
        }
        foreach (ViewportDto v in All(f.Viewports))
        {
            Viewport vp = new Viewport(db, Layer(db, v.Layer));
            Add(db.PaperSpace, vp);
            foreach (string n in All(v.Frozen)) vp.Frozen.Add(Need<LayerTableRecord>(db.Layers, n, "layer"));
            foreach (KeyValuePair<string, VpOverrideDto> p in All(v.Overrides))
            {
                LayerViewportProperties o = Need<LayerTableRecord>(db.Layers, p.Key, "layer").GetViewportOverrides(vp.ObjectId);
                VpOverrideDto d = p.Value ?? new VpOverrideDto();
                if (d.Color.HasValue) o.ColorValue = new Color((short)Range(d.Color, 7, 0, 256, "Color"));
                if (d.Linetype != null) o.LinetypeValue = Need<LinetypeTableRecord>(db.Linetypes, d.Linetype, "linetype").ObjectId;
                if (d.LineWeight.HasValue) o.LineWeightValue = Weight(d.LineWeight);
                if (d.Transparency.HasValue) o.TransparencyValue = Transparency.FromPercent(Range(d.Transparency, 0, 0, 90, "Transparency"));
                if (d.PlotStyle != null) o.PlotStyleValue = db.PlotStyle(d.PlotStyle);
            }
        }
        foreach (string n in All(f.DimStyles)) GetOrAdd(db.DimStyles, n, () => new DimStyleTableRecord(db));
        foreach (string n in All(f.RegApps)) GetOrAdd(db.RegApps, n, () => new RegAppTableRecord(db));
        foreach (string n in All(f.Ucs)) GetOrAdd(db.Ucs, n, () => new UcsTableRecord(db));
        foreach (string n in All(f.Views)) GetOrAdd(db.Views, n, () => new ViewTableRecord(db));
    }

    static IEnumerable<T> All<T>(IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

    static ObjectId Layer(Database db, string name) => Need<LayerTableRecord>(db.Layers, name ?? "0", "layer").ObjectId;

    static void Add(BlockTableRecord block, Entity e) { e.Owner = block; block.Entities.Add(e); }

    static string Name(ObjectId id) => id.As<SymbolTableRecord>().NameValue;

    internal static string Save(Database db, DwgVersion version)
    {
        DwgFile f = new DwgFile
        {
            Version = version.ToString(),
            PlotStyleMode = db.PlotStyleMode,
            Layers = db.Layers.Records.Cast<LayerTableRecord>().Select(l => new LayerDto
            {
                Name = l.Name, Color = l.Color.ColorIndex, Linetype = Name(l.LinetypeObjectId), LineWeight = (int)l.LineWeight,
                Transparency = l.Transparency.Percent, PlotStyleName = l.PlotStyleName, IsPlottable = l.IsPlottable, IsOff = l.IsOff,
                IsFrozen = l.IsFrozen, IsLocked = l.IsLocked, ViewportVisibilityDefault = l.ViewportVisibilityDefault, IsHidden = l.IsHidden,
                Description = l.Description, Material = l.MaterialId.As<Material>().Name, Overrides = l.Overrides.OrderBy(i => i).ToList(),
            }).ToList(),
            Linetypes = db.Linetypes.Records.Cast<LinetypeTableRecord>().Select(l => new LinetypeDto
            {
                Name = l.Name, ShapeStyles = l.Shapes.Select(s => s.IsNull || s.IsErased ? null : Name(s)).ToList(),
            }).ToList(),
            TextStyles = db.TextStyles.Records.Cast<TextStyleTableRecord>().Select(t => new TextStyleDto
            {
                Name = t.Name, FileName = t.FileName, IsShapeFile = t.IsShapeFile,
            }).ToList(),
            Materials = db.Materials.Items.Select(p => p.Key).ToList(),
            Blocks = db.Blocks.Records.Cast<BlockTableRecord>()
                .Where(b => !b.IsLayout || b == db.PaperSpace && b.Entities.OfType<PlainEntity>().Any()).Select(b => new BlockDto
            {
                Name = b.Name, Path = b.Path,
                Entities = b.IsXref ? null : Plain(b),
            }).ToList(),
            Entities = Plain(db.ModelSpace),
            Inserts = db.ModelSpace.Entities.OfType<BlockReference>().Select(e => new InsertDto { Block = e.Block.Name, Layer = Name(e.LayerId) }).ToList(),
            Images = db.Images == null ? null : db.Images.Items.ToDictionary(p => p.Key,
                p => new ImageDto { Source = ((RasterImageDef)p.Value).SourceFileName, Active = ((RasterImageDef)p.Value).ActiveValue }),
            Viewports = db.PaperSpace.Entities.OfType<Viewport>().Select(v => SaveViewport(db, v)).ToList(),
            DimStyles = Names(db.DimStyles), RegApps = Names(db.RegApps), Ucs = Names(db.Ucs), Views = Names(db.Views),
        };
        return JsonConvert.SerializeObject(f, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    static List<EntityDto> Plain(BlockTableRecord b) { return b.Entities.OfType<PlainEntity>().Select(e => new EntityDto { Layer = Name(e.LayerId) }).ToList(); }

    static List<string> Names(SymbolTable t) => t.Records.Select(r => r.NameValue).ToList();

    static ViewportDto SaveViewport(Database db, Viewport v)
    {
        ViewportDto d = new ViewportDto
        {
            Layer = Name(v.LayerId),
            Frozen = db.Layers.Records.Where(l => v.Frozen.Contains(l)).Select(l => l.Name).ToList(),
            Overrides = new Dictionary<string, VpOverrideDto>(),
        };
        foreach (LayerTableRecord l in db.Layers.Records.Cast<LayerTableRecord>())
        {
            LayerViewportProperties o;
            if (!l.VpOverrides.TryGetValue(v, out o) || !o.Any) continue;
            d.Overrides[l.Name] = new VpOverrideDto
            {
                Color = o.IsColorOverridden ? o.ColorValue.ColorIndex : (int?)null,
                Linetype = o.IsLinetypeOverridden && !o.LinetypeValue.IsErased ? Name(o.LinetypeValue) : null,
                LineWeight = o.IsLineWeightOverridden ? (int)o.LineWeightValue.Value : (int?)null,
                Transparency = o.IsTransparencyOverridden ? o.TransparencyValue.Value.Percent : (int?)null,
                PlotStyle = o.IsPlotStyleOverridden ? o.PlotStyleValue.As<PlotStyleName>().Name : null,
            };
        }
        return d;
    }
}
