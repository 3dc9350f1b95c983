// Stand-in for the game's data layer: packages, object ids, world objects (ZDO) and their manager, zones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The hash here differs from the game's own stable hash, so key and prefab hashes made
        // with this stub do not match the game's values. A null string hashes as the empty string
        // here, while the game's method throws on null.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public partial class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public byte[] GetArray() => _stream.ToArray();
    public int Size() => (int)_stream.Length;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Position => (int)_stream.Position;

    private BinaryWriter W { get { _stream.Seek(0, SeekOrigin.End); return _writer; } }
    public void Write(int v) => W.Write(v);
    public void Write(uint v) => W.Write(v);
    public void Write(long v) => W.Write(v);
    public void Write(ushort v) => W.Write(v);
    public void Write(float v) => W.Write(v);
    public void Write(double v) => W.Write(v);
    public void Write(bool v) => W.Write(v);
    public void Write(byte v) => W.Write(v);
    public void Write(string v) => W.Write(v ?? "");
    public void Write(byte[] v) { W.Write(v.Length); W.Write(v); }
    public void Write(Vector3 v) { W.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Quaternion v) { W.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); _writer.Write(v.w); }
    public void Write(ZDOID v) { W.Write(v.UserID); _writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public ushort ReadUShort() => _reader.ReadUInt16();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>Writes a value of one of the types above by its runtime type.</summary>
    public void WriteObject(object v)
    {
        switch (v)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case byte by: Write(by); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case Vector3 p: Write(p); break;
            case Quaternion q: Write(q); break;
            case ZDOID z: Write(z); break;
            case ZPackage z: Write(z); break;
            default: throw new ArgumentException("ZPackage cannot hold " + v?.GetType());
        }
    }

    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage cannot hold " + t);
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => (x * 73856093) ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

namespace Common
{
    public partial struct SimulationDistance
    {
        public int m_area, m_distantArea;
        public bool m_includeDistant;
        public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
    }
}

