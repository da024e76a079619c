// Stand-in for the game itself (its types live in the global namespace): characters, players,
// creature AIs, items, weather, biomes, the network objects, the HUD and its menu, with plain vanilla bodies.
// Not the game: creatures sense, chase, attack and flee in the simplest way that still lets the
// mod's patches act on real calls. The methods the mod patches are kept out of line.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Replicated object data lives in per-type dictionaries keyed by stable string hashes. ZNet
/// creates the ZDOMan in its Awake, and each ZNetView then creates and owns a ZDO, so ZNet must
/// wake first or views get no ZDO and health, alert state and player id fall back to their
/// defaults. Creatures move along a direction set each frame by MonsterAI, which chases and attacks
/// the nearest sensed enemy, or by AnimalAI, which flees until the enemy has been out of its senses
/// for a set time. BaseAI.Update runs either one only on the owner while the character lives.
/// Players, AIs, heightmaps and mists join static lists in Awake and leave them in OnDestroy, so
/// lookups see them only while they exist.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 5381;
            // This mix is not the game's own, so a hash made here need not equal the one the game
            // gives for the same string.
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The game's own ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

/// <summary>One replicated object's data, by key hash, and the peer that owns it.</summary>
public class ZDO
{
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();
    private int _prefab;
    private long _owner;

    public ZDOID m_uid;

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => ZDOMan.instance != null && _owner == ZDOMan.instance.SessionID;

    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetInt(int hash, out int value) => _ints.TryGetValue(hash, out value);
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetFloat(int hash, out float value) => _floats.TryGetValue(hash, out value);
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetString(int hash, out string value) => _strings.TryGetValue(hash, out value);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) => _ints[hash] = value;
    public void Set(int hash, float value) => _floats[hash] = value;
    public void Set(int hash, long value) => _longs[hash] = value;
    public void Set(int hash, string value) => _strings[hash] = value;
    public void Set(int hash, byte[] value) => _bytes[hash] = value;
    public bool RemoveInt(int hash) => _ints.Remove(hash);
    public bool RemoveFloat(int hash) => _floats.Remove(hash);
}

/// <summary>Every ZDO of this session; the ZNet creates it.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;

    public ZDOMan(long sessionId) { SessionID = sessionId; }

    /// <summary>This peer's id; ZDOs it creates are its own.</summary>
    public long SessionID { get; }

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(SessionID, ++_nextId) };
        zdo.SetPrefab(prefab);
        zdo.SetOwner(SessionID);
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) _zdos.Remove(zdo.m_uid); }
}

/// <summary>A connected peer, as the server sees it.</summary>
public class ZNetPeer
{
    public ZDOID m_characterID;
    public string m_playerName = "";
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_sessionId = 1L;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(m_sessionId);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        foreach (Player p in Player.GetAllPlayers())
            if (p.m_nview != null && p.m_nview.IsValid()) list.Add(p.m_nview.GetZDO());
        return list;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}

/// <summary>Binds an object to its ZDO, created at Awake and owned by this peer.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        string prefab = gameObject.name;
        int cut = prefab.IndexOf('(');
        if (cut > 0) prefab = prefab.Substring(0, cut);
        // Every view here makes a fresh ZDO owned by this peer, whereas the game can also bind a
        // view to a ZDO that arrives from another peer.
        m_zdo = ZDOMan.instance?.CreateNewZDO(prefab.GetStableHashCode());
    }

    private void OnDestroy()
    {
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class EnvSetup
{
    public string m_name = "";
}

/// <summary>The current environment (weather); the host sets it with RenderSettings.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

/// <summary>A square tile of terrain with one biome.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 d = point - h.transform.position;
            if (Math.Abs(d.x) <= h.m_width * 0.5f && Math.Abs(d.z) <= h.m_width * 0.5f) return h.m_biome;
        }
        return Biome.None;
    }
}

/// <summary>A sphere of Mistlands mist that blocks sight through it.</summary>
public class ParticleMist : MonoBehaviour
{
    private static readonly List<ParticleMist> s_mists = new List<ParticleMist>();
    public float m_radius = 10f;

    private void Awake() { s_mists.Add(this); }
    private void OnDestroy() { s_mists.Remove(this); }

    public static bool IsMistBlocked(Vector3 start, Vector3 end)
    {
        foreach (ParticleMist m in s_mists)
        {
            Vector3 ab = end - start;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(m.transform.position - start, ab) / ab.sqrMagnitude) : 0f;
            if ((start + ab * t - m.transform.position).sqrMagnitude <= m.m_radius * m.m_radius) return true;
        }
        return false;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon;

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Legs, Shoulder }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_armor;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) w += item.m_shared.m_weight;
        return w;
    }
}

