// Stand-in for the game's scene of networked objects: prefabs by name, one object per world object (ZDO),
// made for objects from the save or from other game instances, and kept in place with their ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene
{
    /// <summary>
    /// Keeps one ZNetView per ZDO: each Update makes an instance of the registered prefab for every
    /// ZDO that has no view yet, and hands that ZDO to the new view's Awake through Creating. It
    /// then drops entries whose view is gone and destroys views whose ZDO is no longer valid. For
    /// the rest, it copies the transform into the ZDO where this side owns it, and the ZDO into the
    /// transform otherwise. A view that wakes while Creating is null makes a fresh ZDO, hashed from
    /// its object's name with any "(Clone)" cut off.
    /// </summary>
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    internal static ZDO Creating;
    private static GameObject s_prefabRoot;

    /// <summary>A new prefab: a GameObject under an inactive root, so that nothing on it wakes until it is copied.</summary>
    public static GameObject NewPrefab(string name, params Type[] components)
    {
        if (s_prefabRoot == null) { s_prefabRoot = new GameObject("_Prefabs"); s_prefabRoot.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s_prefabRoot); }
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (!m_prefabs.Any(p => p.name == "Player")) m_prefabs.Add(NewPrefab("Player", typeof(ZNetView), typeof(Player)));
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZNetView view) { if (view.m_zdo != null && FindInstance(view.m_zdo) == view) m_instances.Remove(view.m_zdo); }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.All.ToList())
        {
            if (m_instances.ContainsKey(zdo) || !m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) continue;
            Creating = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { Creating = null; }
        }
        foreach (var pair in m_instances.ToList())
        {
            if (pair.Value == null) { m_instances.Remove(pair.Key); continue; }
            Transform t = pair.Value.transform;
            if (!pair.Key.IsValid()) { m_instances.Remove(pair.Key); UnityEngine.Object.Destroy(pair.Value.gameObject); }
            else if (pair.Key.IsOwner()) { pair.Key.SetPosition(t.position); pair.Key.SetRotation(t.rotation); }
            else { t.position = pair.Key.GetPosition(); t.rotation = pair.Key.GetRotation(); }
        }
    }
}

public partial class ZNetView
{
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    public bool m_syncInitialScale;
    internal ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZNetScene.Creating;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(name).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(this);

    internal static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
