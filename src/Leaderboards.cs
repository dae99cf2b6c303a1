/*
 * Ranks the players in TelemetryState.players by one metric. Value picks a number for each player,
 * or null when that player has no samples. Players with null are dropped, and the rest are sorted
 * highest first. Ties are broken by name and then by account key, both compared ordinally. Build
 * then gives tied values one shared rank and keeps at most 50 rows, plus the requesting account's
 * own row. Every ranked player that is not shown is counted in omitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingStoryteller {
public class LeaderboardView { public bool enabled; public string metric, period, timeZone, sinceUtc; public LeaderboardRow[] rows; public int omitted; }
public class LeaderboardRow { public int rank; public string name; public double value; public bool you; }

/// <summary>Ranks collected players by one total. Players with no samples for the metric are left out.</summary>
public static class Leaderboards {
    /// <summary>
    /// Keys and Labels are parallel arrays, so a label is found at the same index as its key.
    /// "active" is reported in hours because Value divides seconds by 3600.
    /// </summary>
    public static readonly string[] Keys = { "kills", "deaths", "assists", "damage", "active", "placements", "mining", "woodcutting" };
    public static readonly string[] Labels = { "Kills", "Deaths", "Assists", "Damage", "Active hours", "Placements", "Mining hits", "Woodcutting hits" };
    const int Top = 50, MaxRank = 500;

    /// <summary>
    /// Kills and deaths always give a value, so every player with stats is ranked for them. An
    /// unknown metric gives null for everyone, which leaves the board empty.
    /// </summary>
    static double? Value(PlayerStats s, string metric) {
        switch (metric) {
            case "kills": return s.creatureKills;
            case "deaths": return s.deaths;
            case "assists": return s.healthSamples > 0 ? s.assists : (double?)null;
            case "damage": return s.healthSamples > 0 ? s.damageToCreatures : (double?)null;
            case "active": return s.activitySamples > 0 ? s.activeSeconds / 3600 : (double?)null;
            case "placements": return s.actionSamples > 0 ? s.piecesPlaced : (double?)null;
            case "mining": return Native(s, "MineHits");
            case "woodcutting": return Native(s, "TreeChops");
            default: return null;
        }
    }
    static double? Native(PlayerStats s, string name) {
        // Null when gameMetrics is null or when the "native"/"increment" key built by
        // MetricBuffer.Key is missing. Otherwise the value is that total's increases.
        return s.gameMetrics != null && s.gameMetrics.values.TryGetValue(MetricBuffer.Key("native", name, "increment"), out var t) ? t.increases : (double?)null;
    }
    /// <summary>Names as the client accepts them: no control characters or angle brackets, at most 80 characters.</summary>
    static string SafeName(string name) {
        // Filtering runs before the 80-character cut, so only kept characters count toward the
        // limit. For example, "<b>Ann</b>" becomes "bAnn/b". A name that filters down to nothing
        // shows as "Unnamed".
        string text = new string((name ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(80).ToArray());
        return text.Length == 0 ? "Unnamed" : text;
    }

    /// <summary>Most first, deaths too; ties share a rank (1, 1, 3). The top 50, plus the asking account's own row.</summary>
    public static LeaderboardView Build(TelemetryState state, string account, string metric, bool enabled) {
        var view = new LeaderboardView { enabled = enabled, metric = metric, sinceUtc = state == null ? null : state.sinceUtc, rows = new LeaderboardRow[0] };
        if (!enabled || state == null || state.players == null) return view;
        // A null stats entry gets a null value and is dropped. The two ordinal tie-breaks keep the
        // order stable for equal values.
        var ranked = state.players.Select(p => new { account = p.Key, stats = p.Value, value = p.Value == null ? null : Value(p.Value, metric) })
            .Where(p => p.value.HasValue).OrderByDescending(p => p.value.Value).ThenBy(p => p.stats.name, StringComparer.Ordinal).ThenBy(p => p.account, StringComparer.Ordinal).ToArray();
        var rows = new List<LeaderboardRow>();
        int rank = 0;
        for (int i = 0; i < ranked.Length; i++) {
            // The rank moves to i + 1 only when the value drops. For values 9, 9, 7: i=0 gives
            // rank 1, i=1 keeps rank 1 because 9 is not below 9, and i=2 gives rank 3.
            if (i == 0 || ranked[i].value.Value < ranked[i - 1].value.Value) rank = i + 1;
            bool you = ranked[i].account == account;
            // The rank is still updated for skipped rows. Past index 49, only the requester's row
            // is kept. Nothing ranked above 500 is shown, not even the requester's own row.
            if (rank > MaxRank || (i >= Top && !you)) continue;
            rows.Add(new LeaderboardRow { rank = rank, name = SafeName(ranked[i].stats.name), value = ranked[i].value.Value, you = you });
        }
        view.rows = rows.ToArray();
        // Counts ranked players left out of rows. Players dropped for having no value are not
        // counted here.
        view.omitted = ranked.Length - view.rows.Length;
        return view;
    }
}
}