/// <summary>A world object's data: an id, a prefab, a place, an owner and values by key hash.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision;
    internal uint OwnerRevision;
    public bool Persistent;
    public bool Distant;
    private int _prefab;
    private long _owner;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
    internal bool Destroyed;

    public bool IsValid() => !Destroyed;
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) { _prefab = prefab; Changed(); }
    public long GetOwner() => _owner;
    public bool HasOwner() => _owner != 0L;
    public void SetOwner(long owner) { if (_owner == owner) return; _owner = owner; OwnerRevision++; Changed(); }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos)
    {
        if (_position == pos) return;
        ZDOMan.instance?.Moved(this, _position, pos);
        _position = pos;
        Changed();
    }
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rot) { if (_rotation == rot) return; _rotation = rot; Changed(); }
    public Vector2s GetSector() => ZoneSystem.GetZone(_position);

    private void Changed() => DataRevision++;
    private void Put(int key, object value)
    {
        if (Values.TryGetValue(key, out object old) && Same(old, value)) return;
        Values[key] = value;
        Changed();
        ZDOMan.instance?.ValueSet(this, key);
    }
    private static bool Same(object a, object b) => a is byte[] x && b is byte[] y ? x.AsSpan().SequenceEqual(y) : Equals(a, b);
    private T Read<T>(int key, T def) => Values.TryGetValue(key, out object v) && v is T t ? t : def;

    public void Set(int key, int value, bool okForNotOwner = false) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value);
    public void Set(int key, string value) => Put(key, value ?? "");
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, Quaternion value) => Put(key, value);
    public void Set(int key, byte[] value) => Put(key, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int key, int defaultValue = 0) => Read(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Read(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Read(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Read(key, defaultValue);
    public string GetString(int key, string defaultValue = "") => Read(key, defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Read(key, defaultValue);
    public Quaternion GetQuaternion(int key, Quaternion defaultValue) => Read(key, defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Read(key, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    /// <summary>The whole object, for the world save and for other game instances.</summary>
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(DataRevision); pkg.Write(Persistent); pkg.Write(Distant);
        pkg.Write(_prefab); pkg.Write(_owner); pkg.Write(OwnerRevision); pkg.Write(_position); pkg.Write(_rotation);
        pkg.Write(Values.Count);
        foreach (var kv in Values)
        {
            pkg.Write(kv.Key);
            pkg.Write(Array.IndexOf(Kinds, kv.Value.GetType()));
            pkg.WriteObject(kv.Value);
        }
    }

    internal void Deserialize(ZPackage pkg)
    {
        DataRevision = pkg.ReadUInt(); Persistent = pkg.ReadBool(); Distant = pkg.ReadBool();
        _prefab = pkg.ReadInt(); _owner = pkg.ReadLong(); OwnerRevision = pkg.ReadUInt();
        var pos = pkg.ReadVector3();
        if (pos != _position) { ZDOMan.instance?.Moved(this, _position, pos); _position = pos; }
        _rotation = pkg.ReadQuaternion();
        Values.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            int key = pkg.ReadInt();
            Values[key] = pkg.ReadObject(Kinds[pkg.ReadInt()]);
        }
    }

    private static readonly Type[] Kinds = { typeof(int), typeof(long), typeof(float), typeof(bool), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte[]) };
}

/// <summary>All world objects of this game instance, by id and by zone.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    /// <summary>
    /// The game's sector grid is 512 sectors wide and keeps objects beyond it in a separate table.
    /// Here an object more than 200 zones from the centre on either axis is still kept by id, but
    /// no sector lookup finds it.
    /// </summary>
    private const int Half = 200, Width = 2 * Half;
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;
    internal readonly List<ZDOID> DestroyedIds = new List<ZDOID>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, _nextId++) };
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        Add(zdo, position);
        return zdo;
    }

    internal ZDO Add(ZDO zdo, Vector3 position)
    {
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        Moved(zdo, new Vector3(float.NaN, 0f, 0f), position);
        AddIfPortal(zdo, zdo.GetPrefab());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public IEnumerable<ZDO> All => m_objectsByID.Values;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        DestroyedIds.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        Bucket(zdo.GetSector())?.Remove(zdo);
        zdo.Destroyed = true;
    }

    /// <summary>Called for every object added or changed; a hook point for the parts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddIfPortal(ZDO zdo, int prefabHash) { }

    internal void ValueSet(ZDO zdo, int key) { if (m_objectsByID.ContainsKey(zdo.m_uid)) AddIfPortal(zdo, zdo.GetPrefab()); }

    internal void Moved(ZDO zdo, Vector3 from, Vector3 to)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        Vector2s b = ZoneSystem.GetZone(to);
        if (!float.IsNaN(from.x))
        {
            if (ZoneSystem.GetZone(from) == b) return;
            Bucket(ZoneSystem.GetZone(from))?.Remove(zdo);
        }
        int i = Index(b);
        if (i >= 0) (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo);
    }

    private static int Index(Vector2s s)
        => s.x < -Half || s.x >= Half || s.y < -Half || s.y >= Half ? -1 : (s.y + Half) * Width + s.x + Half;
    private List<ZDO> Bucket(Vector2s s) { int i = Index(s); return i < 0 ? null : m_objectsBySector[i]; }

    private void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        var bucket = Bucket(sector);
        if (bucket != null) objects.AddRange(bucket);
    }

    public void FindSectorObjects(Vector2s sector, Common.SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = Math.Max(distance.m_area, 0);
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                var bucket = Bucket(new Vector2s(x, y));
                if (bucket == null) continue;
                foreach (var z in bucket)
                    if (!z.Distant || distance.m_includeDistant) sectorObjects.Add(z);
                    else distantSectorObjects?.Add(z);
            }
    }

    /// <summary>The persistent objects, as the world save holds them.</summary>
    internal void Save(ZPackage pkg)
    {
        var kept = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        pkg.Write(_nextId);
        pkg.Write(kept.Count);
        foreach (var z in kept) z.Serialize(pkg);
    }

    internal void Load(ZPackage pkg)
    {
        _nextId = Math.Max(_nextId, pkg.ReadUInt());
        for (int i = pkg.ReadInt(); i > 0; i--) Receive(pkg);
    }

    /// <summary>Takes in an object written by Serialize (from the save or from another game instance).</summary>
    internal ZDO Receive(ZPackage pkg)
    {
        var id = pkg.ReadZDOID();
        bool isNew = !m_objectsByID.TryGetValue(id, out ZDO zdo);
        if (isNew) zdo = new ZDO { m_uid = id };
        zdo.Deserialize(pkg);
        if (isNew) Add(zdo, zdo.GetPosition());
        else AddIfPortal(zdo, zdo.GetPrefab());
        return zdo;
    }
}

public partial class ZoneSystem
{
    public const float ZONE_SIZE = 64f;
    public static ZoneSystem instance;

    public partial struct SectorIndex { public int index; }

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + ZONE_SIZE / 2f) / ZONE_SIZE), Mathf.FloorToInt((point.z + ZONE_SIZE / 2f) / ZONE_SIZE));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * ZONE_SIZE, 0f, id.y * ZONE_SIZE);

    private void Awake() => instance = this;
}
