/*
 * Watches the local player's native profile statistics with Harmony prefix and postfix pairs. Each
 * prefix reads a counter before the game changes it, and the matching postfix reads it again and
 * buffers the change. SendMetrics drains those buffers every 15 seconds, either straight into the
 * host's records or as JSON over an RPC that ReceiveMetrics checks against the connection's token,
 * world, sequence, ownership and rate before recording. A separate snapshot path samples the
 * player's current state and brackets each ready connection with session start and end events. The
 * stats window hooks block game input and mouse capture while it is open, then restore the saved
 * cursor state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;

namespace VikingStoryteller
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// If the RawProfileStats check or any patch throws, UnpatchSelf removes every hook already
        /// applied under this Harmony id, so hooks are never left half-installed.
        /// nativeMetricHooksReady then stays false, and LocalProfile rejects all captures.
        /// </summary>
        void SetupPlayerMetrics()
        {
            // A dedicated Harmony id lets UnpatchSelf below remove only these statistic hooks and
            // leave the stats window hooks alone.
            metricHarmony = new Harmony("RenraRel.VikingStoryteller.NativeMetrics");
            try
            {
                if (RawProfileStats == null) throw new Exception("Missing raw profile stats field");
                foreach (string name in new[] { "IncrementStat", "SetStat" })
                {
                    metricHarmony.Patch(AccessTools.Method(typeof(PlayerProfile), name), prefix: new HarmonyMethod(typeof(Plugin), "BeforeNativeStat"),
                        postfix: new HarmonyMethod(typeof(Plugin), "AfterNativeStat"));
                }
                foreach (string name in NamedStatFields.Keys)
                {
                    metricHarmony.Patch(AccessTools.Method(typeof(PlayerProfile), name), prefix: new HarmonyMethod(typeof(Plugin), "BeforeNamedStat"),
                        postfix: new HarmonyMethod(typeof(Plugin), "AfterNamedStat"));
                }
                nativeMetricHooksReady = true;
            }
            catch (Exception e)
            {
                metricHarmony.UnpatchSelf();
                failures++;
                Logger.LogWarning("Native statistic observation unavailable; combat reporting remains enabled: " + e.Message);
            }
        }
        /// <summary>
        /// Reads the reflected array field and returns its first element. It returns null when the
        /// field holds no array or an empty one, which the callers turn into an exception.
        /// </summary>
        object RawStats(PlayerProfile profile)
        {
            Array values = RawProfileStats.GetValue(profile) as Array;
            return values != null && values.Length > 0 ? values.GetValue(0) : null;
        }
        /// <summary>
        /// Resolved FieldInfo objects are cached by name alone. This assumes every raw object
        /// passed in has the same runtime type as the first one resolved.
        /// </summary>
        object RawField(object raw, string name)
        {
            FieldInfo field;
            if (!rawStatFields.TryGetValue(name, out field))
            {
                field = AccessTools.Field(raw.GetType(), name);
                if (field == null) throw new Exception("Missing raw statistic field: " + name);
                rawStatFields[name] = field;
            }
            return field.GetValue(raw);
        }
        /// <summary>
        /// Every capture is gated here. Hooks must be installed, observing must be on, this must be
        /// the host or server metrics must be enabled, and the profile must be the very instance
        /// the game returns for the local player, checked by reference rather than by equality.
        /// </summary>
        bool LocalProfile(PlayerProfile profile)
        {
            return nativeMetricHooksReady && Observing() && (Server() || serverMetrics) && Player.m_localPlayer != null && Game.instance != null && object.ReferenceEquals(Game.instance.GetPlayerProfile(), profile);
        }
        /// <summary>
        /// A statistic missing from the dictionary reads as 0. A first increment of an absent entry
        /// therefore records before = 0.
        /// </summary>
        double NativeValue(PlayerProfile profile, PlayerStatType type)
        {
            object stats = RawStats(profile);
            if (stats == null) throw new Exception("Raw stats unavailable");
            Dictionary<PlayerStatType, float> values = RawField(stats, "m_stats") as Dictionary<PlayerStatType, float>;
            float value;
            return values != null && values.TryGetValue(type, out value) ? value : 0f;
        }
        /// <summary>
        /// The dictionary field is chosen by the patched method's name through NamedStatFields. For
        /// IncrementStatEnemy that field holds an array, and the string-keyed dictionary is its
        /// first element.
        /// </summary>
        double NamedValue(PlayerProfile profile, string method, string name)
        {
            object stats = RawStats(profile);
            if (stats == null) throw new Exception("Raw stats unavailable");
            object wrapper = RawField(stats, NamedStatFields[method]);
            if (method == "IncrementStatEnemy") wrapper = ((Array)wrapper).GetValue(0);
            Dictionary<string, float> values = wrapper as Dictionary<string, float>;
            float value;
            return values != null && values.TryGetValue(name, out value) ? value : 0f;
        }
        /// <summary>
        /// Prefix for IncrementStat and SetStat. A null __state tells the postfix to skip the call,
        /// which happens when the profile isn't local or the enum's string name isn't in
        /// nativeStatNames. Any exception is counted in failures and never reaches the game.
        /// </summary>
        static void BeforeNativeStat(PlayerProfile __instance, PlayerStatType __0, MethodBase __originalMethod, out MetricCapture __state)
        {
            __state = null;
            Plugin mod = Instance;
            if (mod == null) return;
            try
            {
                if (!mod.LocalProfile(__instance) || !mod.nativeStatNames.Contains(__0.ToString())) return;
                // The position is taken here, before the original method runs. It is later
                // attached to work samples.
                __state = new MetricCapture { x = Player.m_localPlayer.transform.position.x, y = Player.m_localPlayer.transform.position.y, z = Player.m_localPlayer.transform.position.z, profile = __instance, before = mod.NativeValue(__instance, __0), time = ZNet.instance.GetTimeSeconds(),
                    player = Player.m_localPlayer.GetZDOID().ToString(), group = "native", name = __0.ToString(), operation = __originalMethod.Name == "SetStat" ? "set" : "increment" };
            }
            catch { mod.failures++; }
        }
        /// <summary>
        /// A false __runOriginal means another prefix skipped the game method, so no value changed
        /// and nothing is buffered.
        /// </summary>
        static void AfterNativeStat(PlayerProfile __instance, PlayerStatType __0, MetricCapture __state, bool __runOriginal)
        {
            Plugin mod = Instance;
            if (mod == null || __state == null || !__runOriginal) return;
            try { mod.BufferMetric(__state, mod.NativeValue(__instance, __0)); }
            catch { mod.failures++; }
        }
        /// <summary>
        /// Prefix for the string-keyed statistic methods. The method name is stored in the capture
        /// so the postfix re-reads the same dictionary. No position is captured, and these changes
        /// never produce work samples because BufferMetric only sends the "native" group to the
        /// work buffer.
        /// </summary>
        static void BeforeNamedStat(PlayerProfile __instance, string __0, MethodBase __originalMethod, out MetricCapture __state)
        {
            __state = null;
            Plugin mod = Instance;
            if (mod == null) return;
            try
            {
                // MetricBuffer.Name decides whether the string key is accepted at all; rejected
                // keys leave __state null.
                if (!mod.LocalProfile(__instance) || !MetricBuffer.Name(__0)) return;
                __state = new MetricCapture { profile = __instance, before = mod.NamedValue(__instance, __originalMethod.Name, __0), time = ZNet.instance.GetTimeSeconds(),
                    player = Player.m_localPlayer.GetZDOID().ToString(), group = NamedStatGroups[__originalMethod.Name], name = __0, operation = "increment", method = __originalMethod.Name };
            }
            catch { mod.failures++; }
        }
        /// <summary>
        /// Reads the after value through the method and name saved in the capture, because the
        /// postfix has no reliable way to tell which method it was attached to otherwise.
        /// </summary>
        static void AfterNamedStat(PlayerProfile __instance, MetricCapture __state, bool __runOriginal)
        {
            Plugin mod = Instance;
            if (mod == null || __state == null || !__runOriginal) return;
            try { mod.BufferMetric(__state, mod.NamedValue(__instance, __state.method, __state.name)); }
            catch { mod.failures++; }
        }
        /// <summary>
        /// Every capture goes to the metric buffer. A work sample is added only on the host or when
        /// server work is enabled, only for native increments whose value actually rose, and only
        /// when WorkBuffer.Category knows the statistic. For example, before 10 and after 13 gives
        /// a work count of 3.
        /// </summary>
        void BufferMetric(MetricCapture capture, double after)
        {
            metricBuffer.BindProfile(capture.profile); metricsCharacter = capture.player;
            metricBuffer.Observe(capture.group, capture.name, capture.operation, capture.before, after, capture.time);
            if ((Server() || serverWork) && capture.group == "native" && capture.operation == "increment" && after > capture.before && WorkBuffer.Category(capture.name) != null)
            {
                workBuffer.Bind(capture.profile);
                workBuffer.Observe(capture.name, after - capture.before, capture.time, capture.x, capture.y, capture.z);
            }
        }
        /// <summary>
        /// Runs at most once per 15 real seconds. nextMetrics is advanced before the player null
        /// check, so a missing player also waits out the full interval.
        /// </summary>
        void SendMetrics()
        {
            if (!Observing() || (!Server() && !serverMetrics) || Time.realtimeSinceStartup < nextMetrics) return;
            nextMetrics = Time.realtimeSinceStartup + 15f;
            if (Player.m_localPlayer == null || Game.instance == null) return;
            string character = Player.m_localPlayer.GetZDOID().ToString();
            metricBuffer.BindProfile(Game.instance.GetPlayerProfile());
            workBuffer.Bind(Game.instance.GetPlayerProfile());
            metricsCharacter = character;
            // Sends up to four envelopes per call, each with at most 32 metric changes. The first
            // pass always runs when work reporting is on, so an envelope goes out even with both
            // buffers empty.
            for (int i = 0; i < 4 && (metricBuffer.Count > 0 || workBuffer.Count > 0 || (i == 0 && (Server() || serverWork))); i++)
            {
                MetricDelta[] changes = metricBuffer.DrainValid(32, ZNet.instance.GetTimeSeconds());
                WorkSample[] workSamples = workBuffer.Drain(ZNet.instance.GetTimeSeconds());
                // Outside that first work-enabled pass, an empty batch ends the call instead of
                // sending an empty envelope.
                if (changes.Length == 0 && workSamples.Length == 0 && (i != 0 || (!Server() && !serverWork))) return;
                // The sequence is pre-incremented for every envelope, because ReceiveMetrics
                // rejects any sequence that is not strictly above the last one it accepted.
                MetricsEnvelope envelope = new MetricsEnvelope { world = world, token = token, sequence = ++metricsSequence, workVersion = Server() || serverWork ? 1 : 0, work = workSamples, report = new MetricReport { player = character, changes = changes } };
                // The host records directly under the reporter "local-host", with no serialization
                // and no server-side checks.
                if (Server())
                {
                    RecordMetrics(Lookup(character), envelope.report, "local-host");
                    RecordWork(Lookup(character), workSamples, "local-host");
                }
                else acceptedServer.Invoke(MetricsRpc, new object[] { JsonConvert.SerializeObject(envelope) });
            }
        }
        /// <summary>
        /// Each failed check, including a deserialization exception, increments rejected and drops
        /// the whole envelope. The length limit is checked before deserializing.
        /// </summary>
        void ReceiveMetrics(ZRpc rpc, string json)
        {
            try
            {
                Connection c; ZNetPeer peer = Peer(rpc);
                if (!Server() || !collect.Value || telemetry == null || peer == null || !connections.TryGetValue(rpc, out c) || c.version < 3 || c.token == null || json == null || json.Length > 49152) { rejected++; return; }
                MetricsEnvelope env = JsonConvert.DeserializeObject<MetricsEnvelope>(json, JsonSettings);
                // The cap of 32 changes matches the DrainValid(32) batch size on the sending side.
                if (env == null || env.protocol != 3 || env.token != c.token || env.world != world || env.sequence <= c.metricsSequence || env.report == null || env.report.changes == null || env.report.changes.Length > 32) { rejected++; return; }
                MetricReport report = env.report; Entity player = Lookup(report.player);
                // The reported character must be the peer's own character, owned by the peer's
                // uid, with an account attached.
                if (report.player != peer.m_characterID.ToString() || player == null || !player.player || player.owner != peer.m_uid || string.IsNullOrEmpty(player.account)) { rejected++; return; }
                float now = Time.realtimeSinceStartup;
                // A fresh budget opens once 10 seconds have passed since the current window
                // started.
                if (now - c.metricsWindow >= 10f) { c.metricsWindow = now; c.metricsReceived = 0; }
                // Work data is accepted only from connections at version 4 or above, only as work
                // version 1, and only with a non-null list of at most 32 samples.
                if (env.workVersion != 0 && (c.version < 4 || env.workVersion != 1 || env.work == null || env.work.Length > 32)) { rejected++; return; }
                // Every envelope costs at least 1, and the cost is added before the later checks,
                // so rejected envelopes still use up the budget. For example, two envelopes of 32
                // changes plus 32 samples reach 512, and a third within the window is rejected.
                c.metricsReceived += Math.Max(1, report.changes.Length + (env.work == null ? 0 : env.work.Length));
                if (c.metricsReceived > 512) { rejected++; return; }
                double gameTime = ZNet.instance.GetTimeSeconds();
                // Each delta must not net negative, may net at most 1,000,000, must have ordered
                // times, and may not be more than 2 game seconds in the future.
                if (report.changes.Any(x => x.increases < x.decreases || x.increases - x.decreases > 1000000 || x.firstTime < 0 || x.lastTime < x.firstTime || x.lastTime > gameTime + 2)) { rejected++; return; }
                if (env.workVersion == 1 && env.work.Any(x => x.count <= 0 || x.count > 1000000 || x.firstTime < 0 || x.lastTime < x.firstTime || x.lastTime > gameTime + 2)) { rejected++; return; }
                // An envelope with no changes is acceptable only when it carries work data.
                if (report.changes.Length == 0 && env.workVersion == 0) { rejected++; return; }
                // The sequence is stored only after every check has passed, so a rejected envelope
                // does not advance it.
                c.metricsSequence = env.sequence;
                RecordMetrics(player, report, peer.m_socket.GetHostName());
                if (env.workVersion == 1) RecordWork(player, env.work, peer.m_socket.GetHostName());
            }
            catch { rejected++; }
        }
        /// <summary>
        /// Adds each delta into the player's running totals, then writes one player_metrics event
        /// holding the whole report. A work-only envelope with no changes returns early and writes
        /// no event.
        /// </summary>
        void RecordMetrics(Entity player, MetricReport report, string reporter)
        {
            if (player == null || !player.player || string.IsNullOrEmpty(player.account) || report.changes.Length == 0) return;
            PlayerStats stats = telemetry.Player(player); if (stats == null) return;
            if (stats.gameMetrics == null) stats.gameMetrics = new PlayerMetricTotals();
            foreach (MetricDelta change in report.changes)
            {
                MetricBuffer.Apply(stats.gameMetrics, change); metricsAccepted++;
            }
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "player_metrics", observedUtc = DateTime.UtcNow.ToString("o"),
                gameTime = ZNet.instance.GetTimeSeconds(), victim = player, metrics = report, reporter = reporter,
                evidence = "client observed changes to native raw gameplay counters while connected; separate from verified deaths/damage; not anti-cheat proof" });
        }

        /// <summary>
        /// Registers the snapshot settings. The ranges clamp the normal interval to 15–300 seconds
        /// and the AFK interval to 30–300 seconds.
        /// </summary>
        void SetupSnapshots()
        {
            afkSnapshotSeconds = Config.Bind("Reporting", "AFK snapshot interval seconds", 120,
                new ConfigDescription("Reduce routine snapshots during detected AFK. Activity resumes and biome changes trigger an earlier sample; combat reports continue normally.", new AcceptableValueRange<int>(30, 300)));
            epicLootReporting = Config.Bind("Reporting", "Optional Epic Loot equipment", true,
                "Detect Epic Loot automatically and report equipped item rarity/enchantments on changes. No full inventory polling.");
            snapshotsEnabled = Config.Bind("Reporting", "Report player snapshots", true,
                "Send current skills, food, equipped weapon, vitals, armor, carry weight and biome to this game server. No inventory contents, chat text, or external services.");
            snapshotSeconds = Config.Bind("Reporting", "Player snapshot interval seconds", 30,
                new ConfigDescription("Periodic current-state sample. Biome changes are checked every two seconds and can trigger an earlier sample. No per-frame network traffic.", new AcceptableValueRange<int>(15, 300)));
        }
        /// <summary>
        /// Clearing these fields means the next SendSnapshot samples at once. Because
        /// equipmentFingerprint is null, the next equipment comparison counts as changed, and the
        /// next local RecordSnapshot has no previous snapshot.
        /// </summary>
        void ResetSnapshots() { lastSnapshotAfk = false; equipmentFingerprint = null; snapshotSequence = 0; nextSnapshot = nextSnapshotCheck = 0f; lastSnapshotBiome = lastSnapshotPlayer = null; localPreviousSnapshot = null; localSnapshotName = null; }
        /// <summary>
        /// The state is checked at most every 2 seconds. A sample is built only when the character
        /// id, biome or AFK state differs from the last sample, or when the interval has elapsed.
        /// </summary>
        void SendSnapshot()
        {
            if (!Observing() || (!Server() && !serverMetrics) || !snapshotsEnabled.Value || Time.realtimeSinceStartup < nextSnapshotCheck) return;
            nextSnapshotCheck = Time.realtimeSinceStartup + 2f;
            Player p = Player.m_localPlayer;
            if (p == null || p.GetZDOID() == ZDOID.None) return;
            string biome = p.GetCurrentBiome().ToString();
            string id = p.GetZDOID().ToString();
            if (id == lastSnapshotPlayer && biome == lastSnapshotBiome && activityClock.afk == lastSnapshotAfk && Time.realtimeSinceStartup < nextSnapshot) return;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon(); Vector3 pos = p.transform.position;
            PlayerSnapshot snapshot = new PlayerSnapshot { player = id, gameTime = ZNet.instance.GetTimeSeconds(), biome = biome,
                x = pos.x, y = pos.y, z = pos.z, health = Math.Max(0f, p.GetHealth()), maxHealth = p.GetMaxHealth(), stamina = Math.Max(0f, p.GetStamina()),
                maxStamina = p.GetMaxStamina(), eitr = Math.Max(0f, p.GetEitr()), maxEitr = p.GetMaxEitr(), armor = Math.Max(0f, p.GetBodyArmor()),
                carryWeight = Math.Max(0f, p.GetInventory().GetTotalWeight()), maxCarryWeight = Math.Max(0f, p.GetMaxCarryWeight()), comfort = p.GetComfortLevel(),
                weapon = weapon?.m_dropPrefab == null ? null : Clean(weapon.m_dropPrefab.name), weaponQuality = weapon == null ? 0 : weapon.m_quality,
                dead = p.IsDead(), sleeping = p.IsSleeping(), swimming = p.IsSwimming(), running = p.IsRunning(), aboard = p.IsAttachedToShip(), encumbered = p.IsEncumbered(),
                skills = p.GetSkills().GetSkillList().Where(s => s.m_level > 0f).Take(128).Select(s => new SkillSnapshot { name = Clean(s.m_skill.ToString()), level = s.m_level }).ToArray(),
                foods = p.GetFoods().Take(16).Where(f => !string.IsNullOrEmpty(f.m_name) && f.m_time > 0f).Select(f => new FoodSnapshot { prefab = Clean(f.m_name), remainingSeconds = Math.Max(0f, f.m_time), remainingHealth = Math.Max(0f, f.m_health) }).ToArray() };
            // While AFK the longer of the two intervals is used, so AFK never shortens sampling.
            // For example, 30 and 120 give 120, while 200 and 120 give 200.
            nextSnapshot = Time.realtimeSinceStartup + (activityClock.afk ? Math.Max(snapshotSeconds.Value, afkSnapshotSeconds.Value) : snapshotSeconds.Value);
            // The tracking fields are updated before validation, so an invalid snapshot counts in
            // dropped and isn't retried until something changes or the next interval.
            lastSnapshotAfk = activityClock.afk;
            lastSnapshotBiome = biome;
            lastSnapshotPlayer = id;
            if (!SnapshotRules.Valid(snapshot, snapshot.gameTime)) { dropped++; return; }
            EquipmentReport equipment = epicAdapter.Read(p.GetInventory().GetEquippedItems(), epicLootReporting.Value);
            string equipmentJson = JsonConvert.SerializeObject(equipment, WriteSettings);
            // Equipment changes are detected by comparing the serialized JSON. Unchanged equipment
            // is sent as null, and an unchanged id or string means no equipment event.
            bool changedEquipment = id != localEquipmentPlayer || equipmentJson != equipmentFingerprint;
            equipmentFingerprint = equipmentJson;
            localEquipmentPlayer = id;
            // Passing a null connection makes RecordSnapshot use the local previous-snapshot
            // fields.
            if (Server()) RecordSnapshot(Lookup(id), snapshot, "local-host", null, changedEquipment ? equipment : null);
            else acceptedServer.Invoke(SnapshotRpc, new object[] { JsonConvert.SerializeObject(new SnapshotEnvelope { world = world, token = token, sequence = ++snapshotSequence, snapshot = snapshot,
                equipment = changedEquipment ? equipment : null }) });
        }
        /// <summary>
        /// Follows the same rejection pattern as ReceiveMetrics, with a 32768-character limit. It
        /// keeps its own sequence, separate from the metrics sequence.
        /// </summary>
        void ReceiveSnapshot(ZRpc rpc, string json)
        {
            try
            {
                Connection c; ZNetPeer peer = Peer(rpc);
                if (!Server() || !collect.Value || telemetry == null || peer == null || !connections.TryGetValue(rpc, out c) || c.version < 3 || c.token == null || json == null || json.Length > 32768) { rejected++; return; }
                SnapshotEnvelope env = JsonConvert.DeserializeObject<SnapshotEnvelope>(json, JsonSettings);
                if (env == null || env.protocol != 3 || env.world != world || env.token != c.token || env.sequence <= c.snapshotSequence || !SnapshotRules.Valid(env.snapshot, ZNet.instance.GetTimeSeconds())
                        || (env.equipment != null && !EquipmentRules.Valid(env.equipment))) { rejected++; return; }
                PlayerSnapshot s = env.snapshot; Entity player = Lookup(s.player);
                if (s.player != peer.m_characterID.ToString() || player == null || !player.player || player.owner != peer.m_uid || string.IsNullOrEmpty(player.account)) { rejected++; return; }
                float now = Time.realtimeSinceStartup;
                // Rate window of 60 seconds. The counter is incremented before the comparison, so
                // the 41st snapshot in a window is rejected.
                if (now - c.snapshotWindow >= 60f) { c.snapshotWindow = now; c.snapshotsReceived = 0; }
                if (++c.snapshotsReceived > 40) { rejected++; return; }
                c.snapshotSequence = env.sequence;
                RecordSnapshot(player, s, peer.m_socket.GetHostName(), c, env.equipment);
            }
            catch { rejected++; }
        }
        /// <summary>
        /// Compares the new snapshot with the previous one for the same connection, or with the
        /// local fields when c is null. The comparison is told whether the character name is
        /// unchanged.
        /// </summary>
        void RecordSnapshot(Entity player, PlayerSnapshot s, string reporter, Connection c, EquipmentReport equipment = null)
        {
            if (player == null || !player.player || string.IsNullOrEmpty(player.account)) return;
            PlayerSnapshot previous = c == null ? localPreviousSnapshot : c.previousSnapshot;
            string previousName = c == null ? localSnapshotName : c.snapshotName;
            SnapshotContext context = SnapshotRules.Compare(previous, s, previousName == player.name);
            PlayerStats stats = telemetry.Player(player);
            if (stats != null) { stats.latestSnapshot = s; stats.latestSnapshotUtc = DateTime.UtcNow.ToString("o"); }
            // An equipment_changed event is written only when equipment came in, which happens
            // only when the sender saw it change.
            if (stats != null && equipment != null) { stats.equipment = equipment; stats.equipmentUtc = DateTime.UtcNow.ToString("o");
                WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "equipment_changed", observedUtc = stats.equipmentUtc, gameTime = s.gameTime, victim = player,
                    equipment = equipment, evidence = "equipped metadata sampled with optional Epic Loot API; changes between samples may be missed" }); }
            snapshotsAccepted++;
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "player_snapshot", observedUtc = DateTime.UtcNow.ToString("o"),
                gameTime = s.gameTime, victim = player, snapshot = s, snapshotContext = context, reporter = reporter, evidence = "authenticated client current-state sample; not anti-cheat proof",
                x = s.x, y = s.y, z = s.z });
            // Biome crossings need a non-baseline comparison. They are skipped when either side is
            // "None", so moving to or from an unknown biome is not reported.
            if (!context.baseline && previous.biome != s.biome && previous.biome != "None" && s.biome != "None")
                WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "biome_crossing", observedUtc = DateTime.UtcNow.ToString("o"),
                    gameTime = s.gameTime, victim = player, biome = new BiomeTransition { from = previous.biome, to = s.biome, intervalSeconds = context.gapSeconds },
                    reporter = reporter, evidence = "client biome sampled every two seconds; brief crossings can be missed; travel method unknown", x = s.x, y = s.y, z = s.z });
            // The new snapshot becomes the previous one only after all events are written, so the
            // comparison above always sees the older sample.
            if (c == null) { localPreviousSnapshot = s; localSnapshotName = player.name; }
            else { c.previousSnapshot = s; c.snapshotName = player.name; }
        }

        /// <summary>
        /// Writes session_started only on the first ready call for a connection, when sessionPlayer
        /// is still null. Later calls only refresh sessionPlayer and call WorkReady again.
        /// </summary>
        void SessionReady(Connection c, Entity player)
        {
            if (c.token == null || player == null || string.IsNullOrEmpty(player.account) || model == null) return;
            if (c.sessionPlayer == null)
            { c.sessionId = Guid.NewGuid().ToString("N"); c.sessionAt = Time.realtimeSinceStartup;
                WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "session_started", observedUtc = DateTime.UtcNow.ToString("o"),
                gameTime = ZNet.instance.GetTimeSeconds(), victim = player, session = new SessionInfo { id = c.sessionId, protocol = c.version, reason = "reporter_ready" },
                evidence = "server observed a ready reporting connection; not total login or active time" }); }
            c.sessionPlayer = player;
            WorkReady(c, player);
        }
        /// <summary>
        /// Does nothing when no session is active. Clearing sessionPlayer at the end makes repeated
        /// calls write a single session_ended event.
        /// </summary>
        void SessionEnded(Connection c, string reason)
        {
            if (c.sessionPlayer == null || model == null) return;
            // observedSeconds is clamped at 0 and measured in real time since SessionReady.
            WriteEvent(new StoryEvent { id = Guid.NewGuid().ToString(), world = world, kind = "session_ended", observedUtc = DateTime.UtcNow.ToString("o"),
                gameTime = ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds(), victim = c.sessionPlayer,
                session = new SessionInfo { id = c.sessionId, protocol = c.version, reason = reason, observedSeconds = Math.Max(0f, Time.realtimeSinceStartup - c.sessionAt) },
                evidence = "server-observed reporting connection interval; includes AFK and excludes time before reporting became ready" });
            // Work for the account is closed with the same reason that is recorded on the event.
            CloseWork(c.sessionPlayer.account, reason);
            c.sessionPlayer = null;
        }

        /// <summary>
        /// Installs three hooks under their own Harmony id. Any failure removes them all, and
        /// statsUiReady stays false, which turns UpdateStatsUI off.
        /// </summary>
        void SetupStatsUI()
        {
            leaderboardEnabled = Config.Bind("Server", "Enable leaderboards", true,
                "Allow connected players to compare collected world totals in F8. Shows character names and ranked totals. Disable to hide the leaderboard for everyone.");
            statsKey = Config.Bind("Stats window", "Open stats hotkey", new KeyboardShortcut(KeyCode.F8),
                "Open your server statistics. Escape or this hotkey closes it. Requires a 0.3+ server collector. Change this key if another mod uses F8.");
            statsUiHarmony = new Harmony("RenraRel.VikingStoryteller.StatsUI");
            try
            {
                statsUiHarmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(Plugin), nameof(StatsWindowInput)));
                statsUiHarmony.Patch(AccessTools.Method(typeof(PlayerController), "TakeInput"), postfix: new HarmonyMethod(typeof(Plugin), nameof(StatsControllerInput)));
                statsUiHarmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), prefix: new HarmonyMethod(typeof(Plugin), nameof(StatsMouseCapture)));
                statsUiReady = true;
            }
            catch (Exception e)
            {
                statsUiHarmony.UnpatchSelf();
                Logger.LogWarning("Stats window unavailable: " + e.Message);
            }
        }
        /// <summary>
        /// Postfix that forces TakeInput to false for the local player only while the window is
        /// open, so the character ignores input.
        /// </summary>
        static void StatsWindowInput(Player __instance, ref bool __result)
        {
            if (Instance != null && Instance.statsOpen && __instance == Player.m_localPlayer) __result = false;
        }
        /// <summary>
        /// Same block for the controller's input while the window is open.
        /// </summary>
        static void StatsControllerInput(ref bool __result)
        {
            if (Instance != null && Instance.statsOpen) __result = false;
        }
        /// <summary>
        /// Returning false skips the game's mouse capture and keeps the cursor free. Returning true
        /// leaves capture unchanged when the window is closed.
        /// </summary>
        static bool StatsMouseCapture()
        {
            if (Instance == null || !Instance.statsOpen) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
        /// <summary>
        /// Restores the cursor lock and visibility that were saved when the window opened.
        /// </summary>
        void CloseStats()
        {
            if (!statsOpen) return;
            statsOpen = false;
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
        }
        /// <summary>
        /// Closes the window and drops cached views. A zero request time makes the next open
        /// request immediately.
        /// </summary>
        void ResetStatsUI()
        {
            CloseStats();
            statsView = null;
            leaderboard = null;
            pendingStatsRequest = null;
            nextStatsRequest = 0f;
            statsNotice = "Waiting for the server...";
        }
        /// <summary>
        /// The hotkey toggles the window. Losing the local player or the network instance closes
        /// it.
        /// </summary>
        void UpdateStatsUI()
        {
            if (Application.isBatchMode || !statsUiReady) return;
            if (Player.m_localPlayer == null || ZNet.instance == null) { CloseStats(); return; }
            if (statsKey.Value.IsDown())
            {
                if (statsOpen) CloseStats();
                else
                {
                    // The cursor state is saved before opening so CloseStats can restore it.
                    previousCursorLock = Cursor.lockState;
                    previousCursorVisible = Cursor.visible;
                    statsOpen = true;
                    statsScroll = Vector2.zero;
                    // Centers an 860×640 window with at least 16 pixels of margin. On 1920×1080
                    // this gives x = 530, y = 220, 860×640; on 800×600 it gives x = 16, y = 16,
                    // 768×568.
                    statsRect = new Rect(Math.Max(16, (Screen.width - 860) / 2), Math.Max(16, (Screen.height - 640) / 2),
                        Math.Min(860, Screen.width - 32), Math.Min(640, Screen.height - 32));
                    nextStatsRequest = 0f;
                    RequestOwnStats();
                }
            }
            if (!statsOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { CloseStats(); return; }
            // The free cursor is applied again every frame while the window is open, alongside the
            // StatsMouseCapture prefix.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Requests again whenever the nextStatsRequest time is reached. It was reset to 0 on
            // open, so that first request goes out immediately.
            if (Time.realtimeSinceStartup >= nextStatsRequest) RequestOwnStats();
        }
    }
}
