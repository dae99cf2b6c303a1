/*
 * Gathers gameplay telemetry for a world and writes it out as story events and checkpoints.
 * Harmony hooks on damage, health, death, emotes, placement and object removal capture reports
 * while the game runs. A dedicated server records these reports directly. A client queues them and
 * sends them in batches over an RPC, and the server checks each batch before recording it.
 * Recorded reports update the TelemetryModel and pass through WriteEvent into in-memory line
 * queues. SaveCheckpoint copies every model's state on the calling thread and hands the copies to
 * checkpointWriter, which writes them in the background.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace VikingStoryteller {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Prefix that prepares a death report before the original runs and passes it through
        /// __state to AfterDeath. It only acts when this peer owns the character's ZDO and health
        /// is already at or below zero. A client must have sending enabled and a token, and a
        /// server must have collection enabled and a model. On a server it also caches an entity
        /// snapshot, taken from the ZDO before the original runs, keyed by the snapshot's id and
        /// stamped with realtime. Any exception counts as a failure and clears the state, so no
        /// half-built report reaches the postfix.
        /// </summary>
        private static void BeforeDeath(Character __instance, out Capture __state) {
            __state = null;
            Plugin plugin = Instance;
            if (plugin == null || !plugin.hooksReady || ZNet.instance == null || plugin.world == null ||
                (!Server() && (!plugin.send.Value || plugin.token == null)) || (Server() && (!plugin.collect.Value || plugin.model == null))) {
                return;
            }
            try {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsOwner() || view.GetZDO() == null || __instance.GetHealth() > 0f) return;
                ZDO zdo = view.GetZDO();
                HitData hit = LastHit.GetValue(__instance) as HitData;
                Vector3 point = __instance.transform.position;
                // The owner is read here, before the original runs, so Record later receives the
                // owner that observed the death.
                __state = new Capture { zdo = zdo, owner = zdo.GetOwner(), report = new DeathReport {
                    id = Guid.NewGuid().ToString(), world = plugin.world, victim = zdo.m_uid.ToString(),
                    attacker = hit == null || hit.m_attacker == ZDOID.None ? null : hit.m_attacker.ToString(),
                    cause = hit == null ? "unknown" : hit.m_hitType.ToString(), player = __instance.IsPlayer(),
                    gameTime = ZNet.instance.GetTimeSeconds(), x = point.x, y = point.y, z = point.z } };
                plugin.AttributeDotDeath(__instance, zdo, hit, __state.report);
                if (Server()) {
                    Entity snapshot = plugin.FromZdo(zdo);
                    if (snapshot != null) plugin.cache[snapshot.id] = new Cached { entity = snapshot, time = Time.realtimeSinceStartup };
                }
            } catch {
                plugin.failures++;
                __state = null;
            }
        }

        /// <summary>
        /// Postfix that emits each prepared death at most once. It does nothing when the original
        /// was skipped (__runOriginal false).
        /// </summary>
        private static void AfterDeath(Capture __state, bool __runOriginal) {
            Plugin plugin = Instance;
            if (plugin == null || __state == null || !__runOriginal) return;
            try {
                DeathReport report = __state.report;
                // A player's death only counts once the original has set the ZDO's dead flag.
                if (report.player && !__state.zdo.GetBool(ZDOVars.s_dead, false)) return;
                // HashSet.Add returns false for a victim id already emitted, which keeps repeated
                // death calls from producing duplicate reports.
                if (!plugin.emitted.Add(report.victim)) return;
                // Bounds the dedup set. When the 8193rd distinct victim arrives the set is cleared
                // and seeded with that victim alone, leaving a count of 1 so the death just
                // emitted is still remembered.
                if (plugin.emitted.Count > 8192) { plugin.emitted.Clear(); plugin.emitted.Add(report.victim); }
                // The server records the death directly. A client queues it for sending, up to 256
                // entries, and counts anything past that as dropped.
                if (Server()) plugin.Record(report, __state.owner, "server", "server_owner_observation");
                else if (plugin.outgoing.Count < 256) plugin.outgoing.Enqueue(report);
                else plugin.dropped++;
            } catch {
                plugin.failures++;
            }
        }

        /// <summary>
        /// Stamps each event with the run and producer and adds damage figures to deaths. It lets
        /// the history and story-work observers see the event, then appends it to one of two queues
        /// as a single compact JSON line.
        /// </summary>
        private void WriteEvent(StoryEvent e) {
            e.collectorRun = collectorRun;
            e.producerVersion = "0.4.9";
            if (telemetry != null && (e.kind == "player_death" || e.kind == "creature_death")) e.damage = telemetry.Death(e);
            ObserveHistory(e);
            ObserveStoryWork(e);
            // Routine events go to the detail queue and everything else to the main events queue.
            // Flush writes the two queues separately.
            Queue<string> queue = Routine(e) ? detailLines : lines;
            // Each queue holds at most 2048 lines. Events beyond that are counted as dropped
            // rather than growing memory.
            if (queue.Count >= 2048) { dropped++; return; }
            queue.Enqueue(JsonConvert.SerializeObject(e, Formatting.None, WriteSettings));
        }

        private void Flush() {
            FlushQueue(lines, "events");
            FlushQueue(detailLines, "detail");
        }

        /// <summary>
        /// Writes the serialized data to a .tmp file first, so the target file is only swapped once
        /// the complete text is on disk.
        /// </summary>
        private void Atomic(string name, object data) {
            string path = Path.Combine(directory, name);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(data, Formatting.Indented, WriteSettings));
            // File.Replace needs an existing destination, so a first-time write uses File.Move
            // instead. The null argument means no backup copy is kept.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Collects the result of the background checkpoint write. When wait is true it blocks
        /// until that write finishes. When Complete returns false nothing has finished yet and
        /// nothing changes.
        /// </summary>
        private void CompleteCheckpoint(bool wait) {
            DateTime completedUtc;
            Exception error;
            if (!checkpointWriter.Complete(wait, out completedUtc, out error)) return;
            if (error != null) { failures++; Logger.LogWarning("Story checkpoint failed: " + error.Message); }
            else savedCheckpointUtc = completedUtc;
        }

        private void Save() { SaveCheckpoint(true); }

        /// <summary>
        /// Keeps at most one checkpoint write in flight. The previous write is collected first, and
        /// if it is still pending this round is skipped. Otherwise every model's state is copied
        /// here, and the copies go to checkpointWriter keyed by file name.
        /// </summary>
        private void SaveCheckpoint(bool wait) {
            if (model == null) return;
            CompleteCheckpoint(wait);
            if (checkpointWriter.Pending) return;
            try {
                System.Diagnostics.Stopwatch captureWatch = System.Diagnostics.Stopwatch.StartNew();
                Dictionary<string, object> snapshots = new Dictionary<string, object>();
                snapshots.Add(world + "-state.json", CheckpointCopy.Capture(model.state));
                if (lootModel != null) {
                    // Drains and trims the loot model at the current game time before copying it,
                    // so the checkpoint reflects what has been processed up to now.
                    lootModel.Drain(ZNet.instance.GetTimeSeconds(), false);
                    lootModel.Trim(ZNet.instance.GetTimeSeconds());
                    snapshots.Add(world + "-loot.json", CheckpointCopy.Capture(lootModel.state));
                }
                if (workModel != null) {
                    workModel.state.checkpointUtc = DateTime.UtcNow.ToString("o");
                    snapshots.Add(world + "-work.json", CheckpointCopy.Capture(workModel.state));
                }
                if (telemetry != null) {
                    // History is pruned to the configured day and month limits before the stats
                    // state is copied, so the saved file already excludes pruned entries.
                    if (telemetry.state.history != null)
                        History.Prune(telemetry.state.history, DateTime.UtcNow, historyDays.Value, historyMonths.Value);
                    snapshots.Add(world + "-stats.json", CheckpointCopy.Capture(telemetry.state));
                }
                DateTime captureUtc = DateTime.UtcNow;
                // Measures only the time spent copying model state. The status object built below
                // is not included.
                checkpointCaptureMs = captureWatch.Elapsed.TotalMilliseconds;
                snapshots.Add("status.json", new {
                    historyCaptureMs = checkpointCaptureMs, checkpointUtc = DateTime.UtcNow.ToString("o"), world = world,
                    producer = "0.4.9", hooksReady = hooksReady, dotHooksReady = dotHooksReady,
                    ledgerHooksReady = ledgerHooksReady, ledgerAccepted = ledgerAccepted, ledgerDropped = ledgerDropped,
                    tidyLedger = tidyLedger, bestLedger = bestLedger, craftingStorageLedger = craftingStorageLedger,
                    lootHooksReady = lootHooksReady, lootAccepted = lootAccepted, lootDropped = lootDropped,
                    connectedPlayers = System.Linq.Enumerable.Count(connections.Values, connection => connection.active),
                    telemetryAccepted = accepted, telemetryRejected = rejected, telemetryDropped = dropped,
                    checkpointFailures = failures, healthAccepted = healthAccepted, activityAccepted = activityAccepted,
                    metricsAccepted = metricsAccepted, snapshotsAccepted = snapshotsAccepted, statsUiReady = statsUiReady,
                    retentionBlockedReason = telemetry == null ? null : telemetry.state.retentionBlockedReason,
                    worldOfLastStats = ZNet.instance.GetWorldName(), nativeMetricHooksReady = nativeMetricHooksReady,
                    collectorRun = collectorRun, pendingHealth = healthQueue.Count, pendingActions = actionQueue.Count,
                    pendingMetrics = metricBuffer.Count, pendingMetricsDropped = metricBuffer.dropped,
                    connectedTelemetryVersion = System.Linq.Enumerable.Count(connections.Values, connection => connection.active && connection.version > 0),
                    connectedSnapshotCapable = System.Linq.Enumerable.Count(connections.Values, connection => connection.active && connection.snapshotVersion > 0),
                    connectedIntegrityCapable = System.Linq.Enumerable.Count(connections.Values, connection => connection.active && connection.hasIntegrityCapability),
                    pendingEvents = lines.Count, pendingDetail = detailLines.Count,
                    workAccepted = workAccepted, workSummaries = workSummaries,
                    connectedWorkVersion = System.Linq.Enumerable.Count(connections.Values, connection => connection.active && connection.workVersion > 0),
                    pendingWork = workBuffer.Count,
                    notice = "Owner-reported observations are not anti-cheat proof. Damage percentages cover recorded encounter damage only, not guaranteed full coverage. AFK is a client input heuristic; native counters are separate from verified combat. No automatic announcements or roasts."
                });
                checkpointWriter.Start(directory, snapshots, captureUtc);
                // Save passes wait as true, which turns the checkpoint into a blocking save.
                if (wait) CompleteCheckpoint(true);
            } catch (Exception ex) { failures++; Logger.LogWarning("Story checkpoint capture failed: " + ex.Message); }
        }

        private void SetupTelemetry() {
            // AFK threshold in seconds, from 60 to 3600 with a default of 300. It is passed to
            // every activityClock.Sample call.
            afkSeconds = Config.Bind("Reporting", "AFK after seconds without input", 300,
                new ConfigDescription("Informational only. No kicks. Counts time after this threshold as AFK; previous idle grace time remains active. No key contents are recorded.",
                new AcceptableValueRange<int>(60, 3600)));
            // Prefix plus finalizer: Harmony runs the finalizer even when ApplyDamage throws, so
            // the per-character damage context is always restored.
            harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                prefix: new HarmonyMethod(typeof(Plugin), "EnterDamage"), finalizer: new HarmonyMethod(typeof(Plugin), "LeaveDamage"));
            harmony.Patch(AccessTools.Method(typeof(Character), "SetHealth"),
                prefix: new HarmonyMethod(typeof(Plugin), "BeforeHealth"), postfix: new HarmonyMethod(typeof(Plugin), "AfterHealth"));
            harmony.Patch(AccessTools.Method(typeof(Player), "StartEmote"), postfix: new HarmonyMethod(typeof(Plugin), "AfterEmote"));
            harmony.Patch(AccessTools.Method(typeof(Player), "PlacePiece"), postfix: new HarmonyMethod(typeof(Plugin), "AfterPlace"));
            // The prefix reads the object while it still exists, and the postfix checks that it is
            // gone before writing the event.
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO"),
                prefix: new HarmonyMethod(typeof(Plugin), "BeforeObjectRemoval"), postfix: new HarmonyMethod(typeof(Plugin), "AfterObjectRemoval"));
            // DeclaredMethod only finds a SetMaxHealth declared on Character itself. As with
            // damage, the finalizer clears the capacity context even when the original throws.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "SetMaxHealth"),
                prefix: new HarmonyMethod(typeof(Plugin), "EnterCapacity"), finalizer: new HarmonyMethod(typeof(Plugin), "LeaveCapacity"));
            SetupPlayerMetrics();
            SetupDotAttribution();
        }

        /// <summary>
        /// Clears every queue, context and counter used by telemetry. With telemetry set to null,
        /// Observing stays false on a server until LoadTelemetry creates a new model.
        /// </summary>
        private void ResetTelemetry() {
            ResetLoot();
            ResetLedger();
            healthQueue.Clear(); actionQueue.Clear(); damageContext.Clear(); capacityContext.Clear();
            dotHitContext.Clear(); dotSources.Clear(); dotTicks.Clear(); lethalDots.Clear();
            activityClock.Reset();
            // Sequence numbers restart at zero, and the server only accepts numbers greater than
            // the last one it saw on a connection.
            serverTelemetry = false; telemetry = null; sequence = 0; metricBuffer.Clear(); serverMetrics = false; metricsSequence = 0; metricsCharacter = null;
            workBuffer.Clear(); serverWork = false; workModel = null;
            ResetSnapshots(); ResetStatsUI();
        }

        /// <summary>
        /// Loads the cumulative stats for the current world and guards against losing older
        /// history. An unreadable file is copied aside under a unique suffix and counts as a
        /// failure, and the model then starts from the default state.
        /// </summary>
        private void LoadTelemetry() {
            TelemetryState loaded = null;
            string path = Path.Combine(directory, world + "-stats.json");
            if (File.Exists(path)) {
                try { loaded = JsonConvert.DeserializeObject<TelemetryState>(File.ReadAllText(path), JsonSettings); }
                catch { failures++; File.Copy(path, path + ".unreadable-" + Guid.NewGuid().ToString("N")); }
            }
            // Any existing event, detail or compressed log file for this world counts as retained
            // records.
            bool retainedRecordsExist = Directory.GetFiles(directory, world + "-events*.jsonl").Length > 0 ||
                Directory.GetFiles(directory, world + "-detail*.jsonl").Length > 0 || Directory.GetFiles(directory, world + "-*.jsonl.gz").Length > 0;
            // The stats only match when they parsed, name this world and contain a players
            // collection.
            bool statsMatch = loaded != null && loaded.world == world && loaded.players != null;
            telemetry = new TelemetryModel(world, loaded);
            // When logs exist but the stats do not match, retention is paused by setting
            // retentionBlockedReason. That reason is also written into status.json.
            if (!statsMatch && retainedRecordsExist)
                telemetry.state.retentionBlockedReason = "Previous records exist without a readable matching cumulative stats file. Retention paused pending history recovery; do not discard retained logs.";
            // The legacy backfill runs only while no import has been recorded. The merged state is
            // written to disk before it is adopted, so if the write throws, the in-memory state is
            // left unchanged and the import is tried again on a later load.
            if (telemetry.state.legacyImport == null) try {
                TelemetryState imported = LegacyBackfill.Apply(telemetry.state,
                    Directory.GetFiles(directory, world + "-events*.jsonl"), DateTime.UtcNow);
                Atomic(world + "-stats.json", imported);
                telemetry.state = imported;
                LegacyImport result = telemetry.state.legacyImport;
                Logger.LogInfo("Historical 0.1 import complete: " + result.events + " death events; " +
                    result.duplicates + " duplicates skipped; " + result.unidentifiedPlayerRoles +
                    " unidentified player roles. Other history remains unavailable.");
            } catch (Exception ex) {
                Logger.LogWarning("Historical 0.1 import deferred; existing totals preserved. " + ex.Message);
            }
        }

        /// <summary>
        /// Gates every hook. A server needs collection enabled and a loaded model. A client needs
        /// sending enabled, a token and serverTelemetry.
        /// </summary>
        private bool Observing() {
            return hooksReady && world != null && ZNet.instance != null &&
                (Server() ? collect.Value && telemetry != null : send.Value && token != null && serverTelemetry);
        }

        /// <summary>
        /// Records the hit being applied to a character, so SetHealth calls made during ApplyDamage
        /// can name their cause. The hit that was already there is saved, so nested calls behave
        /// like a stack.
        /// </summary>
        private static void EnterDamage(Character __instance, HitData __0, out DamageContext __state) {
            __state = null;
            Plugin plugin = Instance;
            if (plugin == null || !plugin.Observing()) return;
            try {
                HitData previous; plugin.damageContext.TryGetValue(__instance, out previous);
                __state = new DamageContext { entered = true, previous = previous };
                plugin.damageContext[__instance] = __0;
            } catch { plugin.failures++; }
        }

        /// <summary>
        /// Puts back the outer hit, or removes the entry when there was none. Example: outer hit A
        /// and inner hit B; during the inner call the context is B, after it the context is A
        /// again, and after the outer call the entry is removed.
        /// </summary>
        private static void LeaveDamage(Character __instance, DamageContext __state) {
            Plugin plugin = Instance;
            if (plugin == null || __state == null || !__state.entered) return;
            if (__state.previous == null) plugin.damageContext.Remove(__instance);
            else plugin.damageContext[__instance] = __state.previous;
        }

        /// <summary>
        /// Captures health before SetHealth, but only on the peer that owns the character's ZDO.
        /// </summary>
        private static void BeforeHealth(Character __instance, out HealthCapture __state) {
            __state = null;
            Plugin plugin = Instance;
            if (plugin == null || !plugin.Observing()) return;
            try {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
                ZDO zdo = view.GetZDO();
                HitData hit; plugin.damageContext.TryGetValue(__instance, out hit);
                // The cause is chosen in order. Inside ApplyDamage it is the hit type. Otherwise,
                // inside SetMaxHealth, it is "maximum_health_clamp". Anything else is
                // "unattributed_health_change".
                string cause = hit != null ? hit.m_hitType.ToString() :
                    (plugin.capacityContext.ContainsKey(__instance) ? "maximum_health_clamp" : "unattributed_health_change");
                __state = new HealthCapture { zdo = zdo, owner = zdo.GetOwner(), report = new HealthReport {
                    victim = zdo.m_uid.ToString(), player = __instance.IsPlayer(),
                    before = Math.Max(0f, __instance.GetHealth()), maximum = __instance.GetMaxHealth(),
                    gameTime = ZNet.instance.GetTimeSeconds(),
                    attacker = hit == null || hit.m_attacker == ZDOID.None ? null : hit.m_attacker.ToString(),
                    cause = cause } };
            } catch { plugin.failures++; }
        }

        /// <summary>
        /// Finishes the health report after SetHealth has run. Both before and after are clamped to
        /// at least zero. Unchanged or invalid reports are discarded.
        /// </summary>
        private static void AfterHealth(Character __instance, HealthCapture __state) {
            Plugin plugin = Instance;
            if (plugin == null || __state == null) return;
            try {
                HealthReport r = __state.report;
                // AttributeDot is called before the resulting health is read, and CaptureLethalDot
                // after it.
                plugin.AttributeDot(__instance, r);
                r.after = Math.Max(0f, __instance.GetHealth());
                plugin.CaptureLethalDot(__instance, __state);
                if (r.before == r.after || !TelemetryModel.Valid(r, ZNet.instance.GetTimeSeconds())) return;
                // The server records the report directly. A client queues it, up to 1024 entries,
                // and counts anything past that as dropped.
                if (Server()) plugin.RecordHealth(r, __state.owner, "server");
                else if (plugin.healthQueue.Count < 1024) plugin.healthQueue.Enqueue(r);
                else plugin.dropped++;
            } catch { plugin.failures++; }
        }

        /// <summary>
        /// Accepts a health report only if the reporting owner is authorized for the victim and the
        /// victim has no recorded death.
        /// </summary>
        private void RecordHealth(HealthReport r, long owner, string reporter) {
            Entity victim = Lookup(r.victim), attacker = Lookup(r.attacker);
            if (telemetry == null || !TelemetryModel.Authorized(r, owner, victim) || model.state.deathIds.ContainsKey(r.victim)) { rejected++; return; }
            telemetry.Health(r, victim, attacker);
            healthAccepted++;
            // Clamp changes still count in the totals but produce no story event.
            if (HealthCapacity.IsClamp(r)) return;
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, observedUtc = DateTime.UtcNow.ToString("o"), kind = "health_change", gameTime = r.gameTime, victim = victim, attacker = attacker, cause = r.cause, health = r, reporter = reporter, evidence = "owner-observed resulting HP; not anti-cheat proof" });
        }

        /// <summary>
        /// Feeds the activity clock once per sample. The clock is reset whenever observing stops,
        /// the local player has no network id, or input is unavailable.
        /// </summary>
        private void SampleActivity() {
            try {
                if (!Observing() || Player.m_localPlayer == null || Player.m_localPlayer.GetZDOID() == ZDOID.None || ZInput.instance == null) {
                    activityClock.Reset(); return;
                }
                DateTime timer = ZInput.instance.GetLastInputTimer();
                // The sample counts as active only while the window has focus and either the
                // last-input timer changed since the previous sample or a stick is pushed past a
                // squared magnitude of 0.04, which is a magnitude of 0.2.
                bool active = Application.isFocused && (timer != lastInputTimer || ZInput.GetJoyLeftStick().sqrMagnitude > 0.04f || ZInput.GetJoyRightStick().sqrMagnitude > 0.04f);
                lastInputTimer = timer;
                activityClock.Sample(Time.realtimeSinceStartup, active, afkSeconds.Value);
            } catch { activityClock.Reset(); }
        }

        /// <summary>
        /// Drains the activity clock every 15 seconds. A host records the drained activity locally.
        /// A client sends queued reports in up to four batches per call.
        /// </summary>
        private void SendTelemetry() {
            if (!Observing()) return;
            ActivityReport activity = null;
            if (Time.realtimeSinceStartup >= nextActivity && Player.m_localPlayer != null) {
                nextActivity = Time.realtimeSinceStartup + 15f;
                activity = activityClock.Drain(Player.m_localPlayer.GetZDOID().ToString());
            }
            if (Server()) {
                if (activity != null && TelemetryModel.Valid(activity)) RecordActivity(Lookup(activity.player), activity, "local-host", null);
                return;
            }
            // Each batch carries up to 32 health and 16 action reports, the same limits the
            // receiver enforces. Example: with 200 health reports queued, one call sends 128 of
            // them and the other 72 wait for the next call.
            for (int sent = 0; sent < 4 && (healthQueue.Count > 0 || actionQueue.Count > 0 || activity != null); sent++) {
                List<HealthReport> batch = new List<HealthReport>();
                while (healthQueue.Count > 0 && batch.Count < 32) {
                    HealthReport entry = healthQueue.Dequeue();
                    if (TelemetryModel.Valid(entry, ZNet.instance.GetTimeSeconds())) batch.Add(entry); else dropped++;
                }
                if (activity != null && !TelemetryModel.Valid(activity)) { activity = null; dropped++; }
                List<ActionReport> actions = new List<ActionReport>();
                while (actionQueue.Count > 0 && actions.Count < 16) actions.Add(actionQueue.Dequeue());
                // Every batch gets the next sequence number. The activity rides only in the first
                // batch, because it is cleared after each send.
                TelemetryBatch payload = new TelemetryBatch { world = world, token = token, sequence = ++sequence, health = batch.ToArray(), activity = activity, actions = actions.ToArray() };
                acceptedServer.Invoke(TelemetryRpc, JsonConvert.SerializeObject(payload));
                activity = null;
            }
        }

        /// <summary>
        /// Validates a client batch before anything is recorded. Any failed check, or any
        /// exception, only increments rejected.
        /// </summary>
        private void ReceiveTelemetry(ZRpc rpc, string json) {
            try {
                ZNetPeer peer = Peer(rpc);
                Connection connection;
                if (!Server() || !collect.Value || telemetry == null || peer == null || !connections.TryGetValue(rpc, out connection) ||
                    connection.token == null || connection.version < 2 || json == null || json.Length > 24576) { rejected++; return; }
                TelemetryBatch batch = JsonConvert.DeserializeObject<TelemetryBatch>(json, JsonSettings);
                // The sequence must be strictly greater than the last accepted one, so a replayed
                // or reordered batch is rejected.
                if (batch == null || batch.protocol != 2 || batch.world != world || batch.token != connection.token ||
                    batch.sequence <= connection.sequence || batch.health == null || batch.health.Length > 32 ||
                    (batch.actions != null && batch.actions.Length > 16)) { rejected++; return; }
                float now = Time.realtimeSinceStartup;
                // Rate limit over a 10-second window. Each batch counts its entries, with at least
                // 1 per batch, and the count is added before the check, so batches that go over
                // the limit still use up the window.
                if (now - connection.window >= 10f) { connection.window = now; connection.received = 0; }
                connection.received += Math.Max(1, batch.health.Length + (batch.actions == null ? 0 : batch.actions.Length));
                if (connection.received > 512) { rejected++; return; }
                // The sequence only advances after the rate check passes.
                connection.sequence = batch.sequence;
                foreach (HealthReport r in batch.health)
                    if (TelemetryModel.Valid(r, ZNet.instance.GetTimeSeconds())) RecordHealth(r, peer.m_uid, peer.m_socket.GetHostName()); else rejected++;
                foreach (ActionReport r in batch.actions ?? new ActionReport[0]) {
                    Entity actor = r == null ? null : Lookup(r.player);
                    // An action is recorded only when it names the sending peer's own character,
                    // and that character is a player owned by the peer and has an account.
                    if (!TelemetryModel.Valid(r, ZNet.instance.GetTimeSeconds()) || r.player != peer.m_characterID.ToString() ||
                        actor == null || !actor.player || actor.owner != peer.m_uid || string.IsNullOrEmpty(actor.account)) rejected++;
                    else RecordAction(actor, r, peer.m_socket.GetHostName());
                }
                if (batch.activity != null) {
                    ActivityReport r = batch.activity;
                    Entity actor = Lookup(r.player);
                    float elapsed = Math.Max(0f, now - connection.activityAt);
                    // The reported seconds may not exceed the time since the last accepted
                    // activity plus 2 seconds of slack. Example: 15 seconds after the last
                    // accepted report, a total of 16 is accepted and a total of 18 is rejected.
                    if (!TelemetryModel.Valid(r) || r.player != peer.m_characterID.ToString() || actor == null || !actor.player ||
                        actor.owner != peer.m_uid || string.IsNullOrEmpty(actor.account) || r.activeSeconds + r.afkSeconds + r.unobservedSeconds > elapsed + 2f) rejected++;
                    else { connection.activityAt = now; RecordActivity(actor, r, peer.m_socket.GetHostName(), connection); }
                }
            }
            catch { rejected++; }
        }

        /// <summary>
        /// Records an activity report and, for remote connections, emits AFK transitions.
        /// </summary>
        private void RecordActivity(Entity player, ActivityReport activity, string reporter, Connection connection) {
            if (player == null || !player.player || string.IsNullOrEmpty(player.account)) return;
            telemetry.Activity(player, activity); activityAccepted++;
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "activity",
                observedUtc = DateTime.UtcNow.ToString("o"), gameTime = ZNet.instance.GetTimeSeconds(),
                victim = player, activity = activity, reporter = reporter,
                evidence = "client input-based AFK estimate; unreported time is unknown" });
            // A transition event is written only when the AFK flag changes. With no earlier value,
            // only a switch to AFK produces one, so a first non-AFK report never yields "afk_end".
            if (connection != null && connection.afk != activity.afk && (connection.afk.HasValue || activity.afk))
                WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = activity.afk ? "afk_start" : "afk_end",
                    observedUtc = DateTime.UtcNow.ToString("o"), gameTime = ZNet.instance.GetTimeSeconds(),
                    victim = player, evidence = "client input estimate; observed on 15-second reporting interval" });
            if (connection != null) connection.afk = activity.afk;
        }

        /// <summary>
        /// A successful emote by the local player counts as input for the activity clock and is
        /// also reported as an action.
        /// </summary>
        private static void AfterEmote(Player __instance, string __0, bool __result) {
            Plugin plugin = Instance;
            if (plugin == null || !__result || __instance != Player.m_localPlayer || !plugin.Observing()) return;
            try {
                plugin.activityClock.Sample(Time.realtimeSinceStartup, true, plugin.afkSeconds.Value);
                plugin.LocalAction(__instance, "emote", __0, __instance.transform.position);
            } catch { plugin.failures++; }
        }

        /// <summary>
        /// Reports a placed piece by its GameObject name, but only when the original PlacePiece
        /// ran.
        /// </summary>
        private static void AfterPlace(Player __instance, Piece __0, Vector3 __1, bool __runOriginal) {
            Plugin plugin = Instance;
            if (plugin == null || !__runOriginal || __instance != Player.m_localPlayer || !plugin.Observing() || __0 == null) return;
            try { plugin.LocalAction(__instance, "piece_placed", __0.gameObject.name, __1); }
            catch { plugin.failures++; }
        }

        /// <summary>
        /// Validates a local action. A host records it at once. A client queues it, up to 256
        /// entries, and counts anything past that as dropped.
        /// </summary>
        private void LocalAction(Player player, string kind, string name, Vector3 position) {
            ActionReport r = new ActionReport { player = player.GetZDOID().ToString(), kind = kind, name = name,
                gameTime = ZNet.instance.GetTimeSeconds(), x = position.x, y = position.y, z = position.z };
            if (!TelemetryModel.Valid(r, r.gameTime)) dropped++;
            else if (Server()) RecordAction(Lookup(r.player), r, "local-host");
            else if (actionQueue.Count < 256) actionQueue.Enqueue(r);
            else dropped++;
        }

        /// <summary>
        /// Ignores actors that are not players or have no account. Otherwise it updates the
        /// telemetry totals and writes an event whose kind is the action's kind.
        /// </summary>
        private void RecordAction(Entity player, ActionReport r, string reporter) {
            if (player == null || !player.player || string.IsNullOrEmpty(player.account)) return;
            telemetry.Action(player, r);
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = r.kind,
                observedUtc = DateTime.UtcNow.ToString("o"), gameTime = r.gameTime, victim = player,
                action = r, x = r.x, y = r.y, z = r.z, reporter = reporter, evidence = "local-player report of completed game action; not anti-cheat proof" });
        }

        /// <summary>
        /// Server-side prefix that looks up the object before its ZDO is destroyed. Characters are
        /// skipped. Boats are recognized by a Ship component anywhere in the prefab. Structures
        /// need both a Piece and a WearNTear component.
        /// </summary>
        private static void BeforeObjectRemoval(ZDOID __0, out RemovalCapture __state) {
            __state = null;
            Plugin plugin = Instance;
            if (plugin == null || !Server() || !plugin.Observing()) return;
            try {
                ZDO zdo = ZDOMan.instance.GetZDO(__0);
                if (zdo == null) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Character>() != null) return;
                bool vessel = prefab.GetComponentInChildren<Ship>() != null;
                bool structure = prefab.GetComponent<Piece>() != null && prefab.GetComponent<WearNTear>() != null;
                if (!vessel && !structure) return;
                Vector3 p = zdo.GetPosition();
                __state = new RemovalCapture { id = __0, record = new StoryEvent { id = Guid.NewGuid().ToString(),
                    world = plugin.world, kind = vessel ? "boat_removed" : "structure_removed",
                    observedUtc = DateTime.UtcNow.ToString("o"), gameTime = ZNet.instance.GetTimeSeconds(),
                    x = p.x, y = p.y, z = p.z, removedObject = new RemovedObject {
                        id = __0.ToString(), prefab = prefab.name, category = vessel ? "boat" : "structure" },
                    evidence = "server observed permanent network-object removal; no attacker or reason inferred" } };
            } catch { plugin.failures++; }
        }

        /// <summary>
        /// Writes the prepared removal event only if the ZDO no longer exists after the original
        /// ran.
        /// </summary>
        private static void AfterObjectRemoval(RemovalCapture __state) {
            Plugin plugin = Instance;
            if (plugin == null || __state == null) return;
            try { if (ZDOMan.instance.GetZDO(__state.id) == null) plugin.WriteEvent(__state.record); }
            catch { plugin.failures++; }
        }
    }
}
