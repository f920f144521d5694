// Stand-in for Valheim's network and world-data classes (ZDO, ZDOMan, ZDOVars, ZPackage, ZNet, ZNetView, ZNetScene)
// and the string hash extension, written for HeimToolz's tests; not the game's code. Everything is local: no peers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = 5381;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 >= str.Length || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_tcData = "TCData".GetStableHashCode();
}

public static class ZNet
{
    public static long s_uid = 1L;

    /// <summary>
    /// Returns the settable field s_uid, which is 1 unless a test changes it, so every ZDO made in
    /// this process is owned by that one ID. In the game the ID comes from the network session.
    /// </summary>
    public static long GetUID()
    {
        return s_uid;
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null)
        {
            m_writer.Write(data);
            m_stream.Position = 0;
        }
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public class ZDO
{
    public long m_uid;
    public int m_prefab;
    public long m_owner;
    public bool m_valid = true;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision;
    public bool Persistent { get; set; } = true;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public bool IsValid() { return m_valid; }
    public int GetPrefab() { return m_prefab; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZNet.GetUID(); }
    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }

    public void Set(int hash, int value) { m_ints[hash] = value; DataRevision++; }
    public void Set(int hash, long value) { m_longs[hash] = value; DataRevision++; }
    public void Set(int hash, float value) { m_floats[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(int hash, string value) { m_strings[hash] = value; DataRevision++; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; DataRevision++; }

    public int GetInt(int hash, int defaultValue = 0) { int v; return m_ints.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { long v; return m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { int v; return m_ints.TryGetValue(hash, out v) ? v != 0 : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { string v; return m_strings.TryGetValue(hash, out v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { byte[] v; return m_byteArrays.TryGetValue(hash, out v) ? v : defaultValue; }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public const int IterativeBatchSize = 400;
    public readonly List<ZDO> m_objects = new List<ZDO>();
    public readonly Dictionary<long, ZDO> m_objectsByID = new Dictionary<long, ZDO>();
    private long m_nextUid = 1L;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = m_nextUid++, m_prefab = prefabHash, m_position = position, m_owner = ZNet.GetUID() };
        m_objects.Add(zdo);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objects.Remove(zdo);
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Adds up to IterativeBatchSize ZDOs of the prefab from position `index` on; true once the whole list was walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int added = 0;
        while (index < m_objects.Count && added < IterativeBatchSize)
        {
            ZDO zdo = m_objects[index++];
            if (zdo.GetPrefab() != hash) continue;
            zdos.Add(zdo);
            added++;
        }
        return index >= m_objects.Count;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    // Set by ZNetScene.CreateObject so that the next ZNetView.Awake binds to an existing ZDO.
    public static ZDO m_initZDO;
    public bool m_persistent = true;
    public ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            // When m_forceDisableInit is set or no ZDOMan exists, this view stays on the object
            // with no ZDO, so IsValid is false. The game's ZNetView destroys itself in that case.
            if (m_forceDisableInit || ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void SetZDO(ZDO zdo)
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = zdo;
        if (zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    public void ResetZDO()
    {
        SetZDO(null);
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public string GetPrefabName()
    {
        string name = gameObject.name ?? "";
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    // Local RPC: calls, on the components of this GameObject, the instance method `method(long sender, parameters...)`.
    public void InvokeRPC(string method, params object[] parameters)
    {
        // The game routes an RPC to the owner over the network and needs handlers registered with
        // ZNetView.Register. Here no registration is used. The first component with a method of
        // that name and matching parameter types is called at once, with the local UID as sender.
        // Any later matching components are skipped. An exception inside the handler is rethrown
        // unwrapped.
        if (parameters == null) parameters = new object[0];
        foreach (Component component in GetComponents<Component>())
        {
            if (component == null) continue;
            MethodInfo target = FindRpcMethod(component.GetType(), method, parameters);
            if (target == null) continue;
            object[] args = new object[parameters.Length + 1];
            args[0] = ZNet.GetUID();
            Array.Copy(parameters, 0, args, 1, parameters.Length);
            try
            {
                target.Invoke(component, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return;
        }
        Debug.LogWarning("ZNetView.InvokeRPC: no handler " + method + " on " + gameObject.name);
    }

    private static MethodInfo FindRpcMethod(Type type, string name, object[] parameters)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != parameters.Length + 1 || ps[0].ParameterType != typeof(long)) continue;
                bool ok = true;
                for (int i = 0; i < parameters.Length && ok; i++)
                {
                    Type pt = ps[i + 1].ParameterType;
                    object a = parameters[i];
                    ok = a == null ? !pt.IsValueType : pt.IsInstanceOfType(a);
                }
                if (ok) return m;
            }
        }
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        if (m_namedPrefabs.TryGetValue(hash, out prefab) && prefab != null) return prefab;
        return null;
    }

    // Instantiates the prefab of an existing ZDO and binds the copy's ZNetView to it.
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null) return null;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            return go;
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    // Destroys the object together with its world record.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            else zdo.m_valid = false;
        }
        UnityEngine.Object.Destroy(go);
    }

    public void AddInstance(ZDO zdo, ZNetView view)
    {
        if (zdo != null) m_instances[zdo] = view;
    }

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        ZNetView current;
        if (zdo != null && m_instances.TryGetValue(zdo, out current) && ReferenceEquals(current, view)) m_instances.Remove(zdo);
    }
}
