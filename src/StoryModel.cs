/*
 * Turns death reports into story events, which it hands to the output callback, and keeps
 * StoryState between calls. deathIds makes each victim recorded once. deaths and links remember
 * player deaths caused by a creature. When a player later kills that exact creature, Record emits
 * one revenge or avenged_by_teammate event for each linked death. Valid checks a report's shape,
 * and Record should follow it, because Record reads the report without a null check. Each accepted
 * record ends with Trim, which keeps both collections bounded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingStoryteller {
/// <summary>A world entity as the story names it: a creature or a player with its account.</summary>
public class Entity {
    public string id, prefab, account, name;
    public long owner;
    public bool player, boss;
    public int level;
}

/// <summary>One line of the story files.</summary>
public class StoryEvent {
    public string id, world, kind, observedUtc, collectorRun, producerVersion, cause, reporter, evidence, sourceEvent, relatedEvent;
    public double gameTime;
    public float x, y, z;
    public Entity victim, attacker;
    public DamageBreakdown damage;
    public HealthReport health;
    public ActivityReport activity;
    public ActionReport action;
    public RemovedObject removedObject;
    public PlayerSnapshot snapshot;
    public SnapshotContext snapshotContext;
    public EquipmentReport equipment;
    public BiomeTransition biome;
    public SessionInfo session;
    public MetricReport metrics;
    public WorkSample[] workSamples;
    public WorkSummary workSummary;
    public CombatWorkContext[] workContext;
    public BossSummary bossSummary;
    public LootInfo loot;
    public LedgerReport ledger;
}

/// <summary>A death as its owner observed it, on the wire from a client and inside the server.</summary>
public class DeathReport {
    public string id, world, victim, attacker, cause, token;
    public bool player;
    public double gameTime;
    public float x, y, z;
}
public class Capture { public ZDO zdo; public long owner; public DeathReport report; }
public class Cached { public Entity entity; public float time; }

/// <summary>Saved in &lt;world&gt;-state.json: the deaths already recorded, and the player deaths waiting for revenge.</summary>
public class StoryState {
    /// <summary>
    /// Maps a victim entity id to its observed UTC time in round-trip "o" form. Trim sorts these
    /// strings ordinally to find the oldest entries.
    /// </summary>
    public Dictionary<string, string> deathIds;
    public List<StoryEvent> deaths;
    /// <summary>
    /// Maps a creature's entity id to the ids of the player deaths it caused. Each id matches an
    /// entry in deaths.
    /// </summary>
    public Dictionary<string, List<string>> links;
}

public class StoryModel {
    // Bounds, oldest dropped first: 8192 recorded victims, as the plug-in's own de-duplication
    // set, and 256 player deaths awaiting revenge, as the recent deaths kept for boss summaries.
    const int MaxDeathIds = 8192, MaxDeaths = 256;
    public StoryState state;
    readonly string world;
    readonly Action<StoryEvent> output;

    public StoryModel(string world, StoryState saved, Action<StoryEvent> output) {
        this.world = world;
        this.output = output;
        // A saved state is used as it is, so its three members must already be non-null. Only a
        // null saved state gets fresh empty collections.
        state = saved ?? new StoryState { deathIds = new Dictionary<string, string>(), deaths = new List<StoryEvent>(), links = new Dictionary<string, List<string>>() };
    }

    /// <summary>"userID:id" as ZDOID.ToString() writes it.</summary>
    public static bool Id(string id) {
        // For example, "123:45" and "-5:7" pass. "1:-2" fails because the second part allows no
        // sign, and "1:2:3" fails because it has three parts.
        string[] p = id == null ? null : id.Split(':');
        return p != null && p.Length == 2 && long.TryParse(p[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _) &&
            uint.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }

    public static bool Valid(DeathReport r, string world, double now) {
        // The report must also have a GUID id and the same world. Its cause must be 1 to 64
        // characters, and its game time within 120 of now: with now at 1000, a gameTime of 1130 is
        // rejected. x and z must lie within ±12000, and y between -200 and 10000.
        return r != null && Guid.TryParse(r.id, out _) && r.world == world && Id(r.victim) && (r.attacker == null || Id(r.attacker)) &&
            !string.IsNullOrEmpty(r.cause) && r.cause.Length <= 64 && TelemetryModel.Finite(r.gameTime) && Math.Abs(now - r.gameTime) <= 120 &&
            TelemetryModel.Finite(r.x + r.y + r.z) && Math.Abs(r.x) <= 12000 && Math.Abs(r.z) <= 12000 && r.y >= -200 && r.y <= 10000;
    }

    /// <summary>
    /// Records a death reported by the victim's owner, once per victim. A creature killed by a
    /// player avenges every player death it caused.
    /// </summary>
    public bool Record(DeathReport r, long sender, string reporter, Entity victim, Entity attacker, string evidence, DateTime utc) {
        // The victim entity must match the report's id and player flag and be owned by the sender,
        // and a player victim needs an account. A victim already in deathIds returns false, so a
        // repeated report records nothing.
        if (victim == null || victim.id != r.victim || victim.player != r.player || victim.owner != sender ||
            (victim.player && string.IsNullOrEmpty(victim.account)) || state.deathIds.ContainsKey(victim.id)) return false;
        // An attacker that doesn't match the report is dropped, while the death itself is still
        // recorded.
        if (attacker != null && attacker.id != r.attacker) attacker = null;
        string observed = utc.ToString("o");
        state.deathIds[victim.id] = observed;
        var death = new StoryEvent { id = r.id, world = world, kind = victim.player ? "player_death" : "creature_death", observedUtc = observed,
            gameTime = r.gameTime, victim = victim, attacker = attacker, cause = r.cause, x = r.x, y = r.y, z = r.z, reporter = reporter, evidence = evidence };
        output(death);
        // Only a player killed by a creature is kept for revenge. The kept copy holds just the
        // fields that the avenging event and Trim read.
        if (victim.player && attacker != null && !attacker.player) {
            state.deaths.Add(new StoryEvent { id = death.id, kind = death.kind, observedUtc = observed, gameTime = death.gameTime, victim = victim, attacker = attacker });
            if (!state.links.TryGetValue(attacker.id, out var linked)) state.links[attacker.id] = linked = new List<string>();
            linked.Add(death.id);
        }
        else if (!victim.player && attacker != null && attacker.player && state.links.TryGetValue(victim.id, out var avenged)) {
            state.links.Remove(victim.id);
            // ToArray takes a copy first, because the loop removes items from deaths while it
            // runs.
            foreach (var playerDeath in state.deaths.Where(d => avenged.Contains(d.id)).ToArray()) {
                state.deaths.Remove(playerDeath);
                output(new StoryEvent { id = Guid.NewGuid().ToString(), world = world,
                    kind = playerDeath.victim.account == attacker.account ? "revenge" : "avenged_by_teammate", observedUtc = observed,
                    gameTime = r.gameTime, victim = victim, attacker = attacker, sourceEvent = death.id, relatedEvent = playerDeath.id,
                    x = r.x, y = r.y, z = r.z, reporter = reporter, evidence = "exact creature entity that caused the linked player death; " + evidence });
            }
        }
        Trim();
        return true;
    }

    void Trim() {
        // Removes the oldest entries beyond 8192. With 8195 entries, the three earliest observed
        // ones go.
        foreach (string id in state.deathIds.OrderBy(p => p.Value, StringComparer.Ordinal).Take(Math.Max(0, state.deathIds.Count - MaxDeathIds)).Select(p => p.Key).ToArray())
            state.deathIds.Remove(id);
        // deaths is in insertion order, so index 0 is the oldest. Dropping it also removes its
        // link, along with the attacker's list once that list is empty. old.attacker is never null
        // here, because only deaths with an attacker are added.
        while (state.deaths.Count > MaxDeaths) {
            var old = state.deaths[0]; state.deaths.RemoveAt(0);
            if (state.links.TryGetValue(old.attacker.id, out var linked) && linked.Remove(old.id) && linked.Count == 0) state.links.Remove(old.attacker.id);
        }
    }
}
}
