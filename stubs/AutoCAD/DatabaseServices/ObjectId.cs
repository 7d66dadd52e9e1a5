// Stand-in for AutoCAD's .NET API (not available here): ObjectId (here a handle on the database's
// own live object) and ObjectIdCollection.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct ObjectId
{
    internal readonly DBObject Obj;

    internal ObjectId(DBObject obj) => Obj = obj;

    public static ObjectId Null => default(ObjectId);
    public bool IsNull => Obj == null;
    public bool IsValid => Obj != null && Obj.Db != null;
    public bool IsErased => Obj != null && Obj.IsErased;

    internal T As<T>() where T : DBObject { return Obj as T; }

    public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Obj, b.Obj);
    public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Obj, b.Obj);
    public override bool Equals(object obj) => obj is ObjectId && (ObjectId)obj == this;
    public override int GetHashCode() => Obj == null ? 0 : Obj.Handle.GetHashCode();
    public override string ToString() => "(" + (Obj == null ? 0 : Obj.Handle) + ")";
}

public class ObjectIdCollection : IEnumerable<ObjectId>
{
    readonly List<ObjectId> _ids = new List<ObjectId>();

    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) => _ids.AddRange(ids);

    public int Count => _ids.Count;
    public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
    public void Remove(ObjectId id) => _ids.Remove(id);
    public bool Contains(ObjectId id) => _ids.Contains(id);

    public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
