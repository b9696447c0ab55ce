// Stand-in for the game's characters: Character, Humanoid, Player, BaseAI (MonsterAI, AnimalAI) and CharacterDrop.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : ZComponent, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, MountainMonsters, Dverger }
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_tamed;
    // The values live in the ZDO once spawned (as in the game); the fields are the prefab defaults.
    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public int GetLevel() => Data?.GetInt(ZDOVars.s_level, m_level) ?? m_level;
    public void SetLevel(int level) { m_level = level; Data?.Set(ZDOVars.s_level, level); }
    public bool IsTamed() => Data?.GetBool(ZDOVars.s_tamed, m_tamed) ?? m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; Data?.Set(ZDOVars.s_tamed, tamed); }
    public bool IsDead() => m_health <= 0f;
    public bool InInterior() => InInterior(transform.position);
    // Dungeon interiors sit high above the world (about y = 5000), as in the game.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public virtual bool TeleportTo(Vector3 pos) => false;
    public virtual string GetHoverName() => m_name;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "Player";
    public float m_speed = 7f;
    public bool m_inCutscene;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;
    public Player() { m_faction = Faction.Players; }
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public override string GetHoverName() => m_playerName;
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
    // Teleporting takes a moment: the player is placed after 0.5 s and stops teleporting after 1.5 s.
    public override bool TeleportTo(Vector3 pos)
    {
        if (m_teleporting) return false;
        m_teleporting = true; m_teleportTimer = 0f; m_teleportTarget = pos;
        return true;
    }
    // False while a text field, console, menu, inventory or the large map takes the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() =>
        !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() &&
        !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !InCutscene();
    private void Update()
    {
        if (this != m_localPlayer) return;
        if (m_teleporting)
        {
            m_teleportTimer += Time.deltaTime;
            if (m_teleportTimer >= 0.5f && transform.position != m_teleportTarget) transform.position = m_teleportTarget;
            if (m_teleportTimer >= 1.5f) m_teleporting = false;
            return;
        }
        if (IsDead() || !TakeInput()) return;
        var move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (move != Vector3.zero) transform.position += move.normalized * (m_speed * Time.deltaTime);
    }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    public float m_speed = 3f;
    protected Character Self => GetComponent<Character>();
    // Players and their tamed creatures against everything else; same faction and the Dverger are peaceful.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool tamedA = a.IsTamed(), tamedB = b.IsTamed();
        var fa = tamedA ? Character.Faction.Players : a.m_faction;
        var fb = tamedB ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        return fa != Character.Faction.Dverger && fb != Character.Faction.Dverger;
    }
    protected void Step(Vector3 direction)
    {
        direction.y = 0f;
        if (direction != Vector3.zero) transform.position += direction.normalized * (m_speed * Time.deltaTime);
    }
}

// Hunts the local player when it is an enemy in view, stopping 2 m short.
public class MonsterAI : BaseAI
{
    private void Update()
    {
        var self = Self; var player = Player.m_localPlayer;
        if (self == null || player == null || self.IsDead() || player.IsDead() || !IsEnemy(self, player)) return;
        float distance = Utils.DistanceXZ(transform.position, player.transform.position);
        if (distance <= m_viewRange && distance > 2f) Step(player.transform.position - transform.position);
    }
}

// An animal: the mod tells it from monsters by its AI; it stays where it is.
public class AnimalAI : BaseAI { }

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}
