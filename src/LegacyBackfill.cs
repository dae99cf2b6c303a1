/*
 * Reads retained log files line by line and keeps only player or creature death events that have
 * an id and no producerVersion. Each kept event adds a death to its player victim and a kill to
 * its player attacker, updating both the live counters and the legacy counters on the state
 * returned by CheckpointCopy.Capture. Counts of files, events, duplicates and unresolved players,
 * plus the earliest and latest observed times, go into a LegacyImport record attached to that
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VikingStoryteller {
/// <summary>Counts the kills and deaths in retained 0.1 logs once into a stats file that had none.</summary>
public static class LegacyBackfill {
    /// <summary>Returns a copy of the state with the import added and recorded; the given state is left as it was.</summary>
    public static TelemetryState Apply(TelemetryState state, string[] files, DateTime utc) {
        TelemetryState result = CheckpointCopy.Capture(state);
        var totals = new TelemetryModel(result.world, result);
        var import = new LegacyImport { files = files.Length };
        var seen = new HashSet<string>();
        // Files are read in ordinal path order, so when an id repeats, the copy in the
        // earliest-sorting file is the one counted.
        foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal))
            foreach (string line in File.ReadLines(file)) {
                StoryEvent e;
                // A line that fails to parse is skipped without being counted anywhere.
                try { e = JsonConvert.DeserializeObject<StoryEvent>(line); } catch { continue; }
                // Events from 0.2 on carry producerVersion and were counted live.
                if (e == null || e.producerVersion != null || string.IsNullOrEmpty(e.id) || (e.kind != "player_death" && e.kind != "creature_death")) continue;
                // For example, one id found in two files counts as one event and one duplicate.
                if (!seen.Add(e.id)) { import.duplicates++; continue; }
                import.events++;
                // Earliest and latest are chosen by ordinal string comparison; the timestamps are
                // never parsed as dates.
                if (e.observedUtc != null && (import.earliestEventUtc == null || string.CompareOrdinal(e.observedUtc, import.earliestEventUtc) < 0)) import.earliestEventUtc = e.observedUtc;
                if (e.observedUtc != null && (import.latestEventUtc == null || string.CompareOrdinal(e.observedUtc, import.latestEventUtc) > 0)) import.latestEventUtc = e.observedUtc;
                if (e.victim != null && e.victim.player) {
                    PlayerStats victim = totals.Player(e.victim);
                    if (victim == null) import.unidentifiedPlayerRoles++; else { victim.deaths++; victim.legacyDeaths++; }
                }
                if (e.attacker != null && e.attacker.player) {
                    PlayerStats killer = totals.Player(e.attacker);
                    // An event whose player victim and player attacker both fail to resolve adds
                    // two to unidentifiedPlayerRoles.
                    if (killer == null) import.unidentifiedPlayerRoles++;
                    else if (e.victim != null && e.victim.player) { killer.playerKills++; killer.legacyPlayerKills++; }
                    else { killer.creatureKills++; killer.legacyCreatureKills++; }
                }
            }
        import.completedUtc = utc.ToString("o");
        result.legacyImport = import;
        return result;
    }
}
}
