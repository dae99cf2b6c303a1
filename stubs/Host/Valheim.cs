// Stand-in for the Valheim game classes (global namespace), which can't be had here. Only the members
// the plug-in calls, patches or reads by name, doing the plain work they do in the game, with the
// nestings its hooks expect: RPC_Damage -> ApplyDamage -> SetHealth -> OnDeath, drops that wake as
// they spawn, inventories that move, add and remove items. Methods the plug-in patches are never
// inlined. Members marked "Host" are the host's side: what the game's own systems or a remote peer
// would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public struct ZDOID {
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object o) { return o is ZDOID z && z == this; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO {
    public ZDOID m_uid;
    long owner; int prefab; Vector3 position;
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    readonly Dictionary<int, byte[]> arrays = new Dictionary<int, byte[]>();
    public ZDO(ZDOID uid, long owner, int prefab, Vector3 position) { m_uid = uid; this.owner = owner; this.prefab = prefab; this.position = position; }
    public long GetOwner() { return owner; }
    public void SetOwner(long uid) { owner = uid; }
    public int GetPrefab() { return prefab; }
    public Vector3 GetPosition() { return position; }
    public int GetInt(string name, int defaultValue = 0) { return ints.TryGetValue(name, out int v) ? v : defaultValue; }
    public void Set(string name, int value) { ints[name] = value; }
    public bool GetBool(int hash, bool defaultValue = false) { return bools.TryGetValue(hash, out bool v) ? v : defaultValue; }
    public void Set(int hash, bool value) { bools[hash] = value; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return arrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }
    public void Set(int hash, byte[] value) { arrays[hash] = value; }
}

public static class ZDOVars {
    public static int s_dead = ZNetScene.Hash("dead");
    public static int s_items = ZNetScene.Hash("items");
}

public class ZDOMan {
    public static ZDOMan instance;
    static long sessionID;
    readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    uint next;
    public ZDOMan(long sessionID) { ZDOMan.sessionID = sessionID; instance = this; }
    public static long GetSessionID() { return sessionID; }
    /// <summary>A new object is owned by this process's session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab) { var z = new ZDO(new ZDOID(sessionID, ++next), sessionID, prefab, position); zdos[z.m_uid] = z; return z; }
    public ZDO GetZDO(ZDOID id) { return zdos.TryGetValue(id, out ZDO z) ? z : null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid) { zdos.Remove(uid); }
}

public interface ISocket { string GetHostName(); }
/// <summary>Host: a peer's connection, named by its platform account.</summary>
public class PeerSocket : ISocket {
    readonly string host;
    public PeerSocket(string host) { this.host = host; }
    public string GetHostName() { return host; }
}

/// <summary>Handlers are kept by name; Invoke records the call for the other end, and the host delivers an incoming call with Deliver.</summary>
public class ZRpc {
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    public readonly List<KeyValuePair<string, object[]>> sent = new List<KeyValuePair<string, object[]>>();
    public bool connected = true;
    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = f; }
    public void Invoke(string method, params object[] parameters) { sent.Add(new KeyValuePair<string, object[]>(method, parameters)); }
    public bool IsConnected() { return connected; }
    /// <summary>Host: runs the handler registered under the name, as an arriving call does.</summary>
    public void Deliver(string method, object argument) { if (handlers.TryGetValue(method, out Delegate f)) f.DynamicInvoke(this, argument); }
    /// <summary>Host: the first arguments of the calls sent under the name, oldest first.</summary>
    public List<T> Sent<T>(string method) { return sent.Where(c => c.Key == method).Select(c => (T)c.Value[0]).ToList(); }
}

public class ZNetPeer {
    public ZRpc m_rpc = new ZRpc();
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName;
    public bool m_ready = true;
    public bool IsReady() { return m_ready; }
}

public class ZNet : MonoBehaviour {
    public static ZNet instance;
    public bool m_isServer = true;
    public string m_worldName = "World";
    public double m_netTime = 1000;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    void Awake() { instance = this; }
    void Update() { m_netTime += Time.deltaTime; }
    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }
    public double GetTimeSeconds() { return m_netTime; }
    public string GetWorldName() { return m_worldName; }
}

