/*
 * Tests for LegacyBackfill.Apply, which reads old JSON-lines event logs and adds deaths and kills
 * to a copy of the telemetry state, counting each into both the live and the legacy totals and
 * keeping an import record. The Line helper sets the event's day from the id length, so id "1" is
 * observed on 2025-05-01 and "22" on 2025-05-02.
 */
using System;
using System.IO;
using VikingStoryteller;
using Xunit;

public class LegacyBackfillTests {
    static string Line(string id, string kind, string victim, string attacker, string extra = "") {
        return "{\"id\":\"" + id + "\",\"kind\":\"" + kind + "\",\"observedUtc\":\"2025-05-0" + id.Length + "T10:00:00Z\",\"victim\":" + victim + ",\"attacker\":" + attacker + extra + "}";
    }
    const string A = "{\"id\":\"1:1\",\"player\":true,\"account\":\"a\",\"name\":\"A\"}", B = "{\"id\":\"2:1\",\"player\":true,\"account\":\"b\"}";
    const string Anonymous = "{\"id\":\"3:1\",\"player\":true}", Boar = "{\"id\":\"5:1\",\"prefab\":\"Boar\"}";

    static TelemetryState Apply(params string[] lines) {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        // Every import is stamped with a fixed completion time, which the record keeps in
        // round-trip format.
        return LegacyBackfill.Apply(new TelemetryState { world = "7" }, new[] { file }, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
    }

    [Fact]
    public void CountsEachOldDeathOnceIntoLiveAndLegacyTotals() {
        // The repeated id is counted once, as a duplicate, and the line that is not JSON and the
        // blank line are skipped, leaving 2 events.
        var state = Apply(Line("1", "player_death", A, B), Line("1", "player_death", A, B), Line("22", "creature_death", Boar, A), "not json", "");
        // A player_death credits the victim's account with a death and the attacker's account with
        // a player kill; a creature_death credits the attacker's account with a creature kill.
        Assert.Equal(1, state.players["a"].deaths);
        Assert.Equal(1, state.players["a"].legacyDeaths);
        Assert.Equal(1, state.players["a"].creatureKills);
        Assert.Equal(1, state.players["a"].legacyCreatureKills);
        Assert.Equal(1, state.players["b"].playerKills);
        Assert.Equal(1, state.players["b"].legacyPlayerKills);
        Assert.Equal(2, state.legacyImport.events);
        Assert.Equal(1, state.legacyImport.duplicates);
        Assert.Equal("2025-05-01T10:00:00Z", state.legacyImport.earliestEventUtc);
        Assert.Equal("2025-05-02T10:00:00Z", state.legacyImport.latestEventUtc);
        Assert.Equal("2026-01-01T00:00:00.0000000Z", state.legacyImport.completedUtc);
    }

    [Fact]
    public void IgnoresNewerAndOtherEventsAndCountsRolesWithoutAccounts() {
        // A line carrying producerVersion 0.4.9 and a non-death kind are both left out; the two
        // deaths with an anonymous player still count as events.
        var state = Apply(Line("1", "player_death", A, B, ",\"producerVersion\":\"0.4.9\""), Line("22", "health_change", A, B),
            Line("333", "player_death", Anonymous, Boar), Line("4444", "creature_death", Boar, Anonymous));
        Assert.Empty(state.players);
        Assert.Equal(2, state.legacyImport.events);
        // Each player role without an account, one victim and one attacker, is counted as
        // unidentified instead of creating a player.
        Assert.Equal(2, state.legacyImport.unidentifiedPlayerRoles);
    }

    [Fact]
    public void NoFilesStillLeavesAnImportRecordAndTheGivenStateIsUntouched() {
        var before = new TelemetryState { world = "7" };
        // Apply returns a new state: the result gets an import record even with no files, while
        // the state passed in keeps none.
        var after = LegacyBackfill.Apply(before, new string[0], DateTime.UtcNow);
        Assert.NotNull(after.legacyImport);
        Assert.Equal(0, after.legacyImport.files);
        Assert.Null(before.legacyImport);
    }
}
