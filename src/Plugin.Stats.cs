using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace VikingStoryteller {
    public partial class Plugin : BaseUnityPlugin {
        private void RequestOwnStats() {
            if (Time.realtimeSinceStartup < nextStatsRequest) return;
            nextStatsRequest = Time.realtimeSinceStartup + 15f;
            if (Server()) {
                Entity entity = Player.m_localPlayer == null ? null : Lookup(Player.m_localPlayer.GetZDOID().ToString());
                PlayerStats stats = null;
                if (entity != null && telemetry != null) telemetry.state.players.TryGetValue(entity.account, out stats);
                leaderboard = BuildLeaderboard(entity == null ? null : entity.account, Leaderboards.Keys[leaderboardMetric], PeriodKeys[leaderboardPeriod]);
                statsView = StatsView.From(stats, telemetry == null ? null : telemetry.state.sinceUtc);
                statsNotice = statsView == null ? "No observations collected for this player yet." : "Updated from this world's collector.";
                return;
            }
            if (acceptedServer == null || token == null || !serverMetrics) { statsNotice = "This window needs a Storyteller 0.3+ server and reporting enabled. Waiting for negotiation..."; return; }
            pendingStatsRequest = Guid.NewGuid().ToString("N");
            statsNotice = "Refreshing server statistics...";
            acceptedServer.Invoke(StatsRequestRpc, JsonConvert.SerializeObject(new StatsRequest {
                world = world, token = token, id = pendingStatsRequest,
                leaderboardMetric = Leaderboards.Keys[leaderboardMetric], leaderboardPeriod = PeriodKeys[leaderboardPeriod] }));
        }

        private void ReceiveStatsRequest(ZRpc rpc, string json) {
            try {
                ZNetPeer peer = Peer(rpc); Connection connection;
                if (!Server() || !collect.Value || telemetry == null || peer == null || !connections.TryGetValue(rpc, out connection) ||
                    connection.version < 3 || connection.token == null || json == null || json.Length > 4096) { rejected++; return; }
                StatsRequest request = JsonConvert.DeserializeObject<StatsRequest>(json, JsonSettings);
                if (request == null || request.protocol != 3 || request.world != world || request.token != connection.token || !Guid.TryParse(request.id, out _)) { rejected++; return; }
                float now = Time.realtimeSinceStartup;
                if (now - connection.uiWindow >= 10f) { connection.uiWindow = now; connection.uiRequests = 0; }
                if (++connection.uiRequests > 4) { rejected++; return; }
                PlayerStats stats; telemetry.state.players.TryGetValue(peer.m_socket.GetHostName(), out stats);
                StatsResponse response = new StatsResponse {
                    world = world, id = request.id, view = StatsView.From(stats, telemetry.state.sinceUtc),
                    leaderboard = BuildLeaderboard(peer.m_socket.GetHostName(), request.leaderboardMetric, request.leaderboardPeriod) };
                rpc.Invoke(StatsResponseRpc, JsonConvert.SerializeObject(response, WriteSettings));
            } catch { rejected++; }
        }

        private void ReceiveStatsResponse(ZRpc rpc, string json) {
            try {
                if (Server() || !object.ReferenceEquals(rpc, acceptedServer) || pendingStatsRequest == null || json == null || json.Length > 262144) return;
                StatsResponse response = JsonConvert.DeserializeObject<StatsResponse>(json, JsonSettings);
                if (response == null || response.protocol != 3 || response.world != world || response.id != pendingStatsRequest) return;
                if (response.view != null && (response.view.metrics == null || response.view.metrics.Length > 384 ||
                    (response.view.equipment != null && !EquipmentRules.Valid(response.view.equipment)))) return;
                if (response.leaderboard != null && (response.leaderboard.rows == null || response.leaderboard.rows.Length > 51 ||
                    response.leaderboard.rows.Any(r => r.rank < 1 || r.rank > 500 || (!r.you && !EquipmentRules.SafeText(r.name, 80))))) return;
                leaderboard = response.leaderboard; pendingStatsRequest = null;
                statsView = response.view;
                statsNotice = statsView == null ? "No observations collected for you yet." : "Updated. Older history may contain only kills and deaths.";
            } catch { statsNotice = "Could not read the server's stats response."; }
        }

        private void OnGUI() {
            if (!statsOpen || Application.isBatchMode) return;
            bool enabled = GUI.enabled;
            Color color = GUI.color, contentColor = GUI.contentColor, backgroundColor = GUI.backgroundColor;
            try {
                GUI.enabled = true; GUI.color = Color.white; GUI.contentColor = Color.white; GUI.backgroundColor = Color.white;
                EnsureStatsStyles();
                statsRect.width = Math.Min(860, Screen.width - 32);
                statsRect.height = Math.Min(640, Screen.height - 32);
                statsRect.x = Mathf.Clamp(statsRect.x, 0f, Math.Max(0f, Screen.width - statsRect.width));
                statsRect.y = Mathf.Clamp(statsRect.y, 0f, Math.Max(0f, Screen.height - statsRect.height));
                statsRect = GUILayout.Window(9182603, statsRect, DrawStatsWindow, GUIContent.none, statsWindowStyle);
            } catch (ExitGUIException) { throw; }
            catch (Exception e) { CloseStats(); Logger.LogWarning("Stats window closed safely: " + e); }
            finally { GUI.enabled = enabled; GUI.color = color; GUI.contentColor = contentColor; GUI.backgroundColor = backgroundColor; }
        }

        private static void SetStatsStyleStates(GUIStyle style, Texture2D background, Color textColor) {
            GUIStyleState[] states = {
                style.normal, style.hover, style.active, style.focused,
                style.onNormal, style.onHover, style.onActive, style.onFocused };
            for (int i = 0; i < states.Length; i++) { GUIStyleState state = states[i]; state.background = background; state.textColor = textColor; }
        }

        private void EnsureStatsStyles() {
            if (statsWindowStyle != null) return;
            statsBackground = new Texture2D(1, 1); statsBackground.SetPixel(0, 0, new Color(0.06f, 0.1f, 0.075f)); statsBackground.Apply();
            statsWindowStyle = new GUIStyle(GUI.skin.window) { padding = new RectOffset(24, 24, 18, 20) };
            SetStatsStyleStates(statsWindowStyle, statsBackground, Color.white);
            statsTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, richText = false }; statsTitleStyle.normal.textColor = new Color(0.92f, 0.75f, 0.45f);
            statsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = false }; statsLabelStyle.normal.textColor = new Color(0.94f, 0.95f, 0.9f);
            statsMutedStyle = new GUIStyle(statsLabelStyle) { fontSize = 12 }; statsMutedStyle.normal.textColor = new Color(0.68f, 0.76f, 0.7f);
            statsButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, padding = new RectOffset(12, 12, 8, 8), richText = false };
        }

        private static string HumanStat(string s) { return Regex.Replace(s ?? "Unknown", "([a-z])([A-Z])", "$1 $2").Replace('_', ' '); }
        private static string Number(double n) { return n.ToString("N1"); }

        private void StatRow(string title, string value) {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, statsLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(value, statsLabelStyle, GUILayout.Width(230));
            GUILayout.EndHorizontal();
        }

        private void DrawLeaderboard() {
            GUILayout.Label("Collected world totals", statsLabelStyle);
            GUILayout.Label("Collected records; players may have different reporting time. Ties share a rank. Uncollected metrics are omitted. Deaths rank most first. Placements include terrain/plants; mining counts hits, not ore quantity.", statsMutedStyle);
            int nextPeriod = GUILayout.Toolbar(leaderboardPeriod, new[] { "Today", "Last 7 days", "All time" }, statsButtonStyle);
            if (nextPeriod != leaderboardPeriod) { leaderboardPeriod = nextPeriod; nextStatsRequest = 0f; RequestOwnStats(); GUIUtility.ExitGUI(); }
            int next = GUILayout.SelectionGrid(leaderboardMetric, Leaderboards.Labels, 4, statsButtonStyle);
            if (next != leaderboardMetric) { leaderboardMetric = next; nextStatsRequest = 0f; RequestOwnStats(); GUIUtility.ExitGUI(); }
            if (leaderboard == null || leaderboard.metric != Leaderboards.Keys[leaderboardMetric] || leaderboard.period != PeriodKeys[leaderboardPeriod])
                GUILayout.Label("Loading rankings...", statsMutedStyle);
            else {
                GUILayout.Label("Calendar days: " + leaderboard.timeZone + ". Available records since " + leaderboard.sinceUtc, statsMutedStyle);
                foreach (LeaderboardRow row in leaderboard.rows) StatRow("#" + row.rank + "  " + row.name + (row.you ? " (you)" : ""), Number(row.value));
                if (leaderboard.rows.Length == 0) GUILayout.Label("No collected records for this metric yet.", statsMutedStyle);
                if (leaderboard.omitted > 0) GUILayout.Label("Showing top 50 plus your rank; " + leaderboard.omitted + " other records omitted.", statsMutedStyle);
            }
        }

        private void DrawStatsWindow(int windowId) {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Viking Storyteller", statsTitleStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", statsButtonStyle, GUILayout.Width(80))) { CloseStats(); GUIUtility.ExitGUI(); }
            GUILayout.EndHorizontal();
            GUILayout.Label(statsView == null ? "Your server record" : statsView.playerName + " - Your server record", statsLabelStyle);
            GUILayout.Label(statsNotice, statsMutedStyle);
            GUILayout.Space(10);
            if ((leaderboard == null || !leaderboard.enabled) && statsTab > 2) statsTab = 0;
            string[] tabLabels = leaderboard != null && leaderboard.enabled ?
                new[] { "Combat", "Adventure", "Skills & condition", "Leaderboard" } :
                new[] { "Combat", "Adventure", "Skills & condition" };
            int newTab = GUILayout.Toolbar(statsTab, tabLabels, statsButtonStyle);
            if (newTab != statsTab) { statsTab = newTab; statsScroll = Vector2.zero; GUIUtility.ExitGUI(); }
            GUILayout.Space(10);
            statsScroll = GUILayout.BeginScrollView(statsScroll);
            if (statsTab == 3) DrawLeaderboard();
            else if (statsView == null) GUILayout.Label("Play on an updated collector to begin building your record. No data is different from zero.", statsMutedStyle);
            else if (statsTab == 0) {
                StatRow("Creature killing blows", statsView.kills.ToString("N0"));
                StatRow("Player deaths", statsView.deaths.ToString("N0"));
                StatRow("Creature assists", statsView.hasDamage || statsView.assists > 0 ? statsView.assists.ToString("N0") : "Not collected yet");
                StatRow("Player killing blows", statsView.playerKills.ToString("N0"));
                GUILayout.Space(12);
                StatRow("Damage dealt to creatures", statsView.hasDamage ? Number(statsView.damageToCreatures) + " HP" : "Not collected yet");
                StatRow("Damage dealt to players", statsView.hasDamage ? Number(statsView.damageToPlayers) + " HP" : "Not collected yet");
                StatRow("Damage taken", statsView.hasDamage ? Number(statsView.damageTaken) + " HP" : "Not collected yet");
                StatRow("Observed health gains", statsView.hasDamage ? Number(statsView.healthGained) + " HP" : "Not collected yet");
                if (statsView.legacyCreatureKills + statsView.legacyPlayerKills + statsView.legacyDeaths > 0) GUILayout.Label("Includes 0.1 history: " + statsView.legacyCreatureKills + " creature kills, " + statsView.legacyPlayerKills + " player kills and " + statsView.legacyDeaths + " deaths. Other stats cover newer collected observations.", statsMutedStyle);
                GUILayout.Space(14); GUILayout.Label("Killing blows and assists are separate. Damage is actual recorded HP loss; missing reporters can leave gaps. Health gains can include food and other effects.", statsMutedStyle);
            } else if (statsTab == 1) {
                if (statsView.lastWorkActivity != null) {
                    GUILayout.Label("Last work summary · " + HumanStat(statsView.lastWorkActivity) + (statsView.lastWorkPartial ? " (partial)" : ""), statsLabelStyle);
                    GUILayout.Label(statsView.lastWorkStartedUtc + " — " + statsView.lastWorkEndedUtc, statsMutedStyle);
                    if (!statsView.lastWorkReporter) GUILayout.Label("Detailed mining/woodcutting/crafting reporting unavailable for this window.", statsMutedStyle);
                    foreach (WorkSite site in statsView.lastWorkSites ?? new WorkSite[0]) StatRow(HumanStat(site.category) + " · " + HumanStat(site.name), Number(site.count) + " " + site.unit + " at X/Z " + site.x.ToString("F0") + ", " + site.z.ToString("F0"));
                    if (statsView.lastWorkOmittedSites > 0) GUILayout.Label(statsView.lastWorkOmittedSites + " additional work entries in server logs.", statsMutedStyle);
                    GUILayout.Space(12);
                }
                StatRow("Active time", statsView.hasActivity ? Number(statsView.activeSeconds / 60d) + " min" : "Not collected yet");
                StatRow("AFK time", statsView.hasActivity ? Number(statsView.afkSeconds / 60d) + " min" : "Not collected yet");
                StatRow("Unobserved / stalled time", statsView.hasActivity ? Number(statsView.unobservedSeconds / 60d) + " min" : "Not collected yet");
                StatRow("Pieces placed", statsView.hasActions ? statsView.piecesPlaced.ToString("N0") : "Not collected yet");
                StatRow("Emotes", statsView.hasActions ? statsView.emotes.ToString("N0") : "Not collected yet");
                GUILayout.Space(12);
                GUILayout.Label("Game-stat changes - separate, sometimes overlapping counters", statsMutedStyle);
                string nextSearch = GUILayout.TextField(statsSearch ?? "", 128);
                if (nextSearch != statsSearch) { statsSearch = nextSearch; GUIUtility.ExitGUI(); }
                foreach (DisplayMetric changed in statsView.metrics.Where(m => StatsView.Matches(m, statsSearch))) StatRow(HumanStat(changed.name) + " (" + changed.category + ", " + changed.operation + ")", "+" + Number(changed.increases) + (changed.decreases > 0 ? " / -" + Number(changed.decreases) : ""));
                if (statsView.metrics.Length == 0) GUILayout.Label("No native game-stat changes collected yet. Imported character history is not counted as new progress.", statsMutedStyle);
                if (statsView.omittedMetrics > 0) GUILayout.Label(statsView.omittedMetrics + " additional item counters are available in server logs.", statsMutedStyle);
            } else {
                // Skills and condition share the observed snapshot.
                PlayerSnapshot s = statsView.snapshot;
                if (s == null) GUILayout.Label("No player snapshot received yet. Snapshots normally arrive every 30 seconds.", statsMutedStyle);
                else {
                    GUILayout.Label("Last observed: " + statsView.snapshotUtc + " - sampled, not real-time", statsMutedStyle);
                    StatRow("Biome", HumanStat(s.biome)); StatRow("Health", Number(s.health) + " / " + Number(s.maxHealth));
                    StatRow("Stamina", Number(s.stamina) + " / " + Number(s.maxStamina)); StatRow("Eitr", Number(s.eitr) + " / " + Number(s.maxEitr));
                    StatRow("Armor", Number(s.armor)); StatRow("Carry weight", Number(s.carryWeight) + " / " + Number(s.maxCarryWeight));
                    StatRow("Comfort", s.comfort.ToString()); StatRow("Equipped weapon", s.weapon == null ? "None recorded" : s.weapon + " - quality " + s.weaponQuality);
                    if (statsView.equipment != null && statsView.equipment.integration == "active") {
                        GUILayout.Label("Equipped gear · " + statsView.equipmentUtc, statsMutedStyle);
                        foreach (EquipmentItem item in statsView.equipment.items) {
                            StatRow(HumanStat(item.prefab) + " · " + item.rarity, "Quality " + item.quality);
                            foreach (EnchantmentInfo effect in item.effects) StatRow("  " + HumanStat(effect.effect), Number(effect.value));
                        }
                    }
                    if (s.foods != null) foreach (FoodSnapshot food in s.foods) StatRow("Food - " + food.prefab, Number(food.remainingSeconds / 60d) + " min at sample");
                    GUILayout.Space(12); GUILayout.Label("Current observed skills - not levels earned this session", statsMutedStyle);
                    if (s.skills != null) foreach (SkillSnapshot skill in s.skills.OrderByDescending(p => p.level)) StatRow(HumanStat(skill.name), Number(skill.level));
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.Label(statsKey.Value.ToString() + " / Esc to close", statsMutedStyle);
            GUILayout.FlexibleSpace();
            GUI.enabled = Time.realtimeSinceStartup >= nextStatsRequest - 13f;
            if (GUILayout.Button("Refresh", statsButtonStyle, GUILayout.Width(100))) { nextStatsRequest = 0f; RequestOwnStats(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0, 0, statsRect.width - 110, 50));
        }

        private void WriteOutputGuide() {
            string[] eventKinds = {
                "player_death", "creature_death", "revenge", "avenged_by_teammate", "health_change", "activity",
                "afk_start", "afk_end", "emote", "piece_placed", "boat_removed", "structure_removed",
                "player_metrics", "player_snapshot", "biome_crossing", "session_started", "session_ended", "work_summary",
                "work_samples", "equipment_changed", "boss_summary", "loot_spawned", "item_acquired", "item_ledger" };
            string[] nativeStats = nativeStatNames.OrderBy(name => name).ToArray();
            string[] files = {
                "<world>-events.jsonl: readable story events and work summaries; rotates near 4 MiB; configurable age/size retention",
                "<world>-detail.jsonl: routine evidence including individual placements, health, metrics and snapshots; separate rotation and retention",
                "<world>-work.json: pending work-window checkpoint",
                "<world>-loot.json: bounded world-item origin correlation; not inventory state",
                "<world>-state.json: compact death/revenge correlation and deduplication",
                "<world>-stats.json: cumulative player stats, native metric deltas, latest snapshot/work summary, history.days/months/bosses",
                "<world>-ledger.json: verified lifetime stats checkpoint, separate from dated event history",
                "<world>-retention.json: retention settings, sizes and last cleanup result",
                "<world>-*.jsonl.gz: compressed retained history with original event IDs",
                "status.json: collector/protocol health and queue counts" };
            Atomic("schema-v5.json", new {
                schemaVersion = 5,
                generator = "RenraRel-VikingStoryteller-0.4.5",
                ids = "id is a stable unique event ID; world isolates world histories; collectorRun identifies one collector process lifetime",
                time = "observedUtc is the collector's UTC observation time. gameTime is the world's simulation clock, not wall-clock time.",
                links = "sourceEvent and relatedEvent link exact creature revenge to its creature and player deaths; session.id links reporting connection start/end.",
                snapshots = "snapshot is sampled current state. snapshotContext.baseline means no nearby same-connection comparison is valid. Skill changes are observed deltas, not proof of cause.",
                damage = "damage.contributions percentages divide recorded source HP loss by recorded total. healthContinuityGaps and outOfOrderReports warn of incomplete chronology. Killing blow remains attacker.",
                history = "stats.history contains bounded daily and consolidated monthly summaries plus the latest 64 boss summaries. Calendar day boundaries use history.timeZone. Period history imports retained raw logs once; do not add these aggregates to raw event counts.",
                healthAttribution = "health.attribution=observed_status_effect_source means the reporter observed a status application and preserved unambiguous source provenance. Mixed fire pools, unseen effects and ownership changes remain unassigned.",
                bossSummary = "boss_summary references its source creature_death. Damage shares cover the observed final encounter segment; related player deaths require evidence linking the exact boss entity. Do not count the summary as another kill.",
                activity = "activeSeconds, afkSeconds, unobservedSeconds are distinct. The default five-minute idle grace is active. Long client stalls are unknown; no AFK kicks.",
                metrics = "Each metrics.changes entry has group, name, operation, increases, decreases and observations. Counter categories overlap; never sum all counters into one score or import lifetime totals as new progress.",
                work = "work_summary groups ten-minute receipt windows, separate action-time sites and distinct 30-second evidence bins. Bins are not exact time spent; mining/woodcutting units are hits, not resources yielded. workContext links recent nearby work and does not prove the attack interrupted it. A 15-second work checkpoint allows partial recovery after restart. Missing workReporter is not idle.",
                eventKinds = eventKinds,
                nativeStats = nativeStats,
                itemLedger = "item_ledger describes observed quantities between player/container/world/consumed/produced endpoints. TidyChests quick deposit and committed BestAutoSort Add/Take batches and local chest resource consumption are optional adapters. FeedLikeGrandma automated removals explicitly omit a player actor. Consumed endpoints can name the recipe or plant. Actor is the requesting player, not necessarily the chest owner. A chest commit does not prove delivery or recipe use. These are retained transactions, not a complete inventory balance.",
                loot = "loot_spawned and item_acquired share loot.drop only when the exact world-item ID and metadata agree. loot.spawnEvent links creation evidence. origin distinguishes observed_creature_drop, observed_player_drop and unknown. Never infer a monster from proximity or equipping an item. Origins expire from the bounded correlation cache after 86400 simulation seconds, or earlier under capacity pressure.",
                credit = "Credit gathering and hauling alongside placements. Mining hits are not ore counts; pickups and deposits are not proof of extraction. Do not assign a finished structure's materials to a supplier without observed links. Unknown ownership/provenance stays unknown.",
                privacy = "Raw local logs contain platform account IDs, names and in-game locations. Do not publish them. Optional data_hub exports replace account identifiers with local opaque IDs.",
                limitations = "Owner reports are not anti-cheat proof. Missing reports, ownership changes, restarts and rate/retention limits can leave gaps. Missing data is not zero.",
                files = files });
            string readme = Path.Combine(directory, "README-v5.md");
            if (!File.Exists(readme)) File.WriteAllText(readme, "# Viking Storyteller local records\n\nStart with status.json for collector health, schema-v5.json for field meanings, and your numeric world's -stats.json for cumulative player records. The -events.jsonl files contain story events and work summaries. The -detail.jsonl files hold routine action evidence; -work.json checkpoints pending windows. Each line is one complete JSON event; search by event ID, kind, account/name, entity ID or UTC date. sourceEvent/relatedEvent link revenge to the exact source deaths.\n\nDo not edit files while the collector is running. Optional Python tools in the mod package produce a searchable HTML overview, per-player/day exports and a SQLite index. Those tools read these files without changing gameplay. Logs are bounded and can be incomplete; unknown is not zero. Raw records contain account IDs and gameplay locations. Do not upload them to Thunderstore.\n\nThe in-game stats window defaults to F8 and needs a 0.3+ collector and client. It shows your server record and optional shared leaderboards.\n");
        }
    }
}
