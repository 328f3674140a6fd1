// Stand-in for the host game's characters and what they touch (Character, Humanoid, Player,
// HitData, ItemDrop, Tameable, EffectList, Piece, WearNTear, Destructible, Ship): only the members
// the plug-in calls, in plain working form. The methods the plug-in's patches hook are real,
// non-inlined methods with the names and parameters the patches expect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    /// <summary>Full health; a character starts with it.</summary>
    public float m_health = 100f;
    public float m_speed = 5f;
    internal Vector3 m_moveDir;
    float m_maxAirAltitude;
    SEMan m_seman = new SEMan();
    /// <summary>
    /// Current health, where -1 stands for full health, as GetHealth reads it; in this stub the
    /// value lives only in this field, unlike the host game, which keeps a character's health in
    /// the object's networked ZDO.
    /// </summary>
    float m_currentHealth = -1f;
    int m_level = 1;
    bool m_tamed;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        gameObject.layer = LayerMask.NameToLayer("character");
    }

    /// <summary>Moves the character along its move direction at its speed.</summary>
    void FixedUpdate()
    {
        if (m_moveDir != Vector3.zero) transform.position += m_moveDir * m_speed * Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() { s_characters.RemoveAll(c => c == null); return s_characters; }
    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public string GetHoverName() { return Localization.instance.Localize(m_name); }
    public int GetLevel() { return m_level; }
    public void SetLevel(int level) { m_level = level; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public bool IsDead() { return GetHealth() <= 0f; }
    bool IsOnGround() { return transform.position.y <= 0.1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { RPC_Damage(ZDOMan.GetSessionID(), hit); }

    /// <summary>Lowers health by the hit, alerts the victim's AI and lets it die at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        // In this stub the hit's total damage comes off health unchanged, with no resistances,
        // blocking or stagger as in the host game. For example, 100 health and a 30 hit leave 70,
        // and SetHealth clamps any overshoot to 0.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        BaseAI ai = GetBaseAI();
        if (ai != null && hit.GetAttacker() != null) ai.SetAlerted(true);
        if (IsDead()) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() { Destroy(gameObject); }
}

/// <summary>The status effects a character carries.</summary>
public class SEMan { List<object> m_statusEffects = new List<object>(); public void RemoveAllStatusEffects(bool quiet = false) { m_statusEffects.Clear(); } }

public class Humanoid : Character
{
    /// <summary>The item held in the right hand; null means bare hands.</summary>
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() { base.OnDeath(); }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    public override bool IsPlayer() { return true; }
    public static List<Player> GetAllPlayers() { s_players.RemoveAll(p => p == null); return s_players; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        return GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    /// <summary>Teleports finish at once, so a player is never caught between two places.</summary>
    public bool IsTeleporting() { return false; }
    bool TakeInput() { return !InventoryGui.IsVisible(); }
    public Ship GetStandingOnShip() { return Ship.s_currentShips.FirstOrDefault(s => s.m_players.Contains(this)); }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>A dead player stays in the world until the host respawns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() { m_moveDir = Vector3.zero; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { SetHealth(GetMaxHealth()); }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public float GetTotalDamage() { return m_damage; }
    public Character GetAttacker() { return m_attacker; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name = ""; }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }
}

/// <summary>Effects spawned at a place, one copy of each prefab.</summary>
public class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default(ZDOID))
    {
        return m_effectPrefabs.Select(prefab =>
        {
            GameObject go = Object.Instantiate(prefab, baseParent);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            return go;
        }).ToArray();
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_tamingTime = 1800f;
    /// <summary>Seconds a creature stays fed after it was tamed.</summary>
    public float m_fedDuration = 600f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    Character m_character;
    MonsterAI m_monsterAI;
    float m_fedTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_fedTime = Time.time;
    }

    bool IsHungry() { return Time.time - m_fedTime > m_fedDuration; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_character.GetHoverName();
        if (!m_character.IsTamed()) return text;
        text += Localization.instance.Localize(" ( $hud_tame )");
        if (m_commandable) text += Localization.instance.Localize("\n[$KEY_Use] " + (m_monsterAI.GetFollowTarget() != null ? "$hud_tamestay" : "$hud_tamefollow"));
        return text;
    }

    /// <summary>Using a tame, commandable creature makes it follow the user, or stay when it already does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_character.IsTamed() || !m_commandable) return false;
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
        }
        return true;
    }
}

/// <summary>Marks a built piece.</summary>
public class Piece : MonoBehaviour
{
    static readonly List<Piece> s_allPieces = new List<Piece>();

    void Awake() { s_allPieces.Add(this); }

    /// <summary>Standing pieces within the radius, nearest first.</summary>
    internal static IEnumerable<Piece> FindObjectsNear(Vector3 point, float radius)
    {
        return s_allPieces.Where(p => p != null && Vector3.Distance(p.transform.position, point) <= radius)
            .OrderBy(p => Vector3.Distance(p.transform.position, point));
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Ship : MonoBehaviour
{
    internal static readonly List<Ship> s_currentShips = new List<Ship>();
    /// <summary>Players standing on the deck.</summary>
    public readonly List<Player> m_players = new List<Player>();

    void Awake() { s_currentShips.Add(this); }
    static Ship GetLocalShip() { return s_currentShips.FirstOrDefault(s => s != null && s.m_players.Contains(Player.m_localPlayer)); }
}