/// <summary>Prefabs by hash. Host: AddPrefab names a prefab and how to build it; Spawn builds an instance with a ZNetView and a new ZDO, then wakes it.</summary>
public class ZNetScene {
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<int, Action<GameObject>> builds = new Dictionary<int, Action<GameObject>>();
    public ZNetScene() { instance = this; }
    /// <summary>
    /// This hash differs from the game's stable string hash, so prefab hashes and ZDO keys here
    /// don't match the game's values.
    /// </summary>
    public static int Hash(string name) { unchecked { int h = 5381; foreach (char c in name) h = h * 33 + c; return h; } }
    public GameObject AddPrefab(string name, Action<GameObject> build) {
        var prefab = new GameObject(name); prefab.SetActive(false); build(prefab);
        prefabs[Hash(name)] = prefab; builds[Hash(name)] = build; return prefab;
    }
    public GameObject GetPrefab(int hash) { return prefabs.TryGetValue(hash, out GameObject p) ? p : null; }
    public GameObject GetPrefab(string name) { return GetPrefab(Hash(name)); }
    public GameObject Spawn(string name, Vector3 position) {
        var go = new GameObject(name + "(Clone)"); go.SetActive(false); builds[Hash(name)](go);
        go.transform.position = position;
        var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.m_zdo = ZDOMan.instance.CreateNewZDO(position, Hash(name));
        go.SetActive(true); return go;
    }
    /// <summary>Removes the object from the network and the world.</summary>
    public void Destroy(GameObject go) {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null) { ZDOMan.instance.HandleDestroyedZDO(view.m_zdo.m_uid); view.m_zdo = null; }
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour {
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID(); }
}

public class ZPackage {
    readonly MemoryStream stream;
    public ZPackage() { stream = new MemoryStream(); }
    public ZPackage(byte[] data) { stream = new MemoryStream(data); }
    public void Write(int value) { new BinaryWriter(stream).Write(value); }
    public void Write(string value) { new BinaryWriter(stream).Write(value); }
    public int ReadInt() { return new BinaryReader(stream).ReadInt32(); }
    public string ReadString() { return new BinaryReader(stream).ReadString(); }
    public byte[] GetArray() { return stream.ToArray(); }
}

public class ZInput {
    public static ZInput instance;
    public DateTime m_lastInput = DateTime.Now;
    public static Vector2 m_leftStick, m_rightStick;
    public ZInput() { instance = this; }
    public DateTime GetLastInputTimer() { return m_lastInput; }
    public static Vector2 GetJoyLeftStick() { return m_leftStick; }
    public static Vector2 GetJoyRightStick() { return m_rightStick; }
}

public class World { public long m_uid; public string m_name; }
public class WorldGenerator {
    public static WorldGenerator instance;
    public World m_world;
    public WorldGenerator(World world) { m_world = world; instance = this; }
}
public class Game {
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public Game() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}
public class ObjectDB {
    public static ObjectDB instance;
    public List<Recipe> m_recipes = new List<Recipe>();
    public ObjectDB() { instance = this; }
}
public static class Utils {
    public static string GetPrefabName(GameObject gameObject) { string n = gameObject.name; int i = n.IndexOf("(Clone)", StringComparison.Ordinal); return i < 0 ? n : n.Substring(0, i); }
}
public class Heightmap { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class HitData {
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Poisoned }
    public ZDOID m_attacker;
    public HitType m_hitType;
    public float m_damage, m_poison, m_fire, m_spirit;
}

