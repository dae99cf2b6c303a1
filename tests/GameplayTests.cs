/*
 * Integration tests that load the plugin inside a GameHost harness, join fake peers, spawn
 * creatures and pieces, advance simulated seconds with Run or RunUntil, then inspect the events
 * written by kind, the world stats file, and the RPC traffic. The plugin flushes on timers, so
 * each test runs the host for some seconds before it reads results. Server-side tests deliver
 * hand-built TelemetryBatch JSON on the telemetry RPC with a token and a rising sequence. The
 * client-side test reads the batches the client sends.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class GameplayTests {
    [Fact]
    public void HealthChangesAddUpDamageHealingAssistsAndLostCapacity() {
        // The using declaration disposes the harness at the end of the test, which also stops the
        // plugin.
        using var host = new GameHost().Load();
        host.Join(77, "steam_77", out var guest);
        var boar = host.Spawn<Character>("Boar");
        // The guest's 4 damage comes before the host's blow, so the guest is credited with an
        // assist.
        boar.Damage(host.Hit(guest, 4));
        // The host's 8-point hit is booked as only 6 damage to creatures, so a blow counts only up
        // to the health the boar had left; 4 + 6 gives 10 in all.
        boar.Damage(host.Hit(host.player, 8));
        // The troll's hit, the 10-point heal and the two boar hits make the four health_change
        // events checked below.
        host.player.Damage(host.Hit(host.Spawn<Character>("Troll"), 30));
        host.player.SetHealth(host.player.GetHealth() + 10);
        // Lowering maximum health books 30 points of lost capacity and writes no clamp event.
        host.player.SetMaxHealth(50);
        host.Run(3);
        Assert.Equal(4, host.Events("detail").Count(e => (string)e["kind"] == "health_change"));
        Assert.DoesNotContain(host.Events("detail"), e => (string)e["cause"] == "maximum_health_clamp");
        Assert.Equal(30.0, (double)host.StatsShow("players.local-host.healthCapacityLost", 30));
        var stats = host.Json("<world>-stats.json")["players"];
        Assert.Equal(1L, (long)stats["steam_77"]["assists"]);
        Assert.Equal(4.0, (double)stats["steam_77"]["damageToCreatures"]);
        Assert.Equal(1L, (long)stats["local-host"]["creatureKills"]);
        Assert.Equal(6.0, (double)stats["local-host"]["damageToCreatures"]);
        Assert.Equal(30.0, (double)stats["local-host"]["damageTaken"]);
        Assert.Equal(10.0, (double)stats["local-host"]["healthRestored"]);
    }

    [Fact]
    public void ChoppingATreeWritesPlayerMetricsAndWorkSamples() {
        using var host = new GameHost().Load();
        // Running one second first lets the plugin see the profile before the two increments.
        host.Run(1);
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.TreeChops);
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.TreeChops);
        // Sixteen seconds covers one 15-second flush, which turns the two increments into a single
        // metrics change and a single woodcutting work sample.
        host.Run(16);
        var change = host.Kind("player_metrics").SelectMany(e => e["metrics"]["changes"]).Single();
        Assert.Equal("native/increment/TreeChops", change["group"] + "/" + change["operation"] + "/" + change["name"]);
        Assert.Equal(2.0, (double)change["increases"]);
        var sample = host.Kind("work_samples").SelectMany(e => e["workSamples"]).Single();
        Assert.Equal("woodcutting", (string)sample["category"]);
        Assert.Equal(2.0, (double)sample["count"]);
        Assert.Equal(2.0, (double)host.StatsShow("players.local-host.gameMetrics.values['native/increment/TreeChops'].increases", 2));
    }

    [Fact]
    public void SnapshotsCarryFoodAndSkillsAndABiomeChangeIsACrossing() {
        using var host = new GameHost().Load();
        // The food and skill are set before the first snapshot so that both appear in it.
        host.player.m_foods.Add(new Player.Food { m_name = "CookedMeat", m_health = 30, m_time = 900 });
        host.player.GetSkills().SetLevel(Skills.SkillType.WoodCutting, 12);
        // Thirty-one seconds gives at least two snapshots; the biome changes only after them.
        host.Run(31);
        host.player.m_biome = Heightmap.Biome.BlackForest;
        // A biome change between samples is written as a crossing from the old biome to the new
        // one.
        host.Run(3);
        var snapshots = host.Kind("player_snapshot");
        Assert.True(snapshots.Count >= 2);
        Assert.Equal("CookedMeat", (string)snapshots[0]["snapshot"]["foods"][0]["prefab"]);
        Assert.Equal(30.0, (double)snapshots[0]["snapshot"]["foods"][0]["remainingHealth"]);
        Assert.Equal("WoodCutting", (string)snapshots[0]["snapshot"]["skills"][0]["name"]);
        var crossing = host.Kind("biome_crossing").Single();
        Assert.Equal("Meadows", (string)crossing["biome"]["from"]);
        Assert.Equal("BlackForest", (string)crossing["biome"]["to"]);
    }

    [Fact]
    public void EmotesPlacementsAndRemovalsAreRecordedAndCounted() {
        using var host = new GameHost().Load();
        host.Run(1);
        host.player.StartEmote("wave");
        // The wood pays for the wall placed next.
        host.player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
        host.player.Build(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>(), new Vector3(12, 30, 12));
        // Destroying a spawned wall and a ship is what produces the removal events, which are
        // sorted into structure_removed and boat_removed by the object's kind.
        ZNetScene.instance.Destroy(host.Spawn<Piece>("wood_wall").gameObject);
        ZNetScene.instance.Destroy(host.Spawn<Ship>("Karve").gameObject);
        host.Run(16);
        Assert.Equal("wave", (string)host.Kind("emote").Single()["action"]["name"]);
        Assert.Equal("wood_wall", (string)host.Kind("piece_placed").Single()["action"]["name"]);
        Assert.Equal("wood_wall", (string)host.Kind("structure_removed").Single()["removedObject"]["prefab"]);
        Assert.Equal("Karve", (string)host.Kind("boat_removed").Single()["removedObject"]["prefab"]);
        Assert.Equal(1L, (long)host.StatsShow("players.local-host.piecesPlaced", 1));
        Assert.Equal(1L, (long)host.StatsShow("players.local-host.emotes", 1));
    }

    [Fact]
    public void TheHostRecordsActivityEveryFifteenSeconds() {
        using var host = new GameHost().Load();
        // Thirty-one seconds gives at least two activity records, and the host, with no input
        // change, never goes afk in that span.
        host.Run(31);
        var activity = host.Kind("activity");
        Assert.True(activity.Count >= 2);
        Assert.Empty(host.Kind("afk_start"));
        // The stats file is written on its own timer, so the test waits until active seconds
        // appear.
        host.RunUntil(() => (double?)host.Json("<world>-stats.json").SelectToken("players.local-host.activeSeconds") > 0);
        Assert.True((double)host.Json("<world>-stats.json").SelectToken("players.local-host.activeSeconds") > 0);
    }

    [Fact]
    public void AClientReportsAfkOnceNoInputOutlastsTheSetting() {
        // Runs as a client connected to a server instead of as the host.
        using var host = new GameHost(server: false, session: 50).Load();
        // Lowers the AFK threshold from 300 to 60 seconds so that 90 seconds without input crosses
        // it.
        host.plugin.Config.Bind("Reporting", "AFK after seconds without input", 300, "").Value = 60;
        var server = host.Connect();
        host.Run(90);
        // Setting the last input time to now counts as fresh input, which ends the AFK state in
        // the next batches.
        ZInput.instance.m_lastInput = DateTime.Now;
        host.Run(30);
        var batches = server.m_rpc.Sent<string>("ZenleTia_Telemetry_v2").Select(JsonConvert.DeserializeObject<TelemetryBatch>).Where(b => b.activity != null).ToList();
        Assert.Contains(batches, b => b.activity.afk && b.activity.afkSeconds > 0);
        Assert.False(batches.Last().activity.afk);
        // The client numbers its batches 1, 2, 3 and so on, with no gaps, which the server needs
        // in order to accept them.
        Assert.Equal(Enumerable.Range(1, batches.Count).Select(i => (long)i), batches.Select(b => b.sequence));
    }

    [Fact]
    public void TheServerTurnsAClientsAfkChangesIntoTransitions() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        long sequence = 0;
        // Each send first advances 15 seconds, then delivers a batch that carries 10 seconds of
        // active or AFK time and the next sequence number.
        void Send(bool afk) {
            host.Run(15);
            var batch = new TelemetryBatch { world = host.World, token = GameHost.Token(peer), sequence = ++sequence, health = new HealthReport[0],
                activity = new ActivityReport { player = guest.GetZDOID().ToString(), activeSeconds = afk ? 0 : 10, afkSeconds = afk ? 10 : 0, afk = afk } };
            peer.m_rpc.Deliver("ZenleTia_Telemetry_v2", JsonConvert.SerializeObject(batch));
        }
        // Two AFK batches in a row produce one afk_start only, and the following non-AFK batch
        // produces one afk_end.
        Send(false); Send(true); Send(true); Send(false);
        host.Run(3);
        Assert.Equal(new[] { "afk_start", "afk_end" }, host.Events().Select(e => (string)e["kind"]).Where(k => k.StartsWith("afk")));
        // Two active batches at 10 seconds each give 20 seconds, and the two AFK batches give 20
        // AFK seconds.
        Assert.Equal(20.0, (double)host.StatsShow("players.steam_77.activeSeconds", 20));
        Assert.Equal(20.0, (double)host.Json("<world>-stats.json").SelectToken("players.steam_77.afkSeconds"));
    }

    [Fact]
    public void AClientsSessionOpensAndItsLeavingClosesWorkWithItsSites() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        var p = guest.transform.position;
        // The action is placed at the guest's own position.
        var batch = new TelemetryBatch { world = host.World, token = GameHost.Token(peer), sequence = 1, health = new HealthReport[0],
            actions = new[] { new ActionReport { player = guest.GetZDOID().ToString(), kind = "piece_placed", name = "wood_wall", gameTime = ZNet.instance.GetTimeSeconds(), x = p.x, y = p.y, z = p.z } } };
        peer.m_rpc.Deliver("ZenleTia_Telemetry_v2", JsonConvert.SerializeObject(batch));
        host.Run(1);
        // Marking the RPC as disconnected closes the session with reason connection_removed and
        // closes its open work window.
        peer.m_rpc.connected = false;
        host.Run(3);
        Assert.Equal("steam_77", (string)host.Kind("session_started").Single()["victim"]["account"]);
        Assert.Equal("connection_removed", (string)host.Kind("session_ended").Single()["session"]["reason"]);
        var summary = host.Kind("work_summary").Single()["workSummary"];
        Assert.Equal("building", (string)summary["mainActivity"]);
        Assert.Equal("wood_wall", (string)summary["sites"][0]["name"]);
    }

    [Fact]
    public void ADeathNearRecentWorkCarriesWorkContext() {
        using var host = new GameHost().Load();
        host.Run(1);
        // A single mine hit, flushed by the 16-second run, leaves recent mining work before the
        // death.
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.MineHits);
        host.Run(16);
        // The 150-point troll hit kills the player, and the death event carries the recent work
        // with the player's role in it.
        host.player.Damage(host.Hit(host.Spawn<Character>("Troll"), 150));
        host.Run(3);
        var context = host.Kind("player_death").Single()["workContext"].Single();
        Assert.Equal("mining", (string)context["activity"]);
        Assert.Equal("victim", (string)context["role"]);
    }
}
