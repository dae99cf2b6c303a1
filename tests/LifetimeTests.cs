/*
 * Tests of what the plugin keeps across restarts: one-time import of old logs, the daily history
 * and boss summaries, checkpoint files written during play and at stop, setting aside a state file
 * that cannot be read, and retention of rotated logs. Most tests make a fresh temporary root, load
 * a host on it, dispose it, then load a second host on the same root to see what was restored.
 * Files are named with the world 4242 that the harness uses.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class LifetimeTests {
    static string Legacy(string id, string kind, string victim, string attacker, string producer = null) {
        // Builds one old log line at a fixed time and game time, with producerVersion only when
        // one is given.
        return "{\"id\":\"" + id + "\",\"kind\":\"" + kind + "\",\"observedUtc\":\"2025-05-01T10:00:00.0000000Z\",\"gameTime\":100,\"victim\":" + victim + ",\"attacker\":" + attacker + (producer == null ? "" : ",\"producerVersion\":\"" + producer + "\"") + "}";
    }
    const string Host = "{\"id\":\"1:1\",\"player\":true,\"account\":\"local-host\",\"name\":\"Viking\"}";
    const string Boar = "{\"id\":\"5:1\",\"prefab\":\"Boar\",\"player\":false}";

    [Fact]
    public void A01LogWithoutStatsIsImportedOnceAndShownInTheWindow() {
        string root = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "VikingStoryteller"));
        File.WriteAllLines(Path.Combine(root, "VikingStoryteller", "4242-events.jsonl"), new[] {
            Legacy("a1", "creature_death", Boar, Host), Legacy("a2", "player_death", Host, Boar) });
        // The first load finds the old log without a stats file and imports both records.
        using (var host = new GameHost(root: root).Load()) {
            host.Run(16);
            var stats = host.Json("<world>-stats.json");
            Assert.Equal(1L, (long)stats.SelectToken("players.local-host.legacyCreatureKills"));
            Assert.Equal(1L, (long)stats.SelectToken("players.local-host.deaths"));
            Assert.Equal(2, (int)stats["legacyImport"]["events"]);
            // F8 opens the stats window, whose text mentions the imported history.
            Assert.Contains(host.Press(KeyCode.F8), t => t.StartsWith("Includes 0.1 history: 1 creature kills, 0 player kills and 1 deaths."));
        }
        // The second load must not import again: the kill count stays at 1 and no import message
        // is logged.
        using (var host = new GameHost(root: root).Load()) {
            host.Run(16);
            Assert.Equal(1L, (long)host.StatsShow("players.local-host.creatureKills", 1));
            Assert.DoesNotContain("Historical 0.1 import complete", host.Log);
        }
    }

    [Fact]
    public void HistoryKeepsTodayPerPlayerAndABossDeathWritesItsSummary() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        var boss = host.Spawn<Character>("Eikthyr");
        // The guest's 200 damage lands before the host's 350-point blow.
        boss.Damage(host.Hit(guest, 200));
        boss.Damage(host.Hit(host.player, 350));
        host.Run(16);
        var summary = host.Kind("boss_summary").Single()["bossSummary"];
        Assert.Equal("Eikthyr", (string)summary["boss"]);
        var shares = summary["participants"].ToDictionary(p => (string)p["name"], p => (double)p["percent"]);
        // The shares come out at 60 and 40 rather than in the 350:200 ratio of the hits, so the
        // host's killing blow is not counted in full.
        Assert.Equal(60, shares["Viking"], 3);
        Assert.Equal(40, shares["Guest 77"], 3);
        // History days are keyed by the local calendar date, so the UTC time is converted to the
        // local zone first.
        string today = History.Local(DateTime.UtcNow, TimeZoneInfo.Local.Id).ToString("yyyy-MM-dd");
        Assert.Equal(1L, (long)host.StatsShow("history.days['" + today + "'].players.local-host.kills", 1));
        Assert.NotNull(host.Json("<world>-stats.json").SelectToken("history.days['" + today + "'].players.steam_77"));
    }

    [Fact]
    public void RetainedLogsAreImportedIntoHistoryOnce() {
        string root = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        string dir = Path.Combine(root, "VikingStoryteller"), today = DateTime.UtcNow.ToString("o");
        Directory.CreateDirectory(dir);
        // A rotated log carrying producerVersion 0.4.9 and observed now is imported into the daily
        // history, one record in all.
        File.WriteAllText(Path.Combine(dir, "4242-events-20260101-000000000-x.jsonl"), JsonConvert.SerializeObject(new StoryEvent { id = "r1", world = "4242", kind = "creature_death", observedUtc = today, producerVersion = "0.4.9",
            victim = new Entity { id = "5:1", prefab = "Boar" }, attacker = new Entity { id = "1:1", player = true, account = "steam_9", name = "Nine" } }) + "\n");
        using (var host = new GameHost(root: root).Load()) {
            host.Run(1);
            Assert.Contains("Daily history imported from retained raw logs: 1 unique records.", host.Log);
        }
        // The second load must not import it again, and the kill for steam_9 totals 1 over all
        // days.
        using (var host = new GameHost(root: root).Load()) {
            host.Run(16);
            Assert.DoesNotContain("Daily history imported", host.Log);
            var days = host.Json("<world>-stats.json")["history"]["days"];
            Assert.Equal(1L, days.Sum(d => (long)(d.First["players"]["steam_9"]?["kills"] ?? 0)));
        }
    }

    [Fact]
    public void CheckpointsAreWrittenDuringPlayAndAtStopAndRestoredAfterARestart() {
        string root = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        string work;
        using (var host = new GameHost(root: root).Load()) {
            host.Join(77, "steam_77", out _);
            host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
            var names = new[] { "status.json", "<world>-state.json", "<world>-stats.json", "<world>-work.json", "<world>-loot.json" };
            host.Run(15);
            // The checkpoint timer may not have fired yet, so the test waits until all five files
            // exist.
            host.RunUntil(() => names.All(name => File.Exists(host.PathOf(name))));
            Assert.All(names, name => Assert.True(File.Exists(host.PathOf(name)), name));
            host.StatsShow("players.local-host.creatureKills", 1);
            work = File.ReadAllText(host.PathOf("<world>-work.json"));
            // Deleting status.json while the host runs shows, after disposal, that the stop writes
            // it again.
            File.Delete(host.PathOf("status.json"));
        }
        string dir = Path.Combine(root, "VikingStoryteller");
        Assert.True(File.Exists(Path.Combine(dir, "status.json")));
        Assert.Contains("steam_77", work);
        // Writes the mid-play work checkpoint, which still holds the guest's open window, back
        // over the work file.
        File.WriteAllText(Path.Combine(dir, "4242-work.json"), work);
        using (var host = new GameHost(root: root).Load()) {
            host.Run(3);
            // On restart the open window is closed and summarised with reason
            // recovered_after_restart.
            Assert.Contains(host.Kind("work_summary"), e => (string)e["workSummary"]["reason"] == "recovered_after_restart" && (string)e["victim"]["account"] == "steam_77");
            // The restored state keeps the kill at 1 and holds one death id, so the kill is not
            // counted twice.
            Assert.Equal(1L, (long)host.StatsShow("players.local-host.creatureKills", 1));
            Assert.Single(JsonConvert.DeserializeObject<StoryState>(File.ReadAllText(host.PathOf("<world>-state.json"))).deathIds);
        }
    }

    [Fact]
    public void AnUnreadableStateFileIsSetAsideAndCollectionStartsAfresh() {
        // One input is not JSON at all and the other is cut off halfway through.
        foreach (string broken in new[] { "{ not json", "{\"deathIds\":{\"1:2\":" }) {
            string root = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "VikingStoryteller"));
            File.WriteAllText(Path.Combine(root, "VikingStoryteller", "4242-state.json"), broken);
            using var host = new GameHost(root: root).Load();
            host.Run(1);
            host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
            host.Run(3);
            // The broken file is moved aside under an unreadable suffix with its content
            // unchanged, and collection carries on with a fresh state.
            var aside = Directory.GetFiles(host.dir, "4242-state.json.unreadable-*").Single();
            Assert.Equal(broken, File.ReadAllText(aside));
            Assert.Single(host.Kind("creature_death"));
            host.StatusShows("checkpointFailures", 1);
        }
    }

    [Fact]
    public void RetentionCompressesOldRotatedLogsAndExpiresOldArchives() {
        string root = Path.Combine(Path.GetTempPath(), "vs-test-" + Guid.NewGuid().ToString("N"));
        // The first host run creates the storyteller folder.
        using (var host = new GameHost(root: root).Load()) host.Run(3);
        string dir = Path.Combine(root, "VikingStoryteller");
        string events = Path.Combine(dir, "4242-events-20260101-000000000-a.jsonl"), detail = Path.Combine(dir, "4242-detail-20260101-000000000-b.jsonl"), archive = Path.Combine(dir, "4242-events-20250101-000000000-c.jsonl.gz");
        // The two rotated logs are dated two days back and the archive forty.
        foreach (string file in new[] { events, detail, archive }) { File.WriteAllText(file, "{}\n"); File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(file == archive ? -40 : -2)); }
        using (var host = new GameHost(root: root).Load()) {
            // With both retention periods set to one day, the two-day-old rotated logs are
            // compressed and the forty-day-old archive is deleted.
            host.plugin.Config.Bind("Retention", "Story days", 30, "").Value = 1;
            host.plugin.Config.Bind("Retention", "Detail days", 7, "").Value = 1;
            host.RunUntil(() => File.Exists(host.PathOf("<world>-retention.json")));
            var result = host.Json("<world>-retention.json")["result"];
            Assert.Equal(2, (int)result["compressed"]);
            Assert.Equal(1, (int)result["expired"]);
            Assert.True(File.Exists(events + ".gz") && File.Exists(detail + ".gz"));
            Assert.False(File.Exists(events) || File.Exists(archive));
            // The ledger file records when retention last ran.
            Assert.NotNull(host.Json("<world>-ledger.json")["retentionCheckpointUtc"]);
        }
    }
}
