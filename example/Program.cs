// The host's part, and no more: loads the plug-in as BepInEx and the game do on a host that also
// plays, acts out a short scene through the stand-in game, and prints what the plug-in showed and wrote.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VikingStoryteller;
using Object = UnityEngine.Object;

string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "viking-storyteller-example");
// Must be set before the plug-in is added. The files read back below are in its VikingStoryteller
// subfolder.
Paths.ConfigPath = folder;
// Starts a server that also has a local player. Scene.Start returns that player and sets it as
// Player.m_localPlayer.
Player player = Scene.Start(server: true, session: 1);
Loop.Run(5);
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Loop.Run(1);

Character Spawn(string prefab) { return ZNetScene.instance.Spawn(prefab, new Vector3(14, 30, 10)).GetComponent<Character>(); }
HitData Hit(Character by, float damage) {
    // The attacker is named by its ZDO id, and the hit type depends on whether that attacker is a
    // player.
    return new HitData { m_attacker = by.GetComponent<ZNetView>().GetZDO().m_uid, m_damage = damage, m_hitType = by.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
}

// 15 damage is more than the 10 health Scene.Start gives a boar.
Spawn("Boar").Damage(Hit(player, 15));
var troll = Spawn("Troll");
// If this kills the player, StoryModel links the death to this exact troll.
player.Damage(Hit(troll, 120));
Loop.Run(2);
// A second player is spawned and made the local one in place of the first.
player = ZNetScene.instance.Spawn("Player", new Vector3(10, 30, 10)).GetComponent<Player>();
Player.m_localPlayer = player;
Loop.Run(1);
// 700 is more than the troll's 600 health. A player killing a linked creature emits revenge or
// avenged_by_teammate.
troll.Damage(Hit(player, 700));
player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
player.Build(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>(), new Vector3(16, 30, 12));
player.StartEmote("wave");
Loop.Run(3);

// F8 opens the stats window, and GUI.Shown lists the text it drew.
Input.Press(KeyCode.F8);
Loop.Step(0.1f);
Console.WriteLine("--- Stats window (F8) ---");
foreach (string text in GUI.Shown) Console.WriteLine(text);
Input.Press(KeyCode.Escape);
Loop.Step(0.1f);
Object.Destroy(plugin);

// Record files are named from the world's uid, as in "4242-events.jsonl".
string records = Path.Combine(folder, "VikingStoryteller"), world = WorldGenerator.instance.m_world.m_uid.ToString();
Console.WriteLine("--- Files in " + records + " ---");
foreach (string file in Directory.GetFiles(records).OrderBy(f => f)) Console.WriteLine(Path.GetFileName(file));
foreach (string stem in new[] { "events", "detail" }) {
    Console.WriteLine("--- Kinds in " + world + "-" + stem + ".jsonl ---");
    // Each line is one JSON object, and only its kind is printed.
    foreach (string line in File.ReadLines(Path.Combine(records, world + "-" + stem + ".jsonl"))) Console.WriteLine((string)JObject.Parse(line)["kind"]);
}