public class StatusEffect {
    public Character m_character;
    public float m_tickDamage = 5;
    public virtual void UpdateStatusEffect(float dt) { }
    protected void Tick(ref float left, HitData.HitType type) {
        if (left <= 0 || m_character.IsDead()) return;
        // The dt argument is ignored: each call takes one tick of up to m_tickDamage, where the
        // game spaces ticks by time; with 12 left and m_tickDamage 5, calls deal 5, 5 and then 2.
        float tick = Math.Min(left, m_tickDamage); left -= tick;
        m_character.ApplyDamage(new HitData { m_damage = tick, m_hitType = type });
    }
}
public class SE_Poison : StatusEffect {
    public float m_damageLeft;
    /// <summary>A stronger poison replaces what is left; a weaker one is ignored.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage) { if (damage >= m_damageLeft) m_damageLeft = damage; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) { Tick(ref m_damageLeft, HitData.HitType.Poisoned); }
}
public class SE_Burning : StatusEffect {
    public float m_damageLeft, m_spiritDamageLeft;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage) { if (damage <= 0) return false; m_damageLeft += damage; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage) { if (damage <= 0) return false; m_spiritDamageLeft += damage; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) { Tick(ref m_spiritDamageLeft, HitData.HitType.Burning); Tick(ref m_damageLeft, HitData.HitType.Burning); }
}

public class Character : MonoBehaviour {
    public float m_health = 100, m_maxHealth = 100;
    public bool m_boss, m_dead;
    public string m_ragdoll;
    protected HitData m_lastHit;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth; }
    public bool IsBoss() { return m_boss; }
    public bool IsDead() { return m_dead; }
    public virtual bool IsPlayer() { return false; }
    public bool IsEncumbered() { return false; }
    public bool IsRunning() { return false; }
    public bool IsSwimming() { return false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) { m_health = health; }
    /// <summary>A lower maximum clamps health through SetHealth.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_health > health) SetHealth(health); }
    /// <summary>A hit's poison or fire becomes a status effect, then its direct damage applies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) {
        // Unlike the game, no armor, resistance, blocking or ownership check runs here; a hit's
        // damage comes off health exactly as given.
        if (m_dead) return;
        if (hit.m_poison > 0) Effect<SE_Poison>().AddDamage(hit.m_poison);
        if (hit.m_fire > 0) Effect<SE_Burning>().AddFireDamage(hit.m_fire);
        if (hit.m_spirit > 0) Effect<SE_Burning>().AddSpiritDamage(hit.m_spirit);
        if (hit.m_damage > 0) ApplyDamage(hit);
    }
    T Effect<T>() where T : StatusEffect, new() {
        var effect = m_statusEffects.OfType<T>().FirstOrDefault();
        if (effect == null) m_statusEffects.Add(effect = new T { m_character = this });
        return effect;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit) {
        m_lastHit = hit;
        SetHealth(m_health - hit.m_damage);
        if (m_health <= 0f && !m_dead) OnDeath();
    }
    /// <summary>Host: a hit from attacker, as it arrives over the network.</summary>
    public void Damage(HitData hit) { RPC_Damage(ZDOMan.GetSessionID(), hit); }
    /// <summary>Host: one tick of every status effect.</summary>
    public void UpdateStatusEffects(float dt) { foreach (var effect in m_statusEffects.ToArray()) effect.UpdateStatusEffect(dt); }
    /// <summary>A creature leaves a ragdoll, or drops its loot at once, then is removed from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() {
        m_dead = true;
        var drop = GetComponent<CharacterDrop>();
        if (m_ragdoll != null) ZNetScene.instance.Spawn(m_ragdoll, transform.position).GetComponent<Ragdoll>().Setup(default, 0, 0, 0, drop);
        else if (drop != null) drop.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character {
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    /// <summary>
    /// The game returns the item in the hands, falling back to unarmed; this stub returns the first
    /// equipped item of any kind, or null.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() { return m_inventory.GetEquippedItems().FirstOrDefault(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay) {
        // The autoequip and autoPickupDelay arguments are ignored in this stub, and there is no
        // distance or ownership check.
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetScene.instance.Destroy(go); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount) {
        if (!inventory.RemoveItem(item, amount)) return false;
        ItemDrop.DropItem(item, amount, transform.position); return true;
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    public string m_playerName = "Viking";
    public float m_stamina = 100, m_maxStamina = 100, m_eitr, m_maxEitr, m_bodyArmor, m_maxCarryWeight = 300;
    public int m_comfort;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_sleeping, m_attachedToShip;
    public readonly List<Food> m_foods = new List<Food>();
    public readonly Skills m_skills = new Skills();
    public class Food { public string m_name; public float m_health, m_time; }
    public override bool IsPlayer() { return true; }
    public ZDOID GetZDOID() { var view = GetComponent<ZNetView>(); return view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None; }
    public string GetPlayerName() { return m_playerName; }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public float GetEitr() { return m_eitr; }
    public float GetMaxEitr() { return m_maxEitr; }
    public float GetBodyArmor() { return m_bodyArmor; }
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public int GetComfortLevel() { return m_comfort; }
    public Heightmap.Biome GetCurrentBiome() { return m_biome; }
    public List<Food> GetFoods() { return m_foods; }
    public Skills GetSkills() { return m_skills; }
    public bool IsSleeping() { return m_sleeping; }
    public bool IsAttachedToShip() { return m_attachedToShip; }
    /// <summary>
    /// This stub always takes input; the game refuses it while menus, chat or other UI are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote) { return !m_dead; }
    /// <summary>Host: the player builds a piece; once it stands, its resources are taken, as the game's placement update does.</summary>
    public void Build(Piece piece, Vector3 position) { if (PlacePiece(piece, position)) ConsumeResources(piece.m_resources, 0); }
    /// <summary>
    /// Placement always succeeds in this stub, with no check of the spot or the player's resources.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 position) { ZNetScene.instance.Spawn(Utils.GetPrefabName(piece.gameObject), position); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel) {
        foreach (var r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }
    /// <summary>Eating takes one of the item and adds it to the player's foods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) {
        // The game checks whether the player can eat, including free food slots and duplicate
        // foods; this stub adds a food for every item eaten, without limit.
        if (!inventory.RemoveItem(item, 1)) return false;
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_health = item.m_shared.m_food, m_time = item.m_shared.m_foodBurnTime });
        return true;
    }
    /// <summary>
    /// Unlike the game, this stub drops no tombstone or inventory and doesn't remove the player: it
    /// only marks the player dead and sets the ZDO's dead flag, skipping the base OnDeath.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { m_dead = true; GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_dead, true); }
}

