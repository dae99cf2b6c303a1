using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VikingStoryteller;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A test's own stand-in world and config folder, with the plug-in loaded as BepInEx loads it. Disposing destroys the plug-in.</summary>
sealed class GameHost : IDisposable {
    public readonly string root, dir;
    public readonly Player player;
    public Plugin plugin;
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    public GameHost(bool server = true, long session = 1, string root = null) {
        this.root = root ?? Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = this.root;
        dir = Path.Combine(this.root, "VikingStoryteller");
        player = Scene.Start(server, session);
        Loop.Run(5); // the world loads before the plug-in's peers can say hello
        Console.SetOut(log);
    }
    public GameHost Load() { plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); return this; }
    public string Log => log.ToString();
    public string World => WorldGenerator.instance.m_world.m_uid.ToString();
    public void Run(float seconds) { Loop.Run(seconds); }
    /// <summary>Checkpoints are written in the background: plays on until the condition holds, for at most five real seconds.</summary>
    public void RunUntil(Func<bool> done) {
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 5000; System.Threading.Thread.Sleep(5)) Loop.Step(0.25f);
    }
    public string PathOf(string name) { return Path.Combine(dir, name.Replace("<world>", World)); }
    public JObject Json(string name) { return JObject.Parse(File.ReadAllText(PathOf(name))); }
    /// <summary>Plays on until the latest checkpoint of &lt;world&gt;-stats.json shows the value at the path, and returns it.</summary>
    public JToken StatsShow(string path, object value) {
        string file = PathOf("<world>-stats.json");
        RunUntil(() => File.Exists(file) && Json("<world>-stats.json").SelectToken(path)?.ToString() == value.ToString());
        return Json("<world>-stats.json").SelectToken(path);
    }
    /// <summary>Plays on until the latest status.json shows the value, and returns that status.</summary>
    public JObject StatusShows(string field, object value) {
        string path = PathOf("status.json");
        RunUntil(() => File.Exists(path) && Json("status.json")[field]?.ToString() == value.ToString());
        return Json("status.json");
    }
    /// <summary>The lines of &lt;world&gt;-events.jsonl (or -detail.jsonl) written so far.</summary>
    public List<JObject> Events(string stem = "events") {
        string path = PathOf("<world>-" + stem + ".jsonl");
        return File.Exists(path) ? File.ReadLines(path).Where(l => l.Length > 0).Select(JObject.Parse).ToList() : new List<JObject>();
    }
    public List<JObject> Kind(string kind) { return Events().Concat(Events("detail")).Where(e => (string)e["kind"] == kind).ToList(); }
    /// <summary>Puts amount of a prefab's item into the inventory and returns its stack.</summary>
    public static ItemDrop.ItemData Give(Inventory inventory, string prefab, int amount) {
        inventory.AddItem(ZNetScene.instance.GetPrefab(prefab), amount);
        return inventory.GetAllItems().First(i => i.m_shared.m_name == prefab);
    }
    /// <summary>The quantity of an item_ledger event's first item.</summary>
    public static int Quantity(JObject e) { return (int)e["ledger"]["items"][0]["quantity"]; }
    public T Spawn<T>(string prefab, float x = 12, float y = 30, float z = 10) { return ZNetScene.instance.Spawn(prefab, new Vector3(x, y, z)).GetComponent<T>(); }
    public HitData Hit(Character attacker, float damage) {
        return new HitData { m_attacker = attacker.GetComponent<ZNetView>().GetZDO().m_uid, m_damage = damage, m_hitType = attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
    }
    /// <summary>A client connects: its character, owned by its peer id, joins the world, and it says hello with the given version.</summary>
    public ZNetPeer Join(long uid, string account, out Player character, int version = 5) {
        character = Spawn<Player>("Player");
        var zdo = character.GetComponent<ZNetView>().GetZDO(); zdo.SetOwner(uid);
        var peer = new ZNetPeer { m_uid = uid, m_socket = new PeerSocket(account), m_characterID = zdo.m_uid, m_playerName = "Guest " + uid };
        ZNet.instance.m_peers.Add(peer);
        Run(1);
        peer.m_rpc.Deliver("ZenleTia_Hello_v1", version);
        Run(1);
        return peer;
    }
    /// <summary>On a client: the server's peer appears, hears the plug-in's hello and accepts it with the given version.</summary>
    public ZNetPeer Connect(int version = 5) {
        var server = new ZNetPeer { m_uid = 1, m_socket = new PeerSocket("server") };
        ZNet.instance.m_peers.Add(server);
        RunUntil(() => server.m_rpc.Sent<int>("ZenleTia_Hello_v1").Count > 0);
        server.m_rpc.Deliver("ZenleTia_Accept_v1", World + "|" + Guid.NewGuid().ToString("N") + "|" + version);
        return server;
    }
    /// <summary>Presses a key, or clicks a text in the window, and draws the frames that follow.</summary>
    public IReadOnlyList<string> Press(KeyCode key) { Input.Press(key); Loop.Step(0.1f); return GUI.Shown.ToList(); }
    public IReadOnlyList<string> Click(string text) { GUI.Click(text); Loop.Step(0.1f); Loop.Step(0.1f); return GUI.Shown.ToList(); }
    /// <summary>The value the window shows beside a row's title.</summary>
    public static string Row(IReadOnlyList<string> shown, string title) { int i = shown.ToList().IndexOf(title); return i < 0 ? null : shown[i + 1]; }
    public static string Token(ZNetPeer peer) { return peer.m_rpc.Sent<string>("ZenleTia_Accept_v1").Last().Split('|')[1]; }
    public void Dispose() {
        if (plugin != null) Object.Destroy(plugin);
        Console.SetOut(console);
    }
}
