/*
 * Builds per-player daily statistics from story events, keyed by the receiver-local date through a
 * cached time zone. Add routes each event into a day bucket and per-account counters. Prune folds
 * days past the window into month buckets with Merge, drops old months and trims boss summaries.
 * Select merges the daily buckets for today or the last seven days into a TelemetryState. Boss
 * builds a standalone BossSummary from one boss death and a set of candidate player deaths. All
 * share HistoryState and its caps: 128 players per period, 32 creature names per player and 8
 * notable lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingStoryteller {
/// <summary>Pure, bounded run history. The receiver later supplies wall time and the chosen receiver-local zone.</summary>
public static class History {
    /// <summary>
    /// The only native metric names Add accepts from player_metrics events; any other name is
    /// ignored.
    /// </summary>
    public static readonly string[] NativeKeys = {
        "Tree", "TreeChops", "LogChops", "Mines", "MineHits", "Crafts", "DoorsOpened", "DoorsClosed", "HarvestCrop", "HarvestBerry", "BeesHarvested", "FoodEaten", "DistanceTraveled", "DistanceSail", "PortalsUsed"
    };

    /// <summary>
    /// Looks up the zone by system id on every call, with no cache.
    /// </summary>
    public static DateTime Local(DateTime utc, string zone) => TimeZoneInfo.ConvertTimeFromUtc(utc.ToUniversalTime(), TimeZoneInfo.FindSystemTimeZoneById(zone));
    /// <summary>
    /// Keyed by zone id plus serialized rules, so the same id with different rules gets its own
    /// entry. The cache is emptied all at once when it reaches 16 entries.
    /// </summary>
    static readonly Dictionary<string, TimeZoneInfo> zones = new Dictionary<string, TimeZoneInfo>();
    /// <summary>The receiver's own clock and rules travel together; never the server's default zone.</summary>
    public static DateTime Local(DateTime utc, HistoryState state) {
        string key = state.timeZone + "|" + state.timeZoneRules;
        TimeZoneInfo zone;
        if (!zones.TryGetValue(key, out zone)) {
            // Serialized rules take precedence over the system zone database when present.
            zone = string.IsNullOrEmpty(state.timeZoneRules) ? TimeZoneInfo.FindSystemTimeZoneById(state.timeZone) : TimeZoneInfo.FromSerializedString(state.timeZoneRules);
            if (zones.Count >= 16) zones.Clear();
            zones[key] = zone;
        }
        return TimeZoneInfo.ConvertTimeFromUtc(utc.ToUniversalTime(), zone);
    }

    static PeriodPlayer Player(HistoryState state, PeriodHistory period, Entity e) {
        // Only player entities with an account get a slot; everything else yields null, and the
        // caller skips that part of the event.
        if (e == null || !e.player || string.IsNullOrEmpty(e.account)) return null;
        PeriodPlayer p;
        if (!period.players.TryGetValue(e.account, out p)) {
            // Each refused call adds one to omittedPlayers, so a single event can count more than
            // once.
            if (period.players.Count >= 128) { state.omittedPlayers++; return null; }
            period.players[e.account] = p = new PeriodPlayer();
        }
        // The stored name is refreshed to the latest one seen for the account.
        p.name = e.name;
        return p;
    }

    public static void Add(HistoryState state, StoryEvent e, DateTime now, int keepDays) {
        // Events whose observedUtc does not parse are dropped without any counter.
        if (!DateTime.TryParse(e.observedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var utc)) return;
        var local = Local(utc, state);
        // The window covers keepDays local days ending today. With keepDays 7, the cutoff is today
        // minus 6 days, and older events only raise omittedLateEvents.
        DateTime today = Local(now, state).Date, cutoff = today.AddDays(1 - keepDays);
        if (local.Date < cutoff) { state.omittedLateEvents++; return; }
        // These summary kinds are skipped after the window check, so late ones are still counted
        // as omitted.
        if (e.kind == "work_summary" || e.kind == "work_samples" || e.kind == "structure_removed" || e.kind == "boss_summary") return;
        string day = local.ToString("yyyy-MM-dd");
        if (!state.days.TryGetValue(day, out var bucket)) state.days[day] = bucket = new PeriodHistory();
        // The bounds compare the raw observedUtc text ordinally, not the parsed time.
        if (bucket.firstUtc == null || string.CompareOrdinal(e.observedUtc, bucket.firstUtc) < 0) bucket.firstUtc = e.observedUtc;
        if (bucket.lastUtc == null || string.CompareOrdinal(e.observedUtc, bucket.lastUtc) > 0) bucket.lastUtc = e.observedUtc;

        var victim = Player(state, bucket, e.victim);
        var actor = Player(state, bucket, e.attacker);
        if (e.kind == "creature_death" && actor != null) {
            actor.kills++;
            string creature = e.victim?.prefab ?? "Unknown";
            // Once 32 distinct creatures are recorded, a new name such as a 33rd prefab is tallied
            // under "Other".
            if (!actor.creatures.ContainsKey(creature) && actor.creatures.Count >= 32) creature = "Other";
            actor.creatures.TryGetValue(creature, out long oldN); actor.creatures[creature] = oldN + 1;
        }
        // Each player account with positive damage counts once, using its first contribution.
        if (e.kind == "creature_death" && e.damage != null) foreach (var c in (e.damage.contributions ?? new Contribution[0]).Where(c => c.entity != null && c.entity.player && c.entity.account != null && c.damage > 0).GroupBy(c => c.entity.account).Select(g => g.First())) {
            // The killer already got the kill, so they get no assist for the same death.
            if (e.attacker != null && c.entity.account == e.attacker.account) continue;
            var p = Player(state, bucket, c.entity); if (p != null) { p.assists++; p.hasDamage = true; }
        }
        // The line reads "time | died to X | id", where X is the attacker's name, else its prefab,
        // or the event cause when there is no attacker. Deaths past the 8 stored lines are counted
        // but not described.
        if (e.kind == "player_death" && victim != null) { victim.deaths++; if (victim.notable.Count < 8) victim.notable.Add(e.observedUtc + " | died to " + (e.attacker != null ? e.attacker.name ?? e.attacker.prefab : e.cause) + " | " + e.id); }
        if ((e.kind == "revenge" || e.kind == "avenged_by_teammate") && actor != null && actor.notable.Count < 8) actor.notable.Add(e.observedUtc + " | " + e.kind + " | " + e.id);
        // Samples that HealthCapacity.IsClamp reports are ignored entirely.
        if (e.kind == "health_change" && e.health != null && !HealthCapacity.IsClamp(e.health)) {
            if (victim != null) victim.hasDamage = true;
            // Only damage to non-player victims is summed, and a drop from 120 to 90 adds 30. A
            // rise such as a heal adds 0 because of the Math.Max floor.
            if (actor != null) { actor.hasDamage = true; if (e.victim != null && !e.victim.player) actor.damage += Math.Max(0, e.health.before - e.health.after); }
        }
        // Activity, placement and emote events name their subject through e.victim.
        if (e.kind == "activity" && victim != null && e.activity != null) { victim.hasActivity = true; victim.activeSeconds += e.activity.activeSeconds; victim.afkSeconds += e.activity.afkSeconds; }
        if (e.kind == "piece_placed" && victim != null) { victim.hasActions = true; victim.placements++; }
        if (e.kind == "emote" && victim != null) { victim.hasActions = true; victim.emotes++; }
        if (e.kind == "player_metrics" && victim != null && e.metrics != null) foreach (var c in e.metrics.changes ?? new MetricDelta[0]) {
            // Only native increments whose name is in NativeKeys add their increases.
            if (c.group != "native" || c.operation != "increment" || !NativeKeys.Contains(c.name)) continue;
            victim.native.TryGetValue(c.name, out double old); victim.native[c.name] = old + c.increases;
        }
    }

    /// <summary>
    /// Counters add, presence flags combine with OR, and the name takes the incoming value.
    /// </summary>
    static void Merge(PeriodPlayer into, PeriodPlayer from) {
        into.name = from.name; into.kills += from.kills; into.deaths += from.deaths; into.assists += from.assists; into.damage += from.damage;
        into.activeSeconds += from.activeSeconds; into.afkSeconds += from.afkSeconds; into.placements += from.placements; into.emotes += from.emotes;
        into.hasDamage |= from.hasDamage; into.hasActivity |= from.hasActivity; into.hasActions |= from.hasActions;
        foreach (var kv in from.native) { into.native.TryGetValue(kv.Key, out double old); into.native[kv.Key] = old + kv.Value; }
        // Creature counts add too, under the same 32-name cap as in Add.
        foreach (var kv in from.creatures) { string creature = into.creatures.ContainsKey(kv.Key) || into.creatures.Count < 32 ? kv.Key : "Other"; into.creatures.TryGetValue(creature, out long old); into.creatures[creature] = old + kv.Value; }
    }

    /// <summary>Days older than the kept window are folded into their month; months older than the kept window are dropped.</summary>
    public static void Prune(HistoryState state, DateTime now, int keepDays, int keepMonths) {
        // The same cutoff rule as Add: days before today minus keepDays plus one are folded.
        string cutoff = Local(now, state).Date.AddDays(1 - keepDays).ToString("yyyy-MM-dd");
        // The days are taken in ascending order so a month's firstUtc comes from its earliest day.
        // The list is copied first because entries are removed inside the loop.
        foreach (string key in state.days.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).OrderBy(k => k).ToArray()) {
            string month = key.Substring(0, 7); // Local key prefix, not a file name or world value.
            if (!state.months.TryGetValue(month, out var target)) state.months[month] = target = new PeriodHistory();
            var source = state.days[key];
            foreach (var kv in source.players) {
                if (!target.players.TryGetValue(kv.Key, out var p)) {
                    // A player refused by a full month loses that day's totals, since the day is
                    // removed afterwards.
                    if (target.players.Count >= 128) { state.omittedPlayers++; continue; }
                    target.players[kv.Key] = p = new PeriodPlayer();
                }
                Merge(p, kv.Value);
            }
            // Only firstUtc is guarded. lastUtc is overwritten by each folded day, so the last day
            // processed sets it.
            if (target.firstUtc == null) target.firstUtc = source.firstUtc; target.lastUtc = source.lastUtc; target.consolidatedDays++;
            state.days.Remove(key);
        }
        // With keepMonths 3, the current month and the two before it are kept. Month keys compare
        // ordinally as "yyyy-MM".
        string monthCutoff = Local(now, state).AddMonths(1 - keepMonths).ToString("yyyy-MM");
        foreach (string key in state.months.Keys.Where(k => string.CompareOrdinal(k, monthCutoff) < 0).ToArray()) state.months.Remove(key);
        // Keeps the 64 summaries with the greatest endedUtc text.
        if (state.bosses.Count > 64) state.bosses = state.bosses.OrderByDescending(b => b.endedUtc).Take(64).ToList();
    }

    /// <summary>
    /// Returns null for a null state or any period other than "today" or "week". Only day buckets
    /// are read, never months.
    /// </summary>
    public static TelemetryState Select(HistoryState state, string period, DateTime now) {
        if (state == null || (period != "today" && period != "week")) return null;
        DateTime today = Local(now, state).Date;
        // "week" spans today and the six previous local days, which is seven buckets.
        string begin = today.AddDays(period == "week" ? -6 : 0).ToString("yyyy-MM-dd"), end = today.ToString("yyyy-MM-dd");
        var result = new Dictionary<string, PeriodPlayer>();
        foreach (var day in state.days.Where(p => string.CompareOrdinal(p.Key, begin) >= 0 && string.CompareOrdinal(p.Key, end) <= 0).OrderBy(p => p.Key))
            foreach (var kv in day.Value.players) { if (!result.TryGetValue(kv.Key, out var p)) result[kv.Key] = p = new PeriodPlayer(); Merge(p, kv.Value); }
        var response = new TelemetryState { sinceUtc = state.startedUtc };
        foreach (var kv in result) {
            // The has-flags become sample counts of 0 or 1 rather than real sample totals.
            var p = kv.Value; var s = new PlayerStats {
                account = kv.Key, name = p.name, creatureKills = p.kills, deaths = p.deaths, assists = p.assists, damageToCreatures = p.damage,
                activeSeconds = p.activeSeconds, afkSeconds = p.afkSeconds, piecesPlaced = p.placements, emotes = p.emotes,
                healthSamples = p.hasDamage ? 1 : 0, activitySamples = p.hasActivity ? 1 : 0, actionSamples = p.hasActions ? 1 : 0
            };
            // Native totals are exposed under keys such as "native/increment/TreeChops".
            foreach (var n in p.native) s.gameMetrics.values["native/increment/" + n.Key] = new MetricTotal { increases = n.Value };
            response.players[kv.Key] = s;
        }
        return response;
    }

    /// <summary>
    /// A boss is any non-player entity flagged as one, or whose prefab is in the fixed list.
    /// </summary>
    public static bool IsBoss(Entity e) => e != null && !e.player && (e.boss || new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" }.Contains(e.prefab));

    /// <summary>A fight is bounded by its recorded death; healing and damage gaps are explicit confidence limits.</summary>
    public static BossSummary Boss(StoryEvent death, IEnumerable<StoryEvent> deaths) {
        // Returns null unless the event is a creature death whose victim passes IsBoss.
        if (death.kind != "creature_death" || !IsBoss(death.victim)) return null;
        // A missing breakdown or contribution list is treated as empty rather than failing.
        var damage = death.damage ?? new DamageBreakdown { contributions = new Contribution[0] };
        var contributions = damage.contributions ?? new Contribution[0];
        // Count only player deaths of the same run within the encounter window that are linked to this exact boss.
        var related = deaths.Where(d => d.kind == "player_death" && d.collectorRun == death.collectorRun && d.gameTime >= damage.fromGameTime && d.gameTime <= death.gameTime && ((d.attacker != null && d.attacker.id == death.victim.id) || d.damage != null && (d.damage.contributions ?? new Contribution[0]).Any(c => c.entityId == death.victim.id))).ToArray();
        // Contributions are grouped per account, using the latest name and summed damage. percent
        // is share times 100, so 300 of 1200 gives 25, and it is 0 when totalDamage is not
        // positive. Participants are ordered by damage, highest first.
        var participants = contributions.Where(c => c.entity != null && c.entity.player && c.entity.account != null).GroupBy(c => c.entity.account)
            .Select(g => new BossParticipant {
                name = g.Last().entity.name,
                damage = g.Sum(c => c.damage),
                percent = damage.totalDamage > 0 ? 100 * g.Sum(c => c.damage) / damage.totalDamage : 0,
                deathsDuringEncounter = related.Count(d => d.victim != null && d.victim.account == g.Key)
            }).OrderByDescending(p => p.damage).ToArray();
        // durationSeconds is 0 without positive total damage; otherwise it is game time from
        // fromGameTime to the death, floored at 0. unassignedDamage sums contributions with no
        // entity. avengedPlayers lists distinct victims of related deaths whose attacker was this
        // boss.
        return new BossSummary {
            id = death.id, boss = death.victim.prefab, endedUtc = death.observedUtc, killingBlow = death.attacker != null ? death.attacker.name ?? death.attacker.prefab : null,
            durationSeconds = damage.totalDamage > 0 ? Math.Max(0, death.gameTime - damage.fromGameTime) : 0,
            totalDamage = damage.totalDamage, healing = damage.healing, unassignedDamage = contributions.Where(c => c.entity == null).Sum(c => c.damage),
            startedAtFullHealth = damage.startedAtFullHealth, continuityGaps = damage.healthContinuityGaps, participants = participants,
            deathEventIds = related.Select(d => d.id).ToArray(),
            avengedPlayers = related.Where(d => d.attacker != null && d.attacker.id == death.victim.id).Select(d => d.victim.name).Distinct().ToArray(),
            coverage = "Observed final encounter segment; full healing, long damage gaps, restarts and missing reporters can shorten it. Deaths require evidence linking the exact boss. " + damage.coverage
        };
    }
}
}
