// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing
// database with handles, object ids, symbol tables and transactions (commit keeps; abort drops
// what was added and restores what was erased).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20
    }

    public partial struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public override bool Equals(object o) => o is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public partial struct ObjectId : IComparable<ObjectId>
    {
        internal ObjectId(Database db, long handle) { Database = db; _handle = handle; }
        private readonly long _handle;
        public static ObjectId Null => default;
        public Database Database { get; }
        public Handle Handle => new Handle(_handle);
        public bool IsNull => Database == null || _handle == 0;
        public bool IsValid => !IsNull && Database.Find(_handle) != null;
        public bool IsErased => IsValid && Database.Find(_handle).IsErased;
        internal DBObject Target => Database?.Find(_handle);
        public DBObject GetObject(OpenMode mode) => Target ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
        public int CompareTo(ObjectId other) => _handle.CompareTo(other._handle);
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a._handle == b._handle && (a._handle == 0 || a.Database == b.Database);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override string ToString() => "(" + _handle + ")";
    }

    public partial class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public partial class DBObject : RXObject
    {
        public Database Database { get; internal set; }
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; internal set; }
        /// <summary>
        /// Does nothing in this stub, because objects carry no open mode. AutoCAD upgrades an
        /// object opened for read so that it is open for write.
        /// </summary>
        public void UpgradeOpen() { }
        public void Erase() => Erase(true);
        public void Erase(bool erase)
        {
            if (IsErased == erase) return;
            IsErased = erase;
            Database?.TransactionManager.TopTransaction?.NoteErased(this, erase);
        }
        public virtual object Clone() => MemberwiseClone();
        internal DBObject Detached()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null; c.ObjectId = ObjectId.Null; c.OwnerId = ObjectId.Null; c.IsErased = false;
            return c;
        }
    }

    public partial class Database : IDisposable
    {
        private long _next = 0x10;
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();

        public Database() : this(true, true) { }
        /// <summary>
        /// Both flags are ignored, so every database gets the default tables and records. AutoCAD
        /// builds an empty database when buildDefaultDrawing is false.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Register(new BlockTable());
            LayerTableId = Register(new LayerTable());
            DimStyleTableId = Register(new DimStyleTable());
            TextStyleTableId = Register(new TextStyleTable());
            LinetypeTableId = Register(new LinetypeTable());
            var bt = (BlockTable)BlockTableId.Target;
            bt.AddRecord(new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true });
            bt.AddRecord(new BlockTableRecord { Name = BlockTableRecord.PaperSpace, IsLayout = true });
            Clayer = ((LayerTable)LayerTableId.Target).AddRecord(new LayerTableRecord { Name = "0" });
            foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" })
                ((LinetypeTable)LinetypeTableId.Target).AddRecord(new LinetypeTableRecord { Name = lt });
            Textstyle = ((TextStyleTable)TextStyleTableId.Target).AddRecord(new TextStyleTableRecord { Name = "Standard" });
            Dimstyle = ((DimStyleTable)DimStyleTableId.Target).AddRecord(new DimStyleTableRecord { Name = "Standard" });
            Celtype = ((LinetypeTable)LinetypeTableId.Target)["ByLayer"];
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        /// <summary>
        /// Always model space in this stub. In AutoCAD this follows the active space, so it is a
        /// paper space block while a layout is current.
        /// </summary>
        public ObjectId CurrentSpaceId => ((BlockTable)BlockTableId.Target)[BlockTableRecord.ModelSpace];
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public int Lunits { get; set; } = 2;
        public double Textsize { get; set; } = 2.5;
        public string Filename { get; set; } = "";
        public ObjectId ContinuousLinetype => ((LinetypeTable)LinetypeTableId.Target)["Continuous"];
        public Geometry.Point3d Extmin => ModelExtents().MinPoint;
        public Geometry.Point3d Extmax => ModelExtents().MaxPoint;
        private Geometry.Extents3d ModelExtents()
        {
            var pts = new List<Geometry.Point3d>();
            foreach (var id in (BlockTableRecord)CurrentSpaceId.Target)
                if (id.Target is Entity e) { try { var x = e.GeometricExtents; pts.Add(x.MinPoint); pts.Add(x.MaxPoint); } catch { } }
            // an empty drawing reports inverted extents, as AutoCAD does
            return pts.Count == 0 ? new Geometry.Extents3d(new Geometry.Point3d(1e20, 1e20, 1e20), new Geometry.Point3d(-1e20, -1e20, -1e20)) : Geometry.Extents3d.Of(pts);
        }

        /// <summary>Adds the named line type; there are no .lin files here, so the record carries the name only.</summary>
        public void LoadLineTypeFile(string name, string fileName)
        {
            var lt = (LinetypeTable)LinetypeTableId.Target;
            if (!lt.Has(name)) lt.AddRecord(new LinetypeTableRecord { Name = name, AsciiDescription = fileName });
        }

        public event DatabaseIOEventHandler SaveComplete;
        /// <summary>The host saves the drawing and then calls this.</summary>
        public void RaiseSaveComplete(string fileName) { Filename = fileName; SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName)); }

        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved) =>
            _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;

        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

        internal ObjectId Register(DBObject obj)
        {
            if (!obj.ObjectId.IsNull && obj.Database == this) return obj.ObjectId;
            var id = new ObjectId(this, _next++);
            obj.Database = this;
            obj.ObjectId = id;
            _objects[id.Handle.Value] = obj;
            TransactionManager.TopTransaction?.NoteAdded(obj);
            return id;
        }

        internal void Remove(DBObject obj)
        {
            _objects.Remove(obj.ObjectId.Handle.Value);
            if (!obj.OwnerId.IsNull && obj.OwnerId.Target is BlockTableRecord owner) owner.Ids.Remove(obj.ObjectId);
            if (!obj.OwnerId.IsNull && obj.OwnerId.Target is SymbolTable table) table.Forget(obj.ObjectId);
        }

        /// <summary>
        /// Disposal does nothing here. In AutoCAD it frees the underlying native database.
        /// </summary>
        public void Dispose() { }
    }

    public partial class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public partial class TransactionManager
    {
        private readonly Database _db;
        private readonly Stack<Transaction> _stack = new Stack<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() { var t = new Transaction(_db, this); _stack.Push(t); return t; }
        public Transaction TopTransaction => _stack.Count > 0 ? _stack.Peek() : null;
        /// <summary>
        /// An empty body in this stub. AutoCAD queues the changed entities for a screen update.
        /// </summary>
        public void QueueForGraphicsFlush() { }
        internal Transaction OuterOf(Transaction t)
        {
            var list = _stack.ToList();
            var i = list.IndexOf(t);
            return i >= 0 && i + 1 < list.Count ? list[i + 1] : null;
        }

        internal void End(Transaction t)
        {
            if (_stack.Count > 0 && _stack.Peek() == t) _stack.Pop();
            else { var rest = _stack.Where(x => x != t).Reverse().ToList(); _stack.Clear(); foreach (var x in rest) _stack.Push(x); }
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly TransactionManager _tm;
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly List<(DBObject obj, bool erased)> _erased = new List<(DBObject, bool)>();
        private bool _done;

        internal Transaction(Database db, TransactionManager tm) { _db = db; _tm = tm; }

        public TransactionManager TransactionManager => _tm;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var o = id.Target;
            if (o == null) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput");
            if (o.IsErased && !openErased) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WasErased, "eWasErased");
            if (mode == OpenMode.ForWrite && o is Entity e && e.LayerId.Target is LayerTableRecord layer && layer.IsLocked)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.OnLockedLayer, "eOnLockedLayer");
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Database == null) _db.Register(obj);
        }

        internal void NoteAdded(DBObject obj) => _added.Add(obj);
        internal void NoteErased(DBObject obj, bool erased) => _erased.Add((obj, erased));

        public void Commit()
        {
            if (_done) return;
            _done = true;
            var outer = NextOuter();
            if (outer != null) { outer._added.AddRange(_added); outer._erased.AddRange(_erased); }
            _tm.End(this);
        }

        public void Abort()
        {
            if (_done) return;
            _done = true;
            for (int i = _erased.Count - 1; i >= 0; i--) _erased[i].obj.IsErased = !_erased[i].erased;
            foreach (var o in _added) _db.Remove(o);
            _tm.End(this);
        }

        private Transaction NextOuter() => _tm.OuterOf(this);

        public void Dispose() { if (!_done) Abort(); }
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public bool Has(string name) => Lookup(name) != null;
        public ObjectId this[string name] => Lookup(name)?.ObjectId ?? throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound");
        public ObjectId Add(SymbolTableRecord record) => AddRecord(record);

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey, "eDuplicateRecordName");
            var id = Database.Register(record);
            record.OwnerId = ObjectId;
            _ids.Add(id);
            return id;
        }

        internal void Forget(ObjectId id) => _ids.Remove(id);

        private SymbolTableRecord Lookup(string name) =>
            _ids.Select(i => i.Target as SymbolTableRecord)
                .FirstOrDefault(r => r != null && !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() => _ids.Where(i => i.Target != null && !i.Target.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockTable : SymbolTable { }
    public partial class LayerTable : SymbolTable { }
    public partial class DimStyleTable : SymbolTable { }
    public partial class TextStyleTable : SymbolTable { }
    public partial class LinetypeTable : SymbolTable { }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        public bool IsLayout { get; set; }
        /// <summary>
        /// Fixed at false in this stub. AutoCAD reports true for blocks attached as external
        /// references.
        /// </summary>
        public bool IsFromExternalReference => false;

        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Register(entity);
            entity.OwnerId = ObjectId;
            Ids.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => i.Target != null && !i.Target.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    }

    public partial class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
    }

    public partial class TextStyleTableRecord : SymbolTableRecord { }

    public partial class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimexo { get; set; } = 0.625;
        public double Dimexe { get; set; } = 1.25;
        public double Dimscale { get; set; } = 1;
        public int Dimdec { get; set; } = 2;
        public double Dimgap { get; set; } = 0.625;
        public int Dimtad { get; set; }
        public bool Dimtix { get; set; }
        public bool Dimtoh { get; set; } = true;
        public bool Dimtih { get; set; } = true;
        public bool Dimtofl { get; set; }
        public bool Dimsoxd { get; set; }
        public Colors.Color Dimclrd { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
        public Colors.Color Dimclre { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
        public Colors.Color Dimclrt { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0);
    }

    public partial class ViewTableRecord : SymbolTableRecord
    {
        public Geometry.Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Geometry.Point3d Target { get; set; }
        public Geometry.Vector3d ViewDirection { get; set; } = Geometry.Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }
}
