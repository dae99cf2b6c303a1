/*
 * Keeps per-account work windows in a saved WorkModel, feeds them from reported work samples and
 * from story events, and turns each window into a work_summary event when it closes. Windows close
 * after ten minutes, on restart or on request. Story events also feed a daily and monthly history,
 * which is rebuilt once from retained raw JSONL logs, updated live afterwards and read by
 * leaderboards for the today and week periods. Queued log lines go to per-world JSONL files that
 * roll over by size or day, while a background retention task runs at most once a minute. Harmony
 * hooks around damage RPCs, status-effect adds and status-effect ticks record who applied poison
 * or burning, so damage-over-time health changes and deaths can be credited to that source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace VikingStoryteller
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The WorkModel gets null state when the file is absent or unreadable. An unreadable file
        /// counts as a failure and is copied aside under a random suffix, so it is kept for
        /// inspection. Every window loaded from disk is then closed as recovered_after_restart, so
        /// no window stays open across a restart.
        /// </summary>
        void LoadWork()
        {
            WorkState s = null; string path = Path.Combine(directory, world + "-work.json");
            // TypeNameHandling.None ignores type names in the JSON, and nesting deeper than 12
            // levels fails deserialization and lands in the catch.
            if (File.Exists(path)) { try { s = JsonConvert.DeserializeObject<WorkState>(File.ReadAllText(path), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 12 }); } catch { failures++; File.Copy(path, path + ".unreadable-" + Guid.NewGuid().ToString("N")); } }
            workModel = new WorkModel(world, s);
            // The keys are copied to an array, so the loop is not enumerating the dictionary while
            // CloseWork acts on it.
            foreach (var account in workModel.state.windows.Keys.ToArray())
                CloseWork(account, "recovered_after_restart");
        }
        /// <summary>
        /// Only connections that carry a token open a window.
        /// </summary>
        void WorkReady(Connection c, Entity player) { if (workModel != null && c.token != null) workModel.Ready(player, c.version, c.sessionId, DateTime.UtcNow); }
        /// <summary>
        /// Returns quietly when the account has no open window. Each closed window produces one
        /// summary event with the id "work-" plus the window id, and the summary is also kept on
        /// the telemetry player as latestWork. gameTime falls back to 0 when the network instance
        /// is not up.
        /// </summary>
        void CloseWork(string account, string reason)
        {
            if (workModel == null || account == null) return;
            if (!workModel.state.windows.TryGetValue(account, out var window)) return;
            var summary = workModel.Close(account, DateTime.UtcNow, reason); workSummaries++;
            if (telemetry != null) { var p = telemetry.Player(window.player); if (p != null) p.latestWork = summary; }
            WriteEvent(new StoryEvent
            {
                id = "work-" + window.id,
                world = world, kind = "work_summary",
                observedUtc = DateTime.UtcNow.ToString("o"),
                gameTime = ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds(),
                victim = window.player,
                workSummary = summary,
                evidence = "bounded accepted activity observations; counts and activity bins are not exact time spent"
            });
        }
        /// <summary>
        /// Rolls windows over in ten-minute slices. For example, a window started at 12:00:00 and
        /// checked at 12:10:05 is 605 s old, so it is summarized and a fresh window starts at
        /// 12:10:05 with the same protocol and session.
        /// </summary>
        void TickWork()
        {
            if (workModel == null) return;
            foreach (var window in workModel.state.windows.Values.ToArray())
            {
                // startedUtc is stored as a string, so it is parsed on every tick and normalized
                // to UTC before the subtraction.
                if ((DateTime.UtcNow - DateTime.Parse(window.startedUtc).ToUniversalTime()).TotalSeconds >= 600)
                {
                    CloseWork(window.player.account, "ten_minutes");
                    // The window is reopened right after closing, so an active player is never
                    // left without a window between ticks.
                    workModel.Ready(window.player, window.protocol, window.sessionId, DateTime.UtcNow);
                }
            }
        }
        void CloseAllWork(string reason)
        { if (workModel != null) foreach (var account in workModel.state.windows.Keys.ToArray()) CloseWork(account, reason); }
        /// <summary>
        /// A report for an account with no window opens one on the spot, using protocol 4 and the
        /// "local-host" session.
        /// </summary>
        void RecordWork(Entity player, WorkSample[] samples, string reporter)
        {
            if (workModel == null || player == null) return;
            if (!workModel.state.windows.TryGetValue(player.account, out var window)) window = workModel.Ready(player, 4, "local-host", DateTime.UtcNow);
            if (window == null) return;
            // The window is marked as having a reporter even when the batch is empty, so the flag
            // reflects contact and not only accepted samples.
            window.workReporter = true;
            if (samples.Length == 0) return;
            // All samples in one batch share this id, which ties each sample stored in the model
            // back to the single work_samples event written below.
            var eventId = Guid.NewGuid().ToString();
            foreach (var sample in samples)
            {
                workModel.Add(window, sample, eventId, "player position captured at action; first sample in 25m cell, not ore/tree object position");
                // Counts samples, not batches: a batch of three adds 3.
                workAccepted++;
            }
            WriteEvent(new StoryEvent { id = eventId, world = world, kind = "work_samples", observedUtc = DateTime.UtcNow.ToString("o"), gameTime = ZNet.instance.GetTimeSeconds(), victim = player, workSamples = samples, reporter = reporter, evidence = "authenticated canonical native counter changes with action-time player position" });
        }
        /// <summary>
        /// Skips the two kinds this class writes itself, so work events are not fed back into work
        /// windows. A side is only looked up when it is a player with an account.
        /// </summary>
        void ObserveStoryWork(StoryEvent e)
        {
            if (workModel == null || e.kind == "work_summary" || e.kind == "work_samples") return;
            WorkWindow victim = null, attacker = null;
            if (e.victim != null && e.victim.player && e.victim.account != null) workModel.state.windows.TryGetValue(e.victim.account, out victim);
            if (e.attacker != null && e.attacker.player && e.attacker.account != null) workModel.state.windows.TryGetValue(e.attacker.account, out attacker);
            // Each placed piece becomes a one-count building sample at the recorded placement
            // position.
            if (e.kind == "piece_placed" && e.action != null && victim != null) workModel.Add(victim, new WorkSample { category = "building", unit = "pieces", name = e.action.name, count = 1, observations = 1, firstTime = e.gameTime, lastTime = e.gameTime, x = e.action.x, y = e.action.y, z = e.action.z }, e.id, "actual placement position");
            if (e.kind == "activity" && victim != null && e.activity != null) { victim.activityReports++; victim.activeSeconds += e.activity.activeSeconds; victim.afkSeconds += e.activity.afkSeconds; victim.unobservedSeconds += e.activity.unobservedSeconds; }
            // A health_change counts only as a loss: 80 to 60 is relevant, while 60 to 80 is a
            // heal and is ignored.
            bool relevant = e.kind == "player_death" || e.kind == "creature_death" || (e.kind == "health_change" && e.health != null && e.health.before > e.health.after);
            if (!relevant) return;
            var spans = new List<CombatWorkContext>();
            // Victim comes first, then the damaging side, so the context spans keep that order.
            foreach (var item in new[] { new { w = victim, role = "victim" }, new { w = attacker, role = "attacker" } })
            {
                if (item.w == null) continue; var span = workModel.Context(item.w, e, item.role); if (span != null) spans.Add(span);
                // Up to 128 distinct combat event ids are kept per window, and later ones are
                // dropped.
                if (item.w.combatEventIds.Count < 128 && !item.w.combatEventIds.Contains(e.id)) item.w.combatEventIds.Add(e.id);
            }
            // A player's death clears the victim window's recent field.
            if (e.kind == "player_death" && victim != null) { victim.deaths++; victim.recent = null; }
            // The damaging side's window gets a kill for both creature and player deaths.
            if ((e.kind == "creature_death" || e.kind == "player_death") && attacker != null) attacker.kills++;
            if (e.kind == "health_change" && victim != null) victim.healthEvents++;
            // The event itself is changed here, and the field is left unset when neither side had
            // a window.
            if (spans.Count > 0) e.workContext = spans.ToArray();
        }
        /// <summary>
        /// Loot is routine unless the item is notable. A ledger is routine unless any of its items
        /// is notable. Any other event is routine only for the kinds listed.
        /// </summary>
        static bool Routine(StoryEvent e)
        {
            if (e.loot != null) return !NotableItem(e.loot.item);
            if (e.ledger != null) return !e.ledger.items.Any(i => NotableItem(i.item));
            return e.kind == "piece_placed" || e.kind == "player_metrics" || e.kind == "player_snapshot" || e.kind == "activity" || e.kind == "work_samples" || e.kind == "health_change";
        }
        /// <summary>
        /// An item is notable when it has any effects or a rarity other than Normal or Unknown. For
        /// example, "Rare" with no effects is notable, and so is a null rarity, because it matches
        /// neither string. A null item is never notable.
        /// </summary>
        static bool NotableItem(EquipmentItem i) { return i != null && ((i.effects != null && i.effects.Length > 0) || (i.rarity != "Normal" && i.rarity != "Unknown")); }
        /// <summary>
        /// Does nothing for an empty queue. All queued lines are appended in one write, one line
        /// each.
        /// </summary>
        void FlushQueue(Queue<string> queue, string stem)
        {
            if (queue.Count == 0) return;
            try
            {
                var path = Path.Combine(directory, world + "-" + stem + ".jsonl");
                // The live file is moved aside once it reaches 4 MiB (4,194,304 bytes) or was last
                // written on an earlier UTC day. The timestamp and GUID keep rotated names from
                // colliding.
                if (File.Exists(path) && (new FileInfo(path).Length >= 4L * 1024L * 1024L || File.GetLastWriteTimeUtc(path).Date < DateTime.UtcNow.Date))
                    File.Move(path, Path.Combine(directory, world + "-" + stem + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".jsonl"));
                File.AppendAllText(path, string.Join(Environment.NewLine, queue.ToArray()) + Environment.NewLine);
                // The queue is cleared only after the append succeeds, so a failed write keeps the
                // lines for the next flush and counts one failure.
                queue.Clear();
            }
            catch { failures++; }
        }
        /// <summary>
        /// Harmony prefix that tracks nesting depth per player character in capacityContext.
        /// __state tells the paired postfix whether this call incremented the count.
        /// </summary>
        static void EnterCapacity(Character __instance, out bool __state)
        {
            __state = false; var p = Instance; if (p == null || !p.Observing() || !__instance.IsPlayer()) return;
            p.capacityContext.TryGetValue(__instance, out var n); p.capacityContext[__instance] = n + 1; __state = true;
        }
        static void LeaveCapacity(Character __instance, bool __state)
        {
            var p = Instance; if (p == null || !__state) return;
            // Unwinds the depth: 2 becomes 1, and 1 removes the entry, so the dictionary holds
            // only characters currently inside the call.
            if (p.capacityContext.TryGetValue(__instance, out var n) && n > 1) p.capacityContext[__instance] = n - 1; else p.capacityContext.Remove(__instance);
        }
        void SetupRetention()
        {
            // The MiB settings are turned into byte budgets in TickRetention, and the ranges bound
            // what the config file can set.
            retentionEnabled = Config.Bind("Retention", "Enable retention", true, "Bound Storyteller raw logs and compressed archives. Lifetime collected totals are checkpointed before old details expire. Applies per world; does not manage world backups or external exports.");
            detailDays = Config.Bind("Retention", "Detail days", 7, new ConfigDescription("Maximum age of closed detail segments before compression; size cap may retire them earlier.", new AcceptableValueRange<int>(1, 365)));
            eventDays = Config.Bind("Retention", "Story days", 30, new ConfigDescription("Maximum age of closed story segments before compression; size cap may retire them earlier.", new AcceptableValueRange<int>(1, 365)));
            archiveDays = Config.Bind("Retention", "Archive days", 30, new ConfigDescription("Maximum age of compressed records before expiry; original segment time is retained.", new AcceptableValueRange<int>(1, 730)));
            detailMiB = Config.Bind("Retention", "Detail MiB", 64, new ConfigDescription("Raw detail budget per world, checked every minute. Current batch/segment can briefly exceed it.", new AcceptableValueRange<int>(8, 4096)));
            eventMiB = Config.Bind("Retention", "Story MiB", 64, new ConfigDescription("Raw story budget per world.", new AcceptableValueRange<int>(8, 4096)));
            archiveMiB = Config.Bind("Retention", "Archive MiB", 128, new ConfigDescription("Compressed archive budget per world. Lifetime stats and ledger are separate bounded state files.", new AcceptableValueRange<int>(8, 8192)));
        }
        /// <summary>
        /// Only one retention task runs at a time. A finished task is cleared, and a faulted one is
        /// logged and counted before another may start.
        /// </summary>
        void TickRetention()
        {
            if (retentionTask != null)
            {
                if (!retentionTask.IsCompleted) return;
                if (retentionTask.IsFaulted) { failures++; Logger.LogWarning("Retention deferred; inspect disk access and ledger integrity: " + retentionTask.Exception.GetBaseException().Message); }
                retentionTask = null;
            }
            // Retention waits until it is enabled, the legacy import and history import are done,
            // nothing blocks it and a checkpoint has been saved. nextRetention is advanced only
            // after every gate passes, so a run starts on the first tick once they all open.
            if (!retentionEnabled.Value || Time.realtimeSinceStartup < nextRetention || telemetry == null || telemetry.state.legacyImport == null || telemetry.state.history == null || !telemetry.state.history.importedRetainedLogs || !string.IsNullOrEmpty(telemetry.state.retentionBlockedReason) || savedCheckpointUtc == default(DateTime)) return;
            nextRetention = Time.realtimeSinceStartup + 60f;
            var options = new RetentionOptions
            {
                detailDays = detailDays.Value, eventDays = eventDays.Value, archiveDays = archiveDays.Value,
                detailBytes = detailMiB.Value * 1024L * 1024L, eventBytes = eventMiB.Value * 1024L * 1024L, archiveBytes = archiveMiB.Value * 1024L * 1024L
            };
            // The directory, world, a captured copy of the state and the checkpoint time go into
            // locals, so the background task works from these values and does not read plugin
            // fields.
            var path = directory; var id = world; var snapshot = CheckpointCopy.Capture(telemetry.state); var checkpoint = savedCheckpointUtc;
            retentionTask = Task.Factory.StartNew(() => RetentionEngine.ApplyObject(path, id, options, snapshot, checkpoint));
        }
        void SetupHistory()
        {
            // The ranges limit daily history to 7 to 180 days and monthly history to 1 to 36
            // months.
            historyDays = Config.Bind("Retention", "Daily summary days", 60,
                new ConfigDescription("Keep compact daily statistics after raw logs expire. Older days roll into monthly totals.",
                new AcceptableValueRange<int>(7, 180)));
            historyMonths = Config.Bind("Retention", "Monthly summary months", 24,
                new ConfigDescription("Keep consolidated monthly statistics for this many calendar months. Lifetime totals remain available.",
                new AcceptableValueRange<int>(1, 36)));
        }
        /// <summary>
        /// Runs the import only when history has not yet been imported from retained logs. Every
        /// world JSONL file is read in name order.
        /// </summary>
        void LoadHistory()
        {
            recentHistoryDeaths.Clear();
            if (telemetry.state.history != null && telemetry.state.history.importedRetainedLogs) return;
            var history = new HistoryState { startedUtc = DateTime.UtcNow.ToString("o"), timeZone = TimeZoneInfo.Local.Id, timeZoneRules = TimeZoneInfo.Local.ToSerializedString() };
            var seen = new HashSet<string>(); var deaths = new List<StoryEvent>();
            try
            {
                foreach (var file in Directory.GetFiles(directory, world + "-*.jsonl").Where(
                    p => !p.EndsWith("-work.json")).OrderBy(p => p))
                {
                    foreach (var line in File.ReadLines(file))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var e = JsonConvert.DeserializeObject<StoryEvent>(line, JsonSettings);
                        if (e == null || e.world != world || string.IsNullOrEmpty(e.id)) continue;
                        // RoundtripKind keeps the offset or UTC marker from the "o" format. Lines
                        // whose time does not parse are skipped.
                        if (!DateTime.TryParse(e.observedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var observedUtc)) continue;
                        // Accepts events from historyDays + 1 days ago up to 5 minutes ahead. With
                        // 60 days, anything older than 61 days is skipped.
                        if (observedUtc.ToUniversalTime() < DateTime.UtcNow.AddDays(-historyDays.Value - 1) ||
                            observedUtc.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5)) continue;
                        // Deduplicates by event id, so an event copied into several files is
                        // counted once.
                        if (!seen.Add(e.id)) continue;
                        // Past 2,000,000 unique ids the import throws, and the catch below defers
                        // it.
                        if (seen.Count > 2000000) throw new InvalidDataException("Retained history exceeds safe import event limit");
                        // An ordinal comparison of round-trip strings in the same format orders
                        // them by time, which moves startedUtc back to the earliest event seen.
                        if (string.CompareOrdinal(e.observedUtc, history.startedUtc) < 0) history.startedUtc = e.observedUtc;
                        History.Add(history, e, DateTime.UtcNow, historyDays.Value);
                        // Only the latest 256 player deaths are kept as input for boss detection.
                        if (e.kind == "player_death") { deaths.Add(e); if (deaths.Count > 256) deaths.RemoveAt(0); }
                        var boss = History.Boss(e, deaths); if (boss != null) { history.bosses.Add(boss); History.Prune(history, DateTime.UtcNow, historyDays.Value, historyMonths.Value); }
                    }
                }
                history.importedRetainedLogs = true;
                History.Prune(history, DateTime.UtcNow, historyDays.Value, historyMonths.Value);
                // The new history is installed before the atomic save and restored if the save
                // fails, so memory never claims an import that was not written.
                var previousHistory = telemetry.state.history; telemetry.state.history = history;
                try { Atomic(world + "-stats.json", telemetry.state); }
                catch { telemetry.state.history = previousHistory; throw; }
                Logger.LogInfo("Daily history imported from retained raw logs: " + seen.Count + " unique records. Older unavailable history is not reconstructed.");
            }
            catch (Exception error)
            {
                // On failure there is still a history object for ObserveHistory.
                // importedRetainedLogs stays unset, so the import is tried again on the next load
                // and TickRetention stays blocked.
                if (telemetry.state.history == null) telemetry.state.history = new HistoryState { startedUtc = DateTime.UtcNow.ToString("o"), timeZone = TimeZoneInfo.Local.Id, timeZoneRules = TimeZoneInfo.Local.ToSerializedString() };
                Logger.LogWarning("Daily history import deferred; lifetime totals unchanged. " + error.Message);
            }
        }
        /// <summary>
        /// Live counterpart of the import. Deaths keep the same 256-entry window, and bosses are
        /// capped at 64, with the oldest dropped first.
        /// </summary>
        void ObserveHistory(StoryEvent e)
        {
            if (telemetry == null || telemetry.state.history == null) return;
            var history = telemetry.state.history;
            History.Add(history, e, DateTime.UtcNow, historyDays.Value);
            if (e.kind == "player_death") { recentHistoryDeaths.Add(e); if (recentHistoryDeaths.Count > 256) recentHistoryDeaths.RemoveAt(0); }
            var boss = History.Boss(e, recentHistoryDeaths); if (boss == null) return;
            history.bosses.Add(boss); if (history.bosses.Count > 64) history.bosses.RemoveAt(0);
            // The boss summary id is "boss-" plus the source death id, so one death yields at most
            // one summary id.
            WriteEvent(new StoryEvent { id = "boss-" + e.id, world = world, kind = "boss_summary", sourceEvent = e.id, observedUtc = e.observedUtc, gameTime = e.gameTime, bossSummary = boss, evidence = "saved observed boss encounter; source death " + e.id });
        }
        /// <summary>
        /// Any period other than today or week becomes all. The all period reads lifetime state,
        /// and the others read a history selection at the current time.
        /// </summary>
        LeaderboardView BuildLeaderboard(string account, string metric, string period)
        {
            if (period != "today" && period != "week") period = "all";
            var state = telemetry == null ? null : telemetry.state;
            var history = state == null ? null : state.history;
            var view = Leaderboards.Build(period == "all" ? state : History.Select(history, period, DateTime.UtcNow), account, metric, leaderboardEnabled.Value);
            view.period = period; view.timeZone = history == null ? TimeZoneInfo.Local.Id : history.timeZone; return view;
        }
        /// <summary>
        /// Any change in health clears the pending lethal record for the character. A new record is
        /// kept only when health drops from a positive value to exactly 0, the drop is credited to
        /// a status-effect source, and a damage hit is on record.
        /// </summary>
        void CaptureLethalDot(Character c, HealthCapture capture)
        {
            var report = capture.report;
            if (report.before == report.after) return;
            lethalDots.Remove(c);
            if (report.after != 0d || report.before <= 0d || report.attribution != "observed_status_effect_source") return;
            HitData hit; if (!damageContext.TryGetValue(c, out hit) || hit == null) return;
            // At 2048 pending entries the whole map is cleared rather than trimmed.
            if (lethalDots.Count >= 2048) lethalDots.Clear();
            lethalDots[c] = new LethalDot { victim = report.victim, owner = capture.owner, attacker = report.attacker, cause = report.cause, hit = hit };
        }
        void AttributeDotDeath(Character c, ZDO z, HitData lastHit, DeathReport report)
        {
            // The pending record is always consumed. It is used only when the ZDO uid, the owner
            // and the exact HitData instance all match. Otherwise the death falls back to the
            // current tick's source, if there is one.
            LethalDot pending; if (lethalDots.TryGetValue(c, out pending)) { lethalDots.Remove(c); if (pending.victim == z.m_uid.ToString() && pending.owner == z.GetOwner() && object.ReferenceEquals(lastHit, pending.hit)) { report.attacker = pending.attacker; report.cause = pending.cause; return; } }
            DotTick entry; if (dotTicks.TryGetValue(c, out entry)) { report.attacker = entry.attacker; report.cause = entry.cause; }
        }
        void SetupDotAttribution()
        {
            try
            {
                // Every reflected provenance field must resolve. Otherwise no patches are applied,
                // dotHooksReady stays false, and every hook below exits early.
                if (DotCharacter == null || PoisonLeft == null || FireLeft == null || SpiritLeft == null) throw new MissingFieldException("Status effect provenance fields");
                // A Harmony finalizer runs even when the original method throws, so the hit
                // context is always restored.
                harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterDotHit)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(LeaveDotHit)));
                harmony.Patch(AccessTools.Method(typeof(SE_Poison), "AddDamage"), prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeDotAdd)), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterPoisonAdd)));
                foreach (var methodName in new[] { "AddFireDamage", "AddSpiritDamage" })
                    harmony.Patch(AccessTools.Method(typeof(SE_Burning), methodName), prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeDotAdd)), postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterBurnAdd)));
                foreach (var t in new[] { typeof(SE_Burning), typeof(SE_Poison) })
                    harmony.Patch(AccessTools.DeclaredMethod(t, "UpdateStatusEffect"), prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterDotTick)), finalizer: new HarmonyMethod(typeof(Plugin), nameof(LeaveDotTick)));
                dotHooksReady = true;
            }
            catch (Exception error) { dotHooksReady = false; Logger.LogWarning("Optional status-effect attribution unavailable: " + error.Message); }
        }
        /// <summary>
        /// __1 is the damage HitData. The previous value is saved, so nested damage calls on the
        /// same character restore the outer hit when they leave.
        /// </summary>
        static void EnterDotHit(Character __instance, HitData __1, out DamageContext __state)
        {
            __state = null; var p = Instance; if (p == null || !p.dotHooksReady || !p.Observing()) return;
            p.dotHitContext.TryGetValue(__instance, out var previous);
            __state = new DamageContext { entered = true, previous = previous };
            p.dotHitContext[__instance] = __1;
        }
        static void LeaveDotHit(Character __instance, DamageContext __state)
        {
            var p = Instance; if (p == null || __state == null) return;
            // Restores the outer hit, or removes the entry when there was none.
            if (__state.previous == null) p.dotHitContext.Remove(__instance); else p.dotHitContext[__instance] = __state.previous;
        }
        /// <summary>
        /// Runs only where this peer owns the character's network view. It records the owner, the
        /// hit's source id and the damage remaining before the add. For poison that is the poison
        /// left; for burning it is fire plus spirit left.
        /// </summary>
        static void BeforeDotAdd(StatusEffect __instance, float __0, out DotAdd __state)
        {
            __state = null; var p = Instance; if (p == null || !p.dotHooksReady || !p.Observing()) return;
            try
            {
                var c = DotCharacter.GetValue(__instance) as Character; if (c == null) return;
                var view = c.GetComponent<ZNetView>(); if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
                p.dotHitContext.TryGetValue(c, out var hit);
                var remaining = __instance is SE_Poison ? (float)PoisonLeft.GetValue(__instance) : (float)FireLeft.GetValue(__instance) + (float)SpiritLeft.GetValue(__instance);
                // An empty source id becomes null.
                __state = new DotAdd { owner = view.GetZDO().GetOwner(), attacker = hit == null || hit.m_attacker == ZDOID.None ? null : hit.m_attacker.ToString(), remaining = remaining, amount = __0 };
            }
            catch { p.failures++; }
        }
        static void SaveDotSource(StatusEffect effect, DotAdd state, bool replaces)
        {
            // Adds with zero or negative amounts are ignored. At 2048 sources the map is cleared,
            // then the new source is merged with any earlier one for the same effect.
            var p = Instance; if (p == null || state == null || state.amount <= 0) return;
            if (p.dotSources.Count >= 2048) p.dotSources.Clear();
            p.dotSources.TryGetValue(effect, out var previous);
            p.dotSources[effect] = DotSource.Add(previous, state.owner, state.attacker, state.remaining, replaces);
        }
        static void AfterPoisonAdd(SE_Poison __instance, DotAdd __state)
        { if (__state != null && __state.amount >= __state.remaining) SaveDotSource(__instance, __state, true); }
        /// <summary>
        /// Burning adds are saved only when the original add reported success, and they never
        /// replace.
        /// </summary>
        static void AfterBurnAdd(SE_Burning __instance, bool __result, DotAdd __state)
        { if (__result) SaveDotSource(__instance, __state, false); }
        /// <summary>
        /// Publishes the current tick's cause and resolved source for the character while the
        /// effect updates, keeping the previous entry for nesting.
        /// </summary>
        static void EnterDotTick(StatusEffect __instance, out DotTick __state)
        {
            __state = null; var p = Instance; if (p == null || !p.dotHooksReady || !p.Observing()) return;
            try
            {
                var c = DotCharacter.GetValue(__instance) as Character; if (c == null) return;
                var view = c.GetComponent<ZNetView>(); if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
                p.dotSources.TryGetValue(__instance, out var source);
                p.dotTicks.TryGetValue(c, out var previous);
                __state = new DotTick { character = c, previous = previous, cause = __instance is SE_Poison ? "Poisoned" : "Burning",
                    attacker = source == null ? null : source.Resolve(view.GetZDO().GetOwner()) };
                p.dotTicks[c] = __state;
            }
            catch { p.failures++; }
        }
        static void LeaveDotTick(DotTick __state)
        {
            var p = Instance; if (p == null || __state == null) return;
            if (__state.previous == null) p.dotTicks.Remove(__state.character); else p.dotTicks[__state.character] = __state.previous;
        }
        /// <summary>
        /// Fills in a source only when the report has none and its cause matches the active tick's
        /// cause, such as "Poisoned" with "Poisoned".
        /// </summary>
        void AttributeDot(Character c, HealthReport report)
        {
            DotTick entry;
            if (report.attacker == null && dotTicks.TryGetValue(c, out entry) && report.cause == entry.cause && entry.attacker != null) { report.attacker = entry.attacker; report.attribution = "observed_status_effect_source"; }
        }
    }
}