/// <summary>The item database: every item prefab.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Run = 102, Sneak = 101 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);

    /// <summary>Level over 100: 0 untrained, 1 mastered.</summary>
    public float GetSkillFactor(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level / 100f : 0f;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public Transform m_eye;
    public ZNetView m_nview;
    public Animator m_animator;
    public Action<float, Character> m_onDamaged;

    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouchToggled;
    private Vector3 m_currentVel;
    private bool m_dead;
    private CapsuleCollider m_collider;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform);
            m_eye.localPosition = new Vector3(0f, m_collider != null ? m_collider.height * 0.85f : 1.6f, 0f);
        }
    }

    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && !IsDead()) UpdateWalking(Time.deltaTime);
    }

    /// <summary>
    /// Picks this frame's speed from the gait (crouching, or carrying too much, slows to the sneak
    /// speed) and moves along the move direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        float speed = m_speed;
        if (m_run) speed = m_runSpeed;
        if (m_walk) speed = m_walkSpeed;
        if (IsCrouching() || IsEncumbered()) speed = m_crouchSpeed;
        Vector3 dir = m_moveDir.magnitude > 1f ? m_moveDir.normalized : m_moveDir;
        m_currentVel = dir * speed;
        transform.position += m_currentVel * dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 1e-6f) transform.LookAt(transform.position + dir); }
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public void SetCrouch(bool crouch) { m_crouchToggled = crouch; }

    public virtual bool IsPlayer() => false;
    public virtual bool IsCrouching() => m_crouchToggled;
    public virtual bool IsEncumbered() => false;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public Vector3 GetVelocity() => m_currentVel;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>A hit: health drops, the damage callback runs, and at zero health the character dies.</summary>
    public void Damage(float damage, Character attacker)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - damage);
        m_onDamaged?.Invoke(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public float m_attackDamage = 10f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public Inventory m_inventory = new Inventory();
    private float m_lastAttack = float.NegativeInfinity;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Swings at the target: a hit when it stands within reach, at most once per interval.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (Time.time - m_lastAttack < m_attackInterval) return false;
        m_lastAttack = Time.time;
        // The hit lands at once, unlike the game, where an attack plays an animation and damage
        // comes later from the weapon's hit check.
        if (target != null && Vector3.Distance(transform.position, target.transform.position) <= m_attackRange + target.GetRadius())
            target.Damage(m_attackDamage, this);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "";
    public float m_maxCarryWeight = 300f;
    public bool m_debugFly;
    public bool m_ghostMode;
    public Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Runs once the player has spawned into the world; the host's own player becomes the local one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        if (m_nview != null && m_nview.IsOwner()) m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_playerName = name;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_playerName;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public override bool IsPlayer() => true;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    /// <summary>How far into a creature's view range the player may be seen: crouching halves it.</summary>
    public float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;
}

/// <summary>The creature brain: senses, alert state, and the moves the subclasses drive.</summary>
public class BaseAI : MonoBehaviour
{
    public static int m_viewBlockMask;
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;
    public bool m_mistVision;
    public float m_moveMinAngle = 10f;
    public bool m_sleeping;
    public Character m_character;
    public ZNetView m_nview;

    /// <summary>The enabled AIs.</summary>
    public static List<BaseAI> BaseAIInstances => s_instances.FindAll(ai => ai.isActiveAndEnabled);

