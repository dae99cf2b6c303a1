/*
 * Tests the reporting protocol from both ends. On the client side, a client GameHost sends to a
 * server peer added by hand, and the tests read what went out through m_rpc.Sent. On the server
 * side, JSON is fed to a joined peer through m_rpc.Deliver, and the tests check status counters
 * and recorded event kinds. One test counts how many bad batches the server refuses. The last one
 * checks the files written when the world changes and when the host is disposed.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class ProtocolTests {
    [Fact]
    public void AClientSaysHelloThenSendsItsReportsWithTheTokenAndRisingSequences() {
        using var host = new GameHost(server: false, session: 50).Load();
        var server = new ZNetPeer { m_uid = 1, m_socket = new PeerSocket("server") };
        ZNet.instance.m_peers.Add(server);
        // The peer must be in m_peers before running so the client has a target. The hello RPC is
        // expected to carry the ints 5, 4 and 3, in that order, over these steps.
        host.Run(36);
        Assert.Equal(new[] { 5, 4, 3 }, server.m_rpc.Sent<int>("ZenleTia_Hello_v1"));
        string token = Guid.NewGuid().ToString("N");
        // The accept payload is the world, the token and a number joined by pipes. Every report
        // sent after this must carry that token.
        server.m_rpc.Deliver("ZenleTia_Accept_v1", host.World + "|" + token + "|5");
        host.Run(1);
        host.player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
        // Each action feeds a different report. The hit on the boar gives the death and the
        // RawMeat loot, the emote and health change go into telemetry, the stat bump into metrics,
        // and dropping 2 Wood into the ledger.
        host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
        host.player.StartEmote("wave");
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.TreeChops);
        host.player.DropItem(host.player.GetInventory(), host.player.GetInventory().GetAllItems()[0], 2);
        host.Run(31);
        foreach (string rpc in new[] { "ZenleTia_Telemetry_v2", "ZenleTia_PlayerMetrics_v3", "ZenleTia_PlayerSnapshot_v3", "VikingStory_Loot_v1", "VikingStory_Ledger_v1" }) {
            var sent = server.m_rpc.Sent<string>(rpc).Select(JObject.Parse).ToList();
            Assert.True(sent.Count > 0, rpc);
            Assert.All(sent, m => Assert.Equal(token, (string)m["token"]));
            // Sequences are counted separately per RPC name, start at 1 and have no gaps: three
            // telemetry messages must read 1, 2, 3.
            Assert.Equal(Enumerable.Range(1, sent.Count).Select(i => (long)i), sent.Select(m => (long)m["sequence"]));
        }
        var death = JsonConvert.DeserializeObject<DeathReport>(server.m_rpc.Sent<string>("ZenleTia_Death_v1").Single());
        Assert.Equal(token, death.token);
        Assert.Equal(host.player.GetZDOID().ToString(), death.attacker);
        var batches = server.m_rpc.Sent<string>("ZenleTia_Telemetry_v2").Select(JsonConvert.DeserializeObject<TelemetryBatch>).ToList();
        Assert.Contains(batches, b => b.health.Length > 0);
        Assert.Contains(batches, b => b.actions.Any(a => a.kind == "emote"));
        var metrics = server.m_rpc.Sent<string>("ZenleTia_PlayerMetrics_v3").Select(JsonConvert.DeserializeObject<MetricsEnvelope>).ToList();
        Assert.Contains(metrics, m => m.work.Any(w => w.name == "TreeChops") && m.report.changes.Any(c => c.name == "TreeChops"));
        var loot = server.m_rpc.Sent<string>("VikingStory_Loot_v1").Select(JsonConvert.DeserializeObject<LootEnvelope>).ToList();
        Assert.Contains(loot, l => l.report.kind == "spawned" && l.report.item.prefab == "RawMeat");
        Assert.Equal("player_drop", JsonConvert.DeserializeObject<LedgerEnvelope>(server.m_rpc.Sent<string>("VikingStory_Ledger_v1").Single()).report.operation);

        // The peer goes not ready for one step, the sent log is cleared, and an emote happens
        // before the peer is ready again. Over the next 16 steps no telemetry batch may be sent,
        // and the hello is sent again, first carrying 2.
        server.m_ready = false;
        host.Run(1);
        server.m_rpc.sent.Clear();
        host.player.StartEmote("wave");
        server.m_ready = true;
        host.Run(16);
        Assert.Empty(server.m_rpc.Sent<string>("ZenleTia_Telemetry_v2"));
        Assert.Equal(2, server.m_rpc.Sent<int>("ZenleTia_Hello_v1").First());
    }

    [Fact]
    public void TheServerRecordsEachKindOfEnvelopeWithTheRightToken() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        // Hands the boar's ZDO to owner 77, the same peer that then reports it as the victim of a
        // hit.
        var boar = host.Spawn<Character>("Boar"); boar.GetComponent<ZNetView>().GetZDO().SetOwner(77);
        string me = guest.GetZDOID().ToString(), token = GameHost.Token(peer);
        double now = ZNet.instance.GetTimeSeconds();
        var at = guest.transform.position;
        var item = new EquipmentItem { prefab = "Wood", rarity = "Unknown", quality = 1, effects = new EnchantmentInfo[0] };
        // Each envelope goes out once with sequence 1. Sequences are tracked per RPC, so these do
        // not collide.
        void Send(string rpc, object payload) { peer.m_rpc.Deliver(rpc, JsonConvert.SerializeObject(payload)); }
        Send("ZenleTia_Telemetry_v2", new TelemetryBatch { world = host.World, token = token, sequence = 1, health = new[] { new HealthReport {
            victim = boar.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), attacker = me, before = 10, after = 4, maximum = 10, cause = "PlayerHit", gameTime = now } } });
        Send("ZenleTia_PlayerMetrics_v3", new MetricsEnvelope { world = host.World, token = token, sequence = 1, workVersion = 1,
            work = new[] { new WorkSample { category = "woodcutting", unit = "hits", name = "TreeChops", count = 1, observations = 1, firstTime = now, lastTime = now, x = at.x, y = at.y, z = at.z } },
            report = new MetricReport { player = me, changes = new[] { new MetricDelta { group = "native", name = "TreeChops", operation = "increment", increases = 1, observations = 1, firstTime = now, lastTime = now } } } });
        Send("ZenleTia_PlayerSnapshot_v3", new SnapshotEnvelope { world = host.World, token = token, sequence = 1,
            snapshot = new PlayerSnapshot { player = me, gameTime = now, biome = "Meadows", health = 50, maxHealth = 100, x = at.x, y = at.y, z = at.z, skills = new SkillSnapshot[0], foods = new FoodSnapshot[0] } });
        Send("VikingStory_Loot_v1", new LootEnvelope { world = host.World, token = token, sequence = 1, report = new LootReport {
            id = Guid.NewGuid().ToString(), kind = "acquired", drop = "77:999", player = me, item = item, quantity = 3, integration = "absent", gameTime = now, x = at.x, y = at.y, z = at.z } });
        Send("VikingStory_Ledger_v1", new LedgerEnvelope { world = host.World, token = token, sequence = 1, report = new LedgerReport {
            id = Guid.NewGuid().ToString(), player = me, operation = "player_drop", integration = "vanilla", gameTime = now,
            from = new LedgerPlace { kind = "player", id = me }, to = new LedgerPlace { kind = "world" }, items = new[] { new LedgerChange { item = item, fingerprint = "f", quantity = 3 } } } });
        host.Run(16);
        var status = host.StatusShows("lootAccepted", 1);
        // lootAccepted is passed to StatusShows with 1, and the other accepted counters are read
        // from its result. Each must be exactly 1, with no rejection.
        foreach (string counter in new[] { "healthAccepted", "metricsAccepted", "workAccepted", "ledgerAccepted" }) Assert.Equal(1L, (long)status[counter]);
        Assert.Equal(0L, (long)status["telemetryRejected"]);
        // Needs exactly one event of each kind whose attacker or victim object carries account
        // steam_77. For health_change that is the attacker, since the victim is the boar.
        foreach (string kind in new[] { "health_change", "player_metrics", "work_samples", "player_snapshot", "item_acquired", "item_ledger" })
            Assert.Single(host.Kind(kind), e => new[] { e["attacker"], e["victim"] }.Any(x => x is JObject o && (string)o["account"] == "steam_77"));
    }

    [Fact]
    public void TheServerRejectsForeignTokensWorldsOldSequencesOversizeFloodsAndOthersCharacters() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        host.Join(78, "steam_78", out var other);
        string token = GameHost.Token(peer);
        double now = ZNet.instance.GetTimeSeconds();
        var at = guest.transform.position;
        TelemetryBatch Batch(long sequence, string player) => new TelemetryBatch { world = host.World, token = token, sequence = sequence, health = new HealthReport[0],
            actions = new[] { new ActionReport { player = player, kind = "emote", name = "wave", gameTime = now, x = at.x, y = at.y, z = at.z } } };
        // The optional change runs before serialization, so each call can break one field of an
        // otherwise valid batch.
        void Send(TelemetryBatch b, Action<TelemetryBatch> change = null) { change?.Invoke(b); peer.m_rpc.Deliver("ZenleTia_Telemetry_v2", JsonConvert.SerializeObject(b)); }
        string me = guest.GetZDOID().ToString();
        // Only the third of these six batches is accepted. The foreign token, world "1", repeated
        // sequence 1, 30000-character action name and batch naming the other guest's character are
        // refused: five rejections.
        Send(Batch(1, me), b => b.token = Guid.NewGuid().ToString("N"));
        Send(Batch(1, me), b => b.world = "1");
        Send(Batch(1, me));
        Send(Batch(1, me));
        Send(Batch(2, me), b => b.actions[0].name = new string('a', 30000));
        Send(Batch(3, other.GetZDOID().ToString()));
        // Sends 41 snapshots with sequences 1 to 41 in one burst. 40 are expected to be recorded,
        // and the one left over makes the sixth rejection checked below.
        for (int i = 1; i <= 41; i++) peer.m_rpc.Deliver("ZenleTia_PlayerSnapshot_v3", JsonConvert.SerializeObject(new SnapshotEnvelope { world = host.World, token = token, sequence = i,
            snapshot = new PlayerSnapshot { player = me, gameTime = now, biome = "Meadows", maxHealth = 100, x = at.x, y = at.y, z = at.z, skills = new SkillSnapshot[0], foods = new FoodSnapshot[0] } }));
        host.Run(15);
        host.StatusShows("telemetryRejected", 6);
        Assert.Equal(40, host.Kind("player_snapshot").Count(e => (string)e["victim"]["account"] == "steam_77"));
        // Only the single accepted telemetry batch produces an emote.
        Assert.Single(host.Kind("emote"));
    }

    [Fact]
    public void AWorldChangeAndAStopEndSessionsCloseWorkAndSaveEverything() {
        // A new temp directory for each run keeps the files read here apart from other runs.
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        using (var host = new GameHost(root: root).Load()) {
            host.Join(77, "steam_77", out _);
            // Switching the world uid to 5151 must close the session and work summary in the 4242
            // files with reason world_changed and save that world's state file.
            WorldGenerator.instance.m_world = new World { m_uid = 5151 };
            host.Run(3);
            var old = System.IO.File.ReadAllLines(host.PathOf("4242-events.jsonl")).Select(JObject.Parse).ToList();
            Assert.Contains(old, e => (string)e["kind"] == "session_ended" && (string)e["session"]["reason"] == "world_changed");
            Assert.Contains(old, e => (string)e["kind"] == "work_summary" && (string)e["workSummary"]["reason"] == "world_changed");
            Assert.True(System.IO.File.Exists(host.PathOf("4242-state.json")));
            // Drops the old peers and joins a new one under world 5151. The Wood pickup then gives
            // the item_acquired detail event read later.
            ZNet.instance.m_peers.Clear();
            host.Join(78, "steam_78", out _);
            host.player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 0);
            host.player.Pickup(ZNetScene.instance.Spawn("Wood", host.player.transform.position), true, true);
            host.Run(1);
        }
        // These reads come after the using block, so disposing the host must end the sessions with
        // reason collector_stopping and write the 5151 files and status.json.
        var events = System.IO.File.ReadAllLines(System.IO.Path.Combine(root, "VikingStoryteller", "5151-events.jsonl")).Select(JObject.Parse).ToList();
        Assert.Contains(events, e => (string)e["kind"] == "session_ended" && (string)e["session"]["reason"] == "collector_stopping");
        Assert.Contains(events, e => (string)e["kind"] == "work_summary" && (string)e["workSummary"]["reason"] == "collector_stopping");
        var detail = System.IO.File.ReadAllLines(System.IO.Path.Combine(root, "VikingStoryteller", "5151-detail.jsonl")).Select(JObject.Parse).ToList();
        Assert.Contains(detail, e => (string)e["kind"] == "item_acquired");
        Assert.Equal("5151", (string)JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "VikingStoryteller", "status.json")))["world"]);
    }
}
