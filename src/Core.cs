/*
 * Turns per-player statistics into a capped, sorted display view, and tracks what work each player
 * does over time. WorkBuffer gathers raw work reports into samples keyed by activity name,
 * 10-second time slot and 25 m cell, checks them, and hands them out oldest first in batches.
 * WorkModel keeps one open WorkWindow per account, merges samples into sites and 30-second
 * evidence bins, links recent work to combat events, and closes windows into WorkSummary records
 * that name a main activity. Saved WorkState can be reloaded, and malformed windows are dropped
 * when it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VikingStoryteller {
/// <summary>
/// A flat copy of one player's totals, latest snapshot, equipment, latest work summary and metrics,
/// with the metric and site lists cut to fixed sizes.
/// </summary>
public class StatsView {
	public long legacyCreatureKills, legacyPlayerKills, legacyDeaths;
	public string playerName, sinceUtc, updatedUtc;
	public long kills, playerKills, deaths, assists, emotes, piecesPlaced;
	public double damageToCreatures, damageToPlayers, damageTaken, healthGained;
	public double activeSeconds, afkSeconds, unobservedSeconds;
	public bool hasDamage, hasActivity, hasActions;
	public PlayerSnapshot snapshot; public string snapshotUtc;
	public EquipmentReport equipment; public string equipmentUtc;
	public DisplayMetric[] metrics;
	public int omittedMetrics;
	public string lastWorkStartedUtc, lastWorkEndedUtc, lastWorkActivity;
	public bool lastWorkPartial, lastWorkReporter;
	public WorkSite[] lastWorkSites;
	public int lastWorkOmittedSites;
	/// <summary>
	/// Returns null for null stats. Metrics are sorted with category "native" first, then by
	/// category and name. At most 384 metrics and 12 work sites are kept, and omittedMetrics and
	/// lastWorkOmittedSites record how many were cut.
	/// </summary>
	public static StatsView From(PlayerStats s, string since) {
		if (s == null) return null;
		// Keys are split on '/'. "a/b/c" gives category a, operation b, name c. "a/b" keeps the
		// whole key "a/b" as its name. A key with no slash becomes its own category and name, with
		// operation "unknown".
		var all = s.gameMetrics == null || s.gameMetrics.values == null ? new DisplayMetric[0] :
			s.gameMetrics.values.Select(p => { var k = p.Key.Split('/'); return new DisplayMetric { category = k.Length > 0 ? k[0] : "unknown", operation = k.Length > 1 ? k[1] : "unknown", name = k.Length > 2 ? k[2] : p.Key, increases = p.Value.increases, decreases = p.Value.decreases }; })
				.OrderBy(m => m.category == "native" ? 0 : 1).ThenBy(m => m.category).ThenBy(m => m.name).ToArray();
		// Each has* flag is true when samples were recorded, even if every matching total is still
		// zero.
		return new StatsView { lastWorkStartedUtc = s.latestWork == null ? null : s.latestWork.startedUtc,
			lastWorkEndedUtc = s.latestWork == null ? null : s.latestWork.endedUtc,
			lastWorkActivity = s.latestWork == null ? null : s.latestWork.mainActivity,
			lastWorkPartial = s.latestWork != null && s.latestWork.partial,
			lastWorkReporter = s.latestWork != null && s.latestWork.workReporter,
			lastWorkSites = s.latestWork == null || s.latestWork.sites == null ? null : s.latestWork.sites.Take(12).ToArray(),
			lastWorkOmittedSites = s.latestWork == null || s.latestWork.sites == null ? 0 : Math.Max(0, s.latestWork.sites.Length - 12),
			playerName = s.name, sinceUtc = since, updatedUtc = DateTime.UtcNow.ToString("o"),
			kills = s.creatureKills, playerKills = s.playerKills, deaths = s.deaths, assists = s.assists, emotes = s.emotes, piecesPlaced = s.piecesPlaced,
			legacyCreatureKills = s.legacyCreatureKills, legacyPlayerKills = s.legacyPlayerKills, legacyDeaths = s.legacyDeaths,
			damageToCreatures = s.damageToCreatures, damageToPlayers = s.damageToPlayers, damageTaken = s.damageTaken, healthGained = s.healthRestored,
			activeSeconds = s.activeSeconds, afkSeconds = s.afkSeconds, unobservedSeconds = s.unobservedSeconds,
			hasDamage = s.healthSamples > 0 || s.damageToCreatures + s.damageToPlayers + s.damageTaken + s.healthRestored > 0,
			hasActivity = s.activitySamples > 0 || s.activeSeconds + s.afkSeconds + s.unobservedSeconds > 0,
			hasActions = s.actionSamples > 0 || s.emotes + s.piecesPlaced > 0,
			equipment = s.equipment, equipmentUtc = s.equipmentUtc,
			snapshot = s.latestSnapshot, snapshotUtc = s.latestSnapshotUtc,
			metrics = all.Take(384).ToArray(),
			omittedMetrics = Math.Max(0, all.Length - 384) };
	}
	/// <summary>
	/// An empty search matches every metric; otherwise the text is found, ignoring case, in the
	/// metric's name, category or operation.
	/// </summary>
	public static bool Matches(DisplayMetric m, string search) {
		return string.IsNullOrEmpty(search) || new[] { m.name, m.category, m.operation }.Any(t => t != null && t.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
	}
}

/// <summary>
/// A running total for one work name inside one 10-second slot and one 25 m cell. The times are
/// game seconds, and the position is the first one observed.
/// </summary>
public class WorkSample {
	public string category, unit, name;
	public double count, firstTime, lastTime;
	public int observations;
	public float x, y, z;
}
public class WorkBuffer {
	private readonly Dictionary<string, WorkSample> entries = new Dictionary<string, WorkSample>();
	private object profile;
	public long dropped;
	public int Count { get { return entries.Count; } }
	/// <summary>
	/// Entries are cleared only when a different object is bound, compared by reference. Rebinding
	/// the same object keeps them. The dropped counter is never reset here.
	/// </summary>
	public void Bind(object value) { if (!object.ReferenceEquals(profile, value)) { entries.Clear(); profile = value; } }
	public void Clear() { entries.Clear(); profile = null; }
	/// <summary>
	/// Returns null for any name not listed, and Valid then rejects the sample.
	/// </summary>
	public static string Category(string name) {
		switch (name) {
			case "TreeChops": case "LogChops": return "woodcutting";
			case "MineHits": return "mining";
			case "Crafts": case "Upgrades": return "crafting";
			case "HarvestCrop": case "HarvestBerry": case "HarvestMushroom": case "HarvestVine": case "BeesHarvested": case "SapHarvested": return "gathering";
			case "FishCaught": return "fishing";
			default: return null;
		}
	}
	/// <summary>
	/// Any name not listed falls back to "harvest_actions". Such names still fail Valid, because
	/// Category returns null for them.
	/// </summary>
	public static string Unit(string name) { return name == "MineHits" || name == "TreeChops" || name == "LogChops" ? "hits" : name == "FishCaught" ? "fish" : name == "Crafts" ? "craft_actions" : name == "Upgrades" ? "upgrades" : "harvest_actions"; }
	/// <summary>
	/// A sample passes only if its category and unit match its name. Count must be above 0 and at
	/// most 100000, and observations must be 1 to 100000. The time span must be at most 10.01 s,
	/// the first time no more than 120 s before now, and the last time no more than 5 s after now.
	/// Position is checked against the x/z ±12000 and y −200..10000 bounds. A single Finite check
	/// on x+y+z covers all three coordinates.
	/// </summary>
	public static bool Valid(WorkSample s, double now) {
		return s != null && Category(s.name) == s.category && s.category != null && Unit(s.name) == s.unit &&
			TelemetryModel.Finite(s.count) && s.count > 0 && s.count <= 100000 && s.observations > 0 && s.observations <= 100000 &&
			TelemetryModel.Finite(s.firstTime) && TelemetryModel.Finite(s.lastTime) && s.lastTime >= s.firstTime && s.lastTime - s.firstTime <= 10.01 &&
			now - s.firstTime <= 120 && s.lastTime - now <= 5 &&
			TelemetryModel.Finite(s.x + s.y + s.z) && Math.Abs(s.x) <= 12000 && Math.Abs(s.z) <= 12000 && s.y >= -200 && s.y <= 10000;
	}
	/// <summary>
	/// A report that fails validation, cannot find a free entry, or would break the limits of an
	/// existing entry only raises dropped. It never throws.
	/// </summary>
	public void Observe(string name, double amount, double time, float x, float y, float z) {
		var sample = new WorkSample { category = Category(name), unit = Unit(name), name = name, count = amount, observations = 1, firstTime = time, lastTime = time, x = x, y = y, z = z };
		if (!Valid(sample, time)) { dropped++; return; }
		// TreeChops at time 37.2 at (30, 5, −10) gives the key "TreeChops/3/1,0,-1". The slot
		// limits an entry's span to under 10 s, which keeps it within Valid's 10.01 s limit.
		string key = name + "/" + Math.Floor(time / 10) + "/" + Site(x, y, z);
		WorkSample prior;
		// A new key is stored only while there are fewer than 256 entries.
		if (!entries.TryGetValue(key, out prior)) { if (entries.Count >= 256) dropped++; else entries[key] = sample; return; }
		// A report older than the entry's last time, or one that would push the count or
		// observations past 100000, is rejected whole.
		if (time < prior.lastTime || prior.count + amount > 100000 || prior.observations >= 100000) { dropped++; return; }
		prior.count += amount; prior.observations++; prior.lastTime = time;
	}
	/// <summary>
	/// Flooring makes negative coordinates round down, so −0.4 maps to cell −1, not 0.
	/// </summary>
	public static string Site(float x, float y, float z) {
		return Math.Floor(x / 25f) + "," + Math.Floor(y / 25f) + "," + Math.Floor(z / 25f);
	}
	/// <summary>
	/// Entries that are no longer valid at this time, mostly those first seen over 120 s ago, are
	/// removed first and counted as dropped. Then up to 32 of the oldest remaining entries by
	/// firstTime are removed and returned. Anything left waits for a later call.
	/// </summary>
	public WorkSample[] Drain(double now) {
		var stale = entries.Where(p => !Valid(p.Value, now)).Select(p => p.Key).ToArray();
		foreach (var k in stale) { entries.Remove(k); dropped++; }
		var keys = entries.OrderBy(p => p.Value.firstTime).Take(32).Select(p => p.Key).ToArray();
		var output = keys.Select(k => entries[k]).ToArray();
		foreach (var k in keys) entries.Remove(k);
		return output;
	}
}
public class WorkSite {
	public string cell, category, unit, name;
	public double count, firstGameTime, lastGameTime;
	public float x, y, z;
	public string locationEvidence;
}
/// <summary>
/// The latest work merged into a window. Context uses it to relate combat to that work.
/// </summary>
public class RecentWork {
	public string category, eventId, character;
	public double gameTime; public float x, y, z;
}
public class CombatWorkContext { public string playerName, role, activity, sourceEventId, relationship; public double secondsSinceWork; public float workX, workY, workZ; }
/// <summary>
/// The open work window for one account. sites are keyed category/name/cell, and evidenceBins
/// holds, per category, the distinct 30-second game-time bins in which work was seen.
/// </summary>
public class WorkWindow {
	public string id, startedUtc, sessionId;
	public Entity player;
	public bool workReporter, interrupted;
	public int protocol, healthEvents, kills, deaths, siteOverflow;
	public double activeSeconds, afkSeconds, unobservedSeconds; public int activityReports;
	public RecentWork recent;
	public Dictionary<string, WorkSite> sites = new Dictionary<string, WorkSite>();
	public Dictionary<string, HashSet<long>> evidenceBins = new Dictionary<string, HashSet<long>>();
	public List<string> combatEventIds = new List<string>();
}
public class WorkSummary {
	public string startedUtc, endedUtc, reason, mainActivity; public bool partial, workReporter; public int protocol, siteOverflow;
	public int recordedKills, recordedDeaths, recordedDamageEvents; public double intervalSeconds;
	public double activeSeconds, afkSeconds, unobservedSeconds; public bool activityKnown;
	public WorkSite[] sites; public Dictionary<string, int> activityEvidenceBins;
	public string[] combatEventIds;
	public string method = "Main activity uses distinct 30-second game-time bins containing observed work, not comparable action counts or exact time spent. Ties are mixed. Locations are first observed player/placement positions in separate 25m 3D cells. Counts cover reports received during this window; delayed batches may span a boundary. Kills/deaths are references to separate events, never additional kills/deaths.";
}
/// <summary>
/// Saved work state for one world, with windows keyed by account.
/// </summary>
public class WorkState { public string world, checkpointUtc; public Dictionary<string, WorkWindow> windows = new Dictionary<string, WorkWindow>(); }
public class WorkModel {
	public WorkState state;
	/// <summary>
	/// Saved state is reused only if it belongs to the same world and has a windows dictionary. A
	/// window is dropped if it is null, its player's account differs from its key, its id is empty,
	/// its start time cannot be parsed, or any of its collections or their values are null.
	/// Iterating over a copy lets removal happen inside the loop.
	/// </summary>
	public WorkModel(string world, WorkState saved = null) { state = saved != null && saved.world == world && saved.windows != null ? saved : new WorkState { world = world }; foreach (var entry in state.windows.ToArray()) { var v = entry.Value; DateTime started; if (v == null || v.player == null || v.player.account != entry.Key || string.IsNullOrEmpty(v.id) || !DateTime.TryParse(v.startedUtc, out started) || v.sites == null || v.evidenceBins == null || v.combatEventIds == null || v.sites.Values.Any(s => s == null) || v.evidenceBins.Values.Any(b => b == null)) state.windows.Remove(entry.Key); } }
	/// <summary>
	/// Returns null for non-players, empty accounts, or when 64 windows are already open. An
	/// existing window gets the latest player object but keeps its first session, protocol and
	/// start time.
	/// </summary>
	public WorkWindow Ready(Entity player, int protocol, string session, DateTime utc) {
		if (player == null || !player.player || string.IsNullOrEmpty(player.account)) return null;
		WorkWindow window; if (state.windows.TryGetValue(player.account, out window)) { window.player = player; return window; }
		if (state.windows.Count >= 64) return null;
		window = new WorkWindow { id = Guid.NewGuid().ToString("N"), startedUtc = utc.ToUniversalTime().ToString("o"), sessionId = session, player = player, protocol = protocol };
		state.windows[player.account] = window; return window;
	}
	/// <summary>
	/// Samples with the same category, name and cell are merged. Beyond 256 sites, new sites only
	/// raise siteOverflow. Each sample marks the bins of its first and last time, up to 64 bins per
	/// category.
	/// </summary>
	public void Add(WorkWindow w, WorkSample s, string eventId, string locationEvidence) {
		if (w == null) return;
		string key = s.category + "/" + s.name + "/" + WorkBuffer.Site(s.x,s.y,s.z); WorkSite site;
		if (w.sites.TryGetValue(key, out site)) { site.count += s.count; site.firstGameTime = Math.Min(site.firstGameTime, s.firstTime); site.lastGameTime = Math.Max(site.lastGameTime, s.lastTime); }
		else if (w.sites.Count < 256) w.sites[key] = new WorkSite { cell = WorkBuffer.Site(s.x,s.y,s.z), category = s.category, unit = s.unit, name = s.name, count = s.count, firstGameTime = s.firstTime, lastGameTime = s.lastTime, x = s.x, y = s.y, z = s.z, locationEvidence = locationEvidence };
		else w.siteOverflow++;
		HashSet<long> bins; if (!w.evidenceBins.TryGetValue(s.category, out bins)) w.evidenceBins[s.category] = bins = new HashSet<long>();
		// firstTime 58 and lastTime 62 mark bins 1 and 2, while 10 and 25 mark bin 0 only once.
		// Each Add call checks the cap, so a bin set stops growing at 64.
		if (bins.Count < 64) bins.Add((long)Math.Floor(s.firstTime / 30)); if (bins.Count < 64) bins.Add((long)Math.Floor(s.lastTime / 30));
		// On an equal lastTime the newer sample replaces the stored one.
		if (w.recent == null || s.lastTime >= w.recent.gameTime) w.recent = new RecentWork { category = s.category, eventId = eventId, character = w.player.id, gameTime = s.lastTime, x = s.x, y = s.y, z = s.z };
	}
	/// <summary>
	/// Returns null unless the event's victim or attacker, chosen by role, is the same character as
	/// the latest work and the event came 0 to 60 game seconds after it. Deaths also need to be
	/// within 35 m of the work position. Damage events skip the distance check.
	/// </summary>
	public CombatWorkContext Context(WorkWindow w, StoryEvent e, string role) {
		if (w == null || w.recent == null) return null;
		var r = w.recent; double age = e.gameTime - r.gameTime;
		Entity character = role == "victim" ? e.victim : e.attacker;
		if (character == null || r.character != character.id || age < 0 || age > 60) return null;
		bool death = e.kind == "player_death" || e.kind == "creature_death";
		double d = death ? Math.Sqrt(Math.Pow(e.x-r.x,2)+Math.Pow(e.y-r.y,2)+Math.Pow(e.z-r.z,2)) : 0;
		if (death && d > 35) return null;
		return new CombatWorkContext { playerName = w.player.name, role = role, activity = r.category, sourceEventId = r.eventId, secondsSinceWork = age, workX = r.x, workY = r.y, workZ = r.z,
			relationship = death ? "recent work near the death location; does not prove an attack interrupted work" : "recent work before observed damage; combat location unverified" };
	}
	/// <summary>
	/// Removes the window and summarises it. The main activity is the category with the most
	/// distinct bins. A tie gives "mixed", and no bins gives "no_work_observed". A window is
	/// partial unless it closed for "ten_minutes" after at least 599 s.
	/// </summary>
	public WorkSummary Close(string account, DateTime utc, string reason) {
		WorkWindow w; if (!state.windows.TryGetValue(account, out w)) return null; state.windows.Remove(account);
		var counts = w.evidenceBins.ToDictionary(p => p.Key, p => p.Value.Count); int max = counts.Count == 0 ? 0 : counts.Values.Max();
		var top = counts.Where(p => p.Value == max).Select(p => p.Key).ToArray();
		// After a restart the end time is the saved checkpoint. If the checkpoint cannot be
		// parsed, the start time is used, which gives a zero interval.
		if (reason == "recovered_after_restart") {
			DateTime last; utc = DateTime.TryParse(state.checkpointUtc, out last) ? last.ToUniversalTime() : DateTime.Parse(w.startedUtc).ToUniversalTime();
		}
		// A negative interval, such as from a checkpoint earlier than the start, is clamped to 0.
		double seconds = Math.Max(0, (utc.ToUniversalTime() - DateTime.Parse(w.startedUtc).ToUniversalTime()).TotalSeconds);
		return new WorkSummary { startedUtc = w.startedUtc, endedUtc = utc.ToUniversalTime().ToString("o"), intervalSeconds = seconds,
			partial = reason != "ten_minutes" || seconds < 599,
			reason = reason, mainActivity = top.Length == 0 ? "no_work_observed" : top.Length > 1 ? "mixed" : top[0],
			workReporter = w.workReporter, protocol = w.protocol,
			sites = w.sites.Values.OrderBy(s => s.firstGameTime).ToArray(), siteOverflow = w.siteOverflow,
			activityEvidenceBins = counts,
			recordedKills = w.kills, recordedDeaths = w.deaths, recordedDamageEvents = w.healthEvents, combatEventIds = w.combatEventIds.ToArray(), activityKnown = w.activityReports > 0,
			activeSeconds = w.activeSeconds, afkSeconds = w.afkSeconds, unobservedSeconds = w.unobservedSeconds };
	}
}

/// <summary>
/// Counters and the time range of a single import of older death events.
/// </summary>
public class LegacyImport {
	public int version = 1, files, events, duplicates, unidentifiedPlayerRoles;
	public string scope = "Retained 0.1 death events only. Kills and deaths added once; no damage, assists, activity or work inferred.", completedUtc, earliestEventUtc, latestEventUtc;
}
}