    /// <summary>Every AI between Awake and OnDestroy, enabled or not.</summary>
    public static List<BaseAI> GetAllInstances() => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        if (m_viewBlockMask == 0)
            m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner() && m_character != null && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt) => true;

    private Vector3 EyePoint => m_character.m_eye != null ? m_character.m_eye.position : transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target)
        => CanSenseTarget(transform, EyePoint, m_hearRange, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target, false, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
        => CanSeeTarget(transform, EyePoint, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    /// <summary>
    /// Hearing here is distance alone, while the game also requires the target's noise to reach the
    /// listener.
    /// </summary>
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, Character target, bool passiveAggresive, bool isTamed)
        => CanHearTarget(me, hearRange, target) || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, target);

    /// <summary>Within the view range, inside the view cone unless alerted, a clear ray and no mist.</summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (target == null) return false;
        Vector3 to = target.transform.position - me.position;
        if (to.magnitude > viewRange) return false;
        if (!alerted && Vector3.Angle(me.forward, new Vector3(to.x, 0f, to.z)) > viewAngle * 0.5f) return false;
        Vector3 aim = target.IsCrouching() ? target.GetCenterPoint() : (target.m_eye != null ? target.m_eye.position : target.transform.position);
        Vector3 ray = aim - eyePoint;
        if (Physics.Raycast(eyePoint, ray, ray.magnitude, m_viewBlockMask)) return false;
        return mistVision || !ParticleMist.IsMistBlocked(eyePoint, aim);
    }

    /// <summary>Within hearing range.</summary>
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
        => target != null && Vector3.Distance(me.position, target.transform.position) <= hearRange;

    public void Alert() { if (!IsAlerted()) SetAlerted(true); }
    public void SetAlerted(bool alert) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert ? 1 : 0); }
    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_alert) == 1;
    public bool IsSleeping() => m_sleeping;
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Creatures are the enemies of players, and of nothing else; a tamed one sides with players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        // This stub decides by IsPlayer and taming alone and ignores m_faction and m_group, unlike
        // the game, whose rule compares factions and groups.
        if (a == null || b == null || a == b || a.IsPlayer() == b.IsPlayer()) return false;
        return !(a.IsTamed() || b.IsTamed());
    }

    /// <summary>The nearest enemy this creature can sense.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.PositiveInfinity;
        foreach (Character c in FindObjectsOfType<Character>())
        {
            if (c.IsDead() || !IsEnemy(c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDist && CanSenseTarget(c)) { best = c; bestDist = d; }
        }
        return best;
    }

    /// <summary>Walks toward the point; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) { StopMoving(); return true; }
        m_character.SetLookDir(to);
        m_character.SetMoveDir(to.normalized);
        m_character.SetRun(run);
        return false;
    }

    /// <summary>Runs directly away from the point.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-6f) away = transform.forward;
        m_character.SetLookDir(away);
        m_character.SetMoveDir(away.normalized);
        m_character.SetRun(true);
        return true;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public Vector3 m_lastKnownTargetPos;
    public float m_giveUpTime = 30f;
    private float m_timeSinceSensedTarget;

    public Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        if (target != null) m_lastKnownTargetPos = target.transform.position;
        m_timeSinceSensedTarget = 0f;
    }

    /// <summary>Takes the nearest sensed enemy as target, chases it and attacks within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        var self = m_character as Humanoid;
        UpdateTarget(self, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature == null) { StopMoving(); return true; }

        SetAlerted(true);
        float reach = self != null ? self.m_attackRange + m_targetCreature.GetRadius() : 2f;
        if (canSeeTarget && Vector3.Distance(transform.position, m_targetCreature.transform.position) <= reach)
        {
            StopMoving();
            m_character.SetLookDir(m_targetCreature.transform.position - transform.position);
            self?.StartAttack(m_targetCreature, false);
        }
        else
        {
            MoveTo(dt, m_lastKnownTargetPos, reach * 0.8f, true);
        }
        return true;
    }

    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            Character enemy = FindEnemy();
            if (enemy != null) SetTarget(enemy);
        }
        if (m_targetCreature == null) return;

        canSeeTarget = CanSeeTarget(m_targetCreature);
        canHearTarget = CanHearTarget(m_targetCreature);
        if (canSeeTarget || canHearTarget)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_timeSinceSensedTarget = 0f;
        }
        else if ((m_timeSinceSensedTarget += dt) > m_giveUpTime)
        {
            m_targetCreature = null;
        }
    }
}

public class AnimalAI : BaseAI
{
    public Character m_target;
    public float m_timeToSafe = 4f;
    private float m_inDangerTimer;

    /// <summary>Flees from a sensed enemy until it has been out of its senses for m_timeToSafe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target != null && m_target.IsDead()) m_target = null;
        if (m_target == null)
        {
            m_target = FindEnemy();
            m_inDangerTimer = 0f;
        }
        if (m_target == null) { StopMoving(); return true; }

        if (CanSenseTarget(m_target)) m_inDangerTimer = 0f;
        else if ((m_inDangerTimer += dt) > m_timeToSafe) { m_target = null; StopMoving(); return true; }
        Flee(dt, m_target.transform.position);
        return true;
    }
}

/// <summary>The game's in-world HUD: everything it shows hangs under m_rootObject.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The in-game menu. The game frees the mouse cursor while it is open.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void Show() { m_visible = true; }
    public void Hide() { m_visible = false; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}
