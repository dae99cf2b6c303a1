/*
 * Data shapes shared by the server and the client. TelemetryState holds cumulative PlayerStats per
 * account together with HistoryState. Various reports and envelopes carry world, token and
 * sequence over the wire. Connection keeps the per-connection counters and the version. The
 * capture and context classes hold values taken around game calls. The only logic here is
 * HealthCapacity.IsClamp and Connection's derived properties.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingStoryteller {
/// <summary>Saved in &lt;world&gt;-stats.json: cumulative stats per account, history and the legacy import record.</summary>
public class TelemetryState {
    public string world, sinceUtc, retentionBlockedReason;
    /// <summary>
    /// Keyed by account. Leaderboards compares this key with the requesting account to mark that
    /// account's own row.
    /// </summary>
    public Dictionary<string, PlayerStats> players = new Dictionary<string, PlayerStats>();
    public HistoryState history;
    public LegacyImport legacyImport;
}
public class PlayerStats {
    public string account, name, latestSnapshotUtc, equipmentUtc;
    public long creatureKills, playerKills, deaths, assists, emotes, piecesPlaced;
    public long legacyCreatureKills, legacyPlayerKills, legacyDeaths;
    /// <summary>
    /// These counts gate metrics in Leaderboards. With zero healthSamples, assists and damage give
    /// no value, activitySamples gates active time, and actionSamples gates placements.
    /// </summary>
    public long healthSamples, activitySamples, actionSamples;
    public double damageToCreatures, damageToPlayers, damageTaken, healthRestored, healthCapacityLost;
    public double activeSeconds, afkSeconds, unobservedSeconds;
    /// <summary>
    /// Leaderboards reads mining and woodcutting from here under MetricBuffer.Key("native", name,
    /// "increment").
    /// </summary>
    public PlayerMetricTotals gameMetrics = new PlayerMetricTotals();
    public PlayerSnapshot latestSnapshot;
    public EquipmentReport equipment;
    public WorkSummary latestWork;
}
public class DamageBreakdown {
    public double fromGameTime, toGameTime, totalDamage, healing;
    public bool startedAtFullHealth, sourceLimitReached;
    public int healthContinuityGaps, outOfOrderReports;
    public Contribution[] contributions;
    public string coverage;
}
public class Contribution { public string entityId, cause; public Entity entity; public double damage, percent; public int hits; }

public class HealthReport {
    public string victim, attacker, cause, attribution;
    public bool player;
    public double before, after, maximum, gameTime;
}
public static class HealthCapacity {
    /// <summary>A health change made inside SetMaxHealth: lost capacity, not damage.</summary>
    public static bool IsClamp(HealthReport r) { return r != null && r.cause == "maximum_health_clamp"; }
}
public class ActivityReport { public string player; public double activeSeconds, afkSeconds, unobservedSeconds; public bool afk; }
public class ActionReport { public string player, kind, name; public double gameTime; public float x, y, z; }
public class RemovedObject { public string id, prefab, category; }

/// <summary>
/// The protocol defaults differ by type: 2 here, 3 on the metrics, snapshot and stats messages. The
/// loot and ledger envelopes carry no protocol number.
/// </summary>
public class TelemetryBatch { public int protocol = 2; public string world, token; public long sequence; public HealthReport[] health; public ActivityReport activity; public ActionReport[] actions; }
public class MetricsEnvelope { public int protocol = 3; public string world, token; public long sequence; public int workVersion; public WorkSample[] work; public MetricReport report; }
public class SnapshotEnvelope { public int protocol = 3; public string world, token; public long sequence; public PlayerSnapshot snapshot; public EquipmentReport equipment; }
public class StatsRequest { public int protocol = 3; public string world, token, id, leaderboardMetric, leaderboardPeriod; }
public class StatsResponse { public int protocol = 3; public string world, id; public StatsView view; public LeaderboardView leaderboard; }
public class LootEnvelope { public string world, token; public long sequence; public LootReport report; }
public class LedgerEnvelope { public string world, token; public long sequence; public LedgerReport report; }

/// <summary>The server's and the client's state for one connection.</summary>
public class Connection {
    public string token, sessionId, snapshotName;
    public int version, received, metricsReceived, snapshotsReceived, uiRequests;
    public long sequence, metricsSequence, snapshotSequence;
    public float helloAt, lastHello, window, activityAt, metricsWindow, snapshotWindow, uiWindow, sessionAt;
    public bool? afk;
    public bool hasIntegrityCapability;
    public PlayerSnapshot previousSnapshot;
    public Entity sessionPlayer;
    /// <summary>
    /// True once sessionPlayer is set.
    /// </summary>
    public bool active => sessionPlayer != null;
    /// <summary>
    /// For example, version 3 gives snapshotVersion 3 and workVersion 0. Version 4 or higher gives
    /// 3 and 1, and anything below 3 gives 0 for both.
    /// </summary>
    public int snapshotVersion => version >= 3 ? 3 : 0;
    public int workVersion => version >= 4 ? 1 : 0;
}

public class HealthCapture { public ZDO zdo; public long owner; public HealthReport report; }
public class DamageContext { public bool entered; public HitData previous; }
public class DotAdd { public long owner; public string attacker; public double remaining; public float amount; }
/// <summary>
/// previous points to another DotTick, so ticks can be chained. DropContext and PickupContext chain
/// in the same way.
/// </summary>
public class DotTick { public Character character; public DotTick previous; public string cause, attacker; }
public class LethalDot { public string victim, attacker, cause; public long owner; public HitData hit; }
public class RemovalCapture { public ZDOID id; public StoryEvent record; }
public class MetricCapture { public PlayerProfile profile; public double before, time; public float x, y, z; public string player, group, name, operation, method; }
/// <summary>
/// items starts as an empty list, never null.
/// </summary>
public class DropContext { public DropContext previous; public string source; public List<ItemDrop> items = new List<ItemDrop>(); }
public class PickupContext { public PickupContext previous; public ItemDrop drop; public string id, player; public Vector3 position; public Inventory inventory; }
public class AdditionCapture { public PickupContext context; public LootReport report; public int before; }
}