public class PlayerController : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
}
public class GameCamera : MonoBehaviour {
    /// <summary>
    /// This stub always locks and hides the cursor, ignoring the menu and focus checks the game
    /// makes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
}

public class Skills {
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, WoodCutting, Jump = 100, Sneak, Run, Swim, Fishing }
    public class SkillDef { public SkillType m_skill; }
    public class Skill { public SkillDef m_info; public float m_level; public SkillType m_skill => m_info.m_skill; }
    readonly List<Skill> skills = new List<Skill>();
    public List<Skill> GetSkillList() { return skills; }
    /// <summary>Host: sets a skill's level.</summary>
    public void SetLevel(SkillType type, float level) {
        var skill = skills.FirstOrDefault(s => s.m_skill == type);
        if (skill == null) skills.Add(skill = new Skill { m_info = new SkillDef { m_skill = type } });
        skill.m_level = level;
    }
}

public enum PlayerStatType {
    Deaths, Jumps, Crafts, Upgrades, Builds, EnemyKills, EnemyDamageTaken, Tree, TreeChops, LogChops, Mines, MineHits,
    DoorsOpened, DoorsClosed, HarvestCrop, HarvestBerry, HarvestMushroom, HarvestVine, BeesHarvested, SapHarvested,
    FoodEaten, DistanceTraveled, DistanceSail, PortalsUsed, FishCaught
}

