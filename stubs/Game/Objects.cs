// Stand-in for the game's networked-object core (ZDO, ZDOID, ZDOMan, ZNetScene, ZNetView, ZoneSystem, Location) and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SoftReferenceableAssets;

public struct ZDOID
{
    public long UserID { get; }
    private readonly uint m_id;
    public ZDOID(long userID, uint id) { UserID = userID; m_id = id; }
    public bool IsNone() => UserID == 0L && m_id == 0u;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)m_id * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override string ToString() => UserID + ":" + m_id;
}

// Networked object data: prefab hash, position and keyed values.
public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    internal bool m_valid = true;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public ZDO(ZDOID id, Vector3 position, int prefab) { m_uid = id; m_position = position; m_prefab = prefab; }
    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;
    public Action<ZDO> m_onZDODestroyed;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;
    public ZDOMan() { s_instance = this; }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    // Removes the ZDO and tells listeners, as the game does when an object is destroyed.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        m_onZDODestroyed?.Invoke(zdo);
    }
    public void Shutdown() { if (s_instance == this) s_instance = null; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
    // What the game's transform sync does: the ZDO follows the object.
    private void LateUpdate() { if (m_zdo != null) m_zdo.SetPosition(transform.position); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) =>
        m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    // Zones are 64 m squares; the active area reaches m_activeArea - 1 zones around the reference zone.
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        int area = (ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2) - 1;
        int Zone(float v) => Mathf.FloorToInt((v + 32f) / 64f);
        return Math.Abs(Zone(point.x) - Zone(refPoint.x)) <= area && Math.Abs(Zone(point.z) - Zone(refPoint.z)) <= area;
    }
    /// <summary>
    /// This stub always reports the area as ready, while the game's ZNetScene checks that the zones
    /// around the point are loaded and returns false until they are.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public IEnumerable<ZNetView> Instances => m_instances.Values;
    // Destroys a networked object and its ZDO (the game's ZNetScene.Destroy).
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null) { m_instances.Remove(zdo); view.SetZDO(null); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }
}

public class Location : MonoBehaviour
{
    public string m_discoverLabel = "";
    public float m_exteriorRadius = 20f;
    public float GetMaxRadius() => m_exteriorRadius;
    // The placed location whose radius (XZ) holds the point; an interior point matches the location above which it lies.
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var location in Resources.FindObjectsOfTypeAll<Location>())
            if (location != null && location.gameObject.activeInHierarchy &&
                Utils.DistanceXZ(point, location.transform.position) <= location.GetMaxRadius()) return location;
        return null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public static class StringExtensionMethods
{
    // Deterministic across runs and processes (the string hash the game uses for prefab names).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381, num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float x = v1.x - v0.x, z = v1.z - v0.z; return Mathf.Sqrt(x * x + z * z); }
    public static Camera GetMainCamera() => Camera.main;
}

public class Version
{
    /// <summary>
    /// This stub ignores the argument and returns a fixed string, while the game builds the string
    /// from its version fields and adds a build hash when asked.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5";
}

public class ZInput
{
    // Pointer in screen pixels; the host sets it (the game reads the mouse or gamepad cursor).
    public static Vector3 pointerPosition { get; set; }
}

namespace SoftReferenceableAssets
{
    // A handle to an asset loaded on demand; copies share the load state.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private sealed class Handle { public T asset; public int loads; }
        private readonly Handle m_handle;
        public SoftReference(T asset) { m_handle = new Handle { asset = asset }; }
        public bool IsValid => m_handle != null && m_handle.asset != null;
        public bool IsLoaded => m_handle != null && m_handle.loads > 0;
        public T Asset => IsLoaded ? m_handle.asset : null;
        /// <summary>
        /// Loading finishes at once in this stub: LoadAsync only bumps a counter, so Asset is
        /// non-null right after the call. The game's soft reference loads in the background and
        /// makes the asset available later.
        /// </summary>
        public void LoadAsync() => m_handle.loads++;
        public void Release() { if (m_handle.loads > 0) m_handle.loads--; }
    }
}

namespace Splatform
{
    public struct PlatformUserID { }
}
