/*
 * Plain data classes with no behaviour of their own: HistoryState keeps two maps of PeriodHistory,
 * one for days and one for months, and each PeriodHistory maps a string key to a PeriodPlayer.
 * Alongside these sit a list of BossSummary, each with its BossParticipant array. BossSummary also
 * travels inside StoryEvent.bossSummary.
 */
using System.Collections.Generic;

namespace VikingStoryteller {
/// <summary>stats.history: daily and monthly per-player summaries and the latest boss summaries.</summary>
public class HistoryState {
    public string startedUtc, timeZone, timeZoneRules;
    public bool importedRetainedLogs;
    public long omittedPlayers, omittedLateEvents;
    /// <summary>
    /// Both maps start empty and non-null. Their keys are strings whose format is set by the code
    /// that fills them.
    /// </summary>
    public Dictionary<string, PeriodHistory> days = new Dictionary<string, PeriodHistory>();
    public Dictionary<string, PeriodHistory> months = new Dictionary<string, PeriodHistory>();
    public List<BossSummary> bosses = new List<BossSummary>();
}
public class PeriodHistory {
    public string firstUtc, lastUtc;
    public int consolidatedDays;
    public Dictionary<string, PeriodPlayer> players = new Dictionary<string, PeriodPlayer>();
}
public class PeriodPlayer {
    public string name;
    public long kills, deaths, assists, placements, emotes;
    public double damage, activeSeconds, afkSeconds;
    public bool hasDamage, hasActivity, hasActions;
    public Dictionary<string, long> creatures = new Dictionary<string, long>();
    public List<string> notable = new List<string>();
    public Dictionary<string, double> native = new Dictionary<string, double>();
}
public class BossSummary {
    public string id, boss, endedUtc, killingBlow, coverage;
    public double durationSeconds, totalDamage, healing, unassignedDamage;
    public bool startedAtFullHealth;
    public int continuityGaps;
    /// <summary>
    /// Unlike the collections above, these arrays start as null.
    /// </summary>
    public BossParticipant[] participants;
    public string[] deathEventIds, avengedPlayers;
}
public class BossParticipant { public string name; public double damage, percent; public int deathsDuringEncounter; }
}