/// <summary>The profile's raw stats: the typed counters and the named ones, each changed by its own method.</summary>
public class PlayerProfile {
    public class ProfileData {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_distanceTraveled = new(), m_jumps = new(), m_deaths = new(), m_timesCraftedItems = new(),
            m_longestPlayerSurvival = new(), m_skeletonKills = new(), m_blobKills = new(), m_foresterKills = new(), m_boarKills = new(),
            m_deerKills = new(), m_neckKills = new(), m_greydwarfKills = new(), m_draugrKills = new(), m_wolfKills = new(), m_hareKills = new(),
            m_ghostKills = new(), m_serpentKills = new(), m_metalGolemKills = new(), m_treeChopped = new(), m_bushChopped = new(),
            m_logsBlown = new(), m_stumpsBlown = new(), m_rocksDestroyed = new(), m_pickablesPicked = new(), m_doorsOpened = new(),
            m_chestsOpened = new(), m_containersRead = new(), m_runestonesRead = new(), m_signsRead = new(), m_tombstonesRead = new(),
            m_itemStands = new(), m_bossKills = new(), m_fishCaught = new();
    }
    ProfileData[] m_profileData = { new ProfileData() };
    ProfileData Data => m_profileData[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f) { Data.m_stats.TryGetValue(stat, out float v); Data.m_stats[stat] = v + amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStat(PlayerStatType stat, float value) { Data.m_stats[stat] = value; }
    static void Count(Dictionary<string, float> values, string name) { values.TryGetValue(name, out float v); values[name] = v + 1; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void distanceTraveled(string name) { Count(Data.m_distanceTraveled, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void jumps(string name) { Count(Data.m_jumps, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void deaths(string name) { Count(Data.m_deaths, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void upgrades(string name) { Count(Data.m_timesCraftedItems, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void longestLife(string name) { Count(Data.m_longestPlayerSurvival, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void skeletonKills(string name) { Count(Data.m_skeletonKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void blobKills(string name) { Count(Data.m_blobKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void foresterKills(string name) { Count(Data.m_foresterKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void boarKills(string name) { Count(Data.m_boarKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void deerKills(string name) { Count(Data.m_deerKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void neckKills(string name) { Count(Data.m_neckKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void greydwarfKills(string name) { Count(Data.m_greydwarfKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void draugrKills(string name) { Count(Data.m_draugrKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void wolfKills(string name) { Count(Data.m_wolfKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void hareKills(string name) { Count(Data.m_hareKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ghostKills(string name) { Count(Data.m_ghostKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void serpentKills(string name) { Count(Data.m_serpentKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void metalGolemKills(string name) { Count(Data.m_metalGolemKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void treeChopped(string name) { Count(Data.m_treeChopped, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void bushChopped(string name) { Count(Data.m_bushChopped, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void logsBlown(string name) { Count(Data.m_logsBlown, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void stumpsBlown(string name) { Count(Data.m_stumpsBlown, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void rocksDestroyed(string name) { Count(Data.m_rocksDestroyed, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void pickableHarvested(string name) { Count(Data.m_pickablesPicked, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void doorsOpened(string name) { Count(Data.m_doorsOpened, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void chestsOpened(string name) { Count(Data.m_chestsOpened, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void containersRead(string name) { Count(Data.m_containersRead, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void runestonesRead(string name) { Count(Data.m_runestonesRead, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void signsRead(string name) { Count(Data.m_signsRead, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void tombstonesRead(string name) { Count(Data.m_tombstonesRead, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void craftsmanTracked(string name) { Count(Data.m_itemStands, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void bossKills(string name) { Count(Data.m_bossKills, name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void fishCaught(string name) { Count(Data.m_fishCaught, name); }
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();
    public class ItemData {
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public class SharedData { public string m_name; public int m_maxStackSize = 1; public float m_weight = 1, m_food, m_foodBurnTime; }
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
    }
    /// <summary>An item spawned in the world knows the prefab it drops as.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position) {
        var drop = ZNetScene.instance.Spawn(item.m_dropPrefab.name, position).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class CharacterDrop : MonoBehaviour {
    public class Drop { public GameObject m_prefab; public int m_amount = 1; }
    public List<Drop> m_drops = new List<Drop>();
    /// <summary>Every drop spawns where the creature fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { Spawn(m_drops, transform.position); }
    internal static void Spawn(List<Drop> drops, Vector3 position) {
        foreach (var d in drops) ZNetScene.instance.Spawn(d.m_prefab.name, position).GetComponent<ItemDrop>().m_itemData.m_stack = d.m_amount;
    }
}
public class Ragdoll : MonoBehaviour {
    List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
    /// <summary>
    /// The velocity and colour arguments are ignored; only the creature's drop list is copied, so
    /// later changes to the CharacterDrop don't reach this ragdoll.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop) { if (characterDrop != null) drops = characterDrop.m_drops.ToList(); }
    /// <summary>The ragdoll drops the creature's loot and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot() { CharacterDrop.Spawn(drops, transform.position); ZNetScene.instance.Destroy(gameObject); }
}

public class Inventory {
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    readonly int width, height;
    public Inventory(string name, Sprite bkg, int w, int h) { width = w; height = h; }
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return items.Where(i => i.m_equipped).ToList(); }
    public float GetTotalWeight() { return items.Sum(i => i.m_shared.m_weight * i.m_stack); }
    /// <summary>Tops up stacks of the same item, then takes free slots; false when not all of it fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item) {
        int left = item.m_stack;
        // The game finds a stack to top up by item name, quality and world level; this stub
        // matches by drop prefab reference and quality.
        foreach (var s in items.Where(i => i.m_dropPrefab == item.m_dropPrefab && i.m_quality == item.m_quality)) {
            int room = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack); s.m_stack += room; left -= room;
        }
        // Items here have no grid position; a free slot just means items.Count is under width *
        // height, so with a 5 by 2 chest the eleventh separate stack doesn't fit.
        while (left > 0 && items.Count < width * height) {
            var copy = item.Clone(); copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); items.Add(copy); left -= copy.m_stack;
        }
        item.m_stack = left; return left == 0;
    }
    /// <summary>Host: gives amount of a prefab's item.</summary>
    public bool AddItem(GameObject prefab, int amount) {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = amount;
        return AddItem(item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item) {
        fromInventory.items.Remove(item);
        if (!AddItem(item)) fromInventory.items.Add(item);
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount; if (item.m_stack == 0) items.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount) {
        foreach (var s in items.Where(i => i.m_shared.m_name == name).ToArray()) { int take = Math.Min(amount, s.m_stack); RemoveItem(s, take); amount -= take; }
    }
    public int CountItems(string name) { return items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public void Save(ZPackage pkg) {
        pkg.Write(items.Count);
        // The game's format also keeps version, durability, grid position, equipped state,
        // variant, crafter, custom data and world level; this stub keeps only prefab name, stack
        // and quality, so the rest resets when the items are loaded again.
        foreach (var i in items) { pkg.Write(i.m_dropPrefab.name); pkg.Write(i.m_stack); pkg.Write(i.m_quality); }
    }
    public void Load(ZPackage pkg) {
        items.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) {
            // The game skips an item whose prefab it can't find; here GetPrefab gives null and the
            // next line throws.
            var prefab = ZNetScene.instance.GetPrefab(pkg.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt();
            items.Add(item);
        }
    }
}

public class Container : MonoBehaviour {
    public int m_width = 5, m_height = 2;
    public ZNetView m_nview;
    Inventory m_inventory;
    /// <summary>The chest's items are kept in its ZDO: loaded when it wakes (saved there first if it has none); whoever changes them calls Save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() {
        m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory(name, null, m_width, m_height);
        byte[] saved = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (saved != null) m_inventory.Load(new ZPackage(saved)); else Save();
    }
    public void Save() { var pkg = new ZPackage(); m_inventory.Save(pkg); m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray()); }
    public Inventory GetInventory() { return m_inventory; }
}
public class InventoryGrid : MonoBehaviour { }
public class InventoryGui : MonoBehaviour {
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    /// <summary>With a chest open, a selected item moves to the other side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(Inventory grid, ItemDrop.ItemData item) {
        if (m_currentContainer == null) return;
        var bag = Player.m_localPlayer.GetInventory(); var chest = m_currentContainer.GetInventory();
        (grid == bag ? chest : bag).MoveItemToThis(grid, item);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player) {
        if (m_craftRecipe == null) return;
        // The game crafts only when the player has the requirements; this stub takes whatever
        // resources are there and adds the item regardless.
        player.ConsumeResources(m_craftRecipe.m_resources, 0);
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_craftRecipe.m_item.gameObject)), m_craftRecipe.m_amount);
    }
}
public class Recipe : Object {
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
public class Piece : MonoBehaviour {
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public Requirement[] m_resources = new Requirement[0];
}
public class Plant : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
