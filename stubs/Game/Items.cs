// Stand-in for the game's world objects: items, drop tables, pickables, containers, rocks, pieces, portals and teleports.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Objects keep their state in their ZDO via ZComponent.Data; without a ZNetView, reads give
/// defaults and writes do nothing.
/// </summary>
public interface Hoverable
{
    string GetHoverName();
}

// Base for the stand-in's networked components: finds the object's ZDO.
public abstract class ZComponent : MonoBehaviour
{
    private ZNetView m_nview;
    protected ZDO Data { get { if (m_nview == null) m_nview = GetComponent<ZNetView>(); return m_nview != null ? m_nview.GetZDO() : null; } }
}

public class ItemDrop : MonoBehaviour, Hoverable
{
    public ItemData m_itemData = new ItemData();
    public string GetHoverName() => m_itemData?.m_shared?.m_name ?? name;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => m_shared?.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public struct DropData
    {
        public GameObject m_item;
    }
}

public class Pickable : ZComponent, Hoverable
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool GetPicked() => Data?.GetBool(ZDOVars.s_picked) ?? false;
    // Picking stores the time (game ticks: 10^7 per game second) the plant would respawn from.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetPicked()) return false;
        Data?.Set(ZDOVars.s_picked, true);
        Data?.Set(ZDOVars.s_pickedTime, (long)(Time.time * 1e7));
        return true;
    }
    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName :
        m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().GetHoverName() : name;
}

public class Container : ZComponent, Hoverable
{
    public string m_name = "Chest";
    public DropTable m_defaultItems = new DropTable();
    public bool IsInUse() => Data?.GetInt(ZDOVars.s_inUse) == 1;
    public void SetInUse(bool inUse) => Data?.Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    // Opens the container: marks it in use and shows it in the inventory (closing clears the mark).
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || IsInUse()) return false;
        SetInUse(true);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }
    public string GetHoverName() => m_name;
}

// Rocks split into areas; each area has health kept in the ZDO.
internal static class RockAreas
{
    internal static float Health(ZDO zdo, int area, float full) => zdo?.GetFloat(("Health" + area).GetStableHashCode(), full) ?? full;
    internal static void Damage(ZDO zdo, int area, float damage, float full) =>
        zdo?.Set(("Health" + area).GetStableHashCode(), Mathf.Max(0f, Health(zdo, area, full) - damage));
    internal static bool AllDestroyed(ZDO zdo, int areas, float full) =>
        Enumerable.Range(0, areas).All(i => Health(zdo, i, full) <= 0f);
}

public class MineRock : ZComponent, Hoverable
{
    public string m_name = "";
    public DropTable m_dropItems = new DropTable();
    public float m_health = 30f;
    public int m_areaCount = 3;
    /// <summary>
    /// The game's rocks take hit data and drop items; here damage only lowers an area's stored
    /// health, floored at zero, and nothing is dropped or destroyed.
    /// </summary>
    public void Damage(int area, float damage) => RockAreas.Damage(Data, area, damage, m_health);
    private bool AllDestroyed() => RockAreas.AllDestroyed(Data, m_areaCount, m_health);
    public string GetHoverName() => m_name;
}

public class MineRock5 : ZComponent, Hoverable
{
    public string m_name = "";
    public DropTable m_dropItems = new DropTable();
    public float m_health = 80f;
    public int m_areaCount = 5;
    public void Damage(int area, float damage) => RockAreas.Damage(Data, area, damage, m_health);
    private bool AllDestroyed() => RockAreas.AllDestroyed(Data, m_areaCount, m_health);
    public string GetHoverName() => m_name;
}

/// <summary>
/// These bodies are empty, unlike the game's damage, drop and generation code.
/// </summary>
public class Destructible : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

public class SapCollector : MonoBehaviour
{
    public string m_name = "";
}

// A dungeon entrance or exit: interacting moves the player to the target teleport.
public class Teleport : MonoBehaviour
{
    public string m_enterText = "";
    public Teleport m_targetPoint;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character == null) return false;
        return character.TeleportTo(m_targetPoint.transform.position);
    }
}

public class TeleportWorld : ZComponent, Hoverable
{
    public string GetText() => Data?.GetString(ZDOVars.s_tag) ?? "";
    public void SetText(string text) => Data?.Set(ZDOVars.s_tag, text ?? "");
    public string GetHoverName() => "$piece_portal";
}

// Mist volumes that block sight through them.
public class ParticleMist : MonoBehaviour
{
    public float m_radius = 10f;
    public static bool IsMistBlocked(Vector3 a, Vector3 b)
    {
        foreach (var mist in Resources.FindObjectsOfTypeAll<ParticleMist>())
        {
            if (mist == null || !mist.enabled || !mist.gameObject.activeInHierarchy) continue;
            Vector3 c = mist.transform.position, ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
            if ((a + ab * t - c).magnitude <= mist.m_radius) return true;
        }
        return false;
    }
}
