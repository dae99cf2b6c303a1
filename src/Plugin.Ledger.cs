/*
 * Builds an item ledger from inventory changes and turns those differences into validated story
 * events. Harmony hooks snapshot the affected inventories before a chest transaction, a
 * crafting-storage transfer or a trash action, then snapshot them again afterwards. The
 * differences are turned into LedgerChange arrays and queued in chunks on ledgerQueue. TickLedger
 * drains that queue each tick. On the server it records entries directly; on a client it sends
 * them through an RPC, which ReceiveLedger checks for token, rate and sequence. RecordLedger
 * applies an authority rule for each kind of report, removes duplicates, and writes an item_ledger
 * event. The ledgerScope field is shared between the hooks: begin hooks set it and end hooks
 * restore the previous value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using HarmonyLib;

namespace VikingStoryteller
{
    public partial class Plugin : BaseUnityPlugin
    {
        private readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc,Connection>();
        private readonly Dictionary<string, Cached> cache = new Dictionary<string,Cached>();
        private readonly Queue<DeathReport> outgoing = new Queue<DeathReport>();
        private readonly Queue<string> lines = new Queue<string>();
        private readonly HashSet<string> emitted = new HashSet<string>();
        private readonly Dictionary<string, Entity> roster = new Dictionary<string, Entity>();
        private readonly CheckpointWriter checkpointWriter = new CheckpointWriter();
        private readonly string collectorRun = Guid.NewGuid().ToString("N");
	        private readonly Queue<HealthReport> healthQueue = new Queue<HealthReport>();
        private readonly Queue<ActionReport> actionQueue = new Queue<ActionReport>();
        private readonly Dictionary<Character, HitData> damageContext = new Dictionary<Character, HitData>();
        private readonly ActivityClock activityClock = new ActivityClock();
        private readonly MetricBuffer metricBuffer = new MetricBuffer();
        private readonly Dictionary<string, FieldInfo> rawStatFields = new Dictionary<string, FieldInfo>();
        private readonly HashSet<string> nativeStatNames = new HashSet<string>(Enum.GetNames(typeof(PlayerStatType)).Where(delegate(string name) { return name != "EnemyDamageTaken"; }));
        private readonly EpicLootAdapter epicAdapter = new EpicLootAdapter();
        private int leaderboardPeriod = 2;
        private string statsNotice = "Waiting for the server...";
        private string statsSearch = "";
        private readonly WorkBuffer workBuffer = new WorkBuffer();
        private readonly Queue<string> detailLines = new Queue<string>();
        private readonly Dictionary<Character, int> capacityContext = new Dictionary<Character,int>();
        private readonly List<StoryEvent> recentHistoryDeaths = new List<StoryEvent>();
        private readonly Dictionary<Character, HitData> dotHitContext = new Dictionary<Character,HitData>();
        private readonly Dictionary<StatusEffect, DotSource> dotSources = new Dictionary<StatusEffect,DotSource>();
        private readonly Dictionary<Character, DotTick> dotTicks = new Dictionary<Character,DotTick>();
        private readonly Dictionary<Character, LethalDot> lethalDots = new Dictionary<Character,LethalDot>();
        private readonly Queue<LootReport> lootQueue = new Queue<LootReport>();
        /// <summary>
        /// Last envelope sequence accepted from each client connection, used by ReceiveLedger to
        /// reject any envelope that is not strictly newer.
        /// </summary>
        private readonly Dictionary<ZRpc, long> lootSequences = new Dictionary<ZRpc,long>();
        /// <summary>
        /// Per-connection window start time (realtimeSinceStartup) and the count of loot messages
        /// received within that window.
        /// </summary>
        private readonly Dictionary<ZRpc, Tuple<float, int>> lootRates = new Dictionary<ZRpc,Tuple<float,int>>();
        private readonly Dictionary<string, Tuple<float, long>> destroyedLootOwners = new Dictionary<string,Tuple<float,long>>();
	        private string tidyLedger = "absent";
	        private string bestLedger = "absent";
	        private readonly Dictionary<Inventory, Container> ledgerContainers = new Dictionary<Inventory,Container>();
	        private readonly Queue<LedgerReport> ledgerQueue = new Queue<LedgerReport>();
	        private readonly Dictionary<ZRpc, long> ledgerSequences = new Dictionary<ZRpc,long>();
	        /// <summary>
	        /// Per-connection ledger rate window: the time the window started and how many ledger
	        /// RPCs arrived since then.
	        /// </summary>
	        private readonly Dictionary<ZRpc, Tuple<float, int>> ledgerRates = new Dictionary<ZRpc,Tuple<float,int>>();
	        /// <summary>
	        /// Dedup keys of recorded ledger entries mapped to their game time; the oldest keys are
	        /// trimmed once the table exceeds 8192 entries.
	        /// </summary>
	        private readonly Dictionary<string, double> ledgerSeen = new Dictionary<string,double>();
	        private int lastLedgerFrame = -1;
	        /// <summary>
	        /// State carried from a prefix hook to its matching end hook: the inventories involved,
	        /// their before-snapshots, the places written into reports, and the scope that was
	        /// active before this one, which gets restored afterwards.
	        /// </summary>
	        private class LedgerScope {
	            public Inventory fromInv; public Inventory toInv; public LedgerPlace from; public LedgerPlace to; public string player;
	            public string operation;
	            public bool automated; public bool serverObserved;
	            public long actorPeer;
	            public bool ownerTransaction, committed;
	            public ZDO serverChest; public int serverWidth, serverHeight;
	            public string integration; public string transaction;
	            public LedgerScope previous;
	            public Dictionary<string, LedgerStack> beforeFrom;
	            public Dictionary<string, LedgerStack> beforeTo;
	        }
	        private string craftingStorageLedger = "absent";
	        /// <summary>
	        /// Keyed weakly on the plan objects returned by the material planner, so an entry
	        /// disappears with its plan even if EndCraftingStorage never removes it.
	        /// </summary>
	        private readonly ConditionalWeakTable<object, StoragePurpose> storagePurposes = new ConditionalWeakTable<object,StoragePurpose>();
	        private class StoragePurpose { public string operation; }
	        /// <summary>
	        /// Per-call state passed from BeginCraftingStorage to EndCraftingStorage; batch is the
	        /// plan object and is also the key into storagePurposes.
	        /// </summary>
	        private class CraftingStorageObservation {
	            public Inventory bag; public Inventory chest; public Player player;
	            public LedgerPlace playerPlace; public LedgerPlace chestPlace;
	            public Dictionary<string, LedgerStack> bagBefore;
	            public Dictionary<string, LedgerStack> chestBefore;
	            public string operation; public string transaction; public object batch;
	        }
        /// <summary>
        /// Runs as the end hook of a transfer, including as a Harmony finalizer for the trash hook,
        /// so __exception is set when the original method threw. It first restores the outer scope.
        /// If the call failed, it counts the observation as dropped instead of recording a partial
        /// change.
        /// </summary>
        private static void EndLedgerScope(LedgerScope __state, Exception __exception) {
            Plugin p = Instance; if (p != null && __state != null) { p.ledgerScope = __state.previous; if (__exception != null) p.ledgerDropped++; else
            try { LedgerScope s = __state; var fromAfter = p.LedgerSnapshot(s.fromInv); if (s.toInv != null) {
                var toAfter = p.LedgerSnapshot(s.toInv);
                p.QueueLedger(s, s.from, s.to, LedgerRules.Moved(s.beforeFrom, fromAfter, s.beforeTo, toAfter));
                p.QueueLedger(s, s.to, s.from, LedgerRules.Moved(s.beforeTo, toAfter, s.beforeFrom, fromAfter));
            } else { p.QueueLedger(s, s.from, s.to, LedgerRules.Losses(s.beforeFrom, fromAfter));
                // For crafting, Losses is called with after and before swapped, which yields the
                // items that increased in the inventory. These are booked as coming from a
                // synthetic "produced" place.
                if (s.operation == "crafting") p.QueueLedger(s, new LedgerPlace { kind = "produced" }, s.from, LedgerRules.Losses(fromAfter, s.beforeFrom));
            } } catch { p.ledgerDropped++; } } }
        /// <summary>
        /// Prefix for a chest transaction. It only opens a scope when none is active, so a nested
        /// call is not double-counted, and only for the four Add/Take operations on a container
        /// with a network owner.
        /// </summary>
        private static void EnterBestTransaction(object __0, object __1, out LedgerScope __state) {
            __state = null; Plugin p = Instance;
            if (p == null || !p.ObserveLedger() || p.ledgerScope != null) return;
            try {
                var container = LedgerMember(__1, "Container") as Container;
                if (container == null || OwnedObject(container) == null) return;
                LedgerContainerAwake(container);
                var call = LedgerMember(__1, "Call"); string op = Convert.ToString(LedgerMember(call, "Op"));
                if (op != "Add" && op != "AddBatch" && op != "Take" && op != "TakeBatch") return;
                // Resolves the sender peer to a roster entity by its owner id. If that fails, the
                // local player is used when the sender is this session.
                long actor = Convert.ToInt64(LedgerMember(__1, "Sender")); Entity sender = p.roster.Values.FirstOrDefault(e => e.owner == actor);
                if (sender == null && Player.m_localPlayer != null && actor == ZDOMan.GetSessionID()) sender = p.Lookup(ObjectId(Player.m_localPlayer));
                if (sender == null) return;
                Inventory inv = container.GetInventory();
	                // The chest is always the from place. The Add operations are labelled
	                // chest_deposit and the Take operations chest_withdrawal. ownerTransaction
	                // makes QueueLedger copy actorPeer into the reports.
	                __state = new LedgerScope { fromInv = inv, from = p.InventoryPlace(inv), to = new LedgerPlace { kind = "player", id = sender.id }, player = sender.id, actorPeer = actor, beforeFrom = p.LedgerSnapshot(inv), operation = op.StartsWith("Add") ? "chest_deposit" : "chest_withdrawal", integration = "BestAutoSort", transaction = Convert.ToString(LedgerMember(__1, "TxId")), ownerTransaction = true }; p.ledgerScope = __state;
            } catch { p.ledgerDropped++; }
        }
        /// <summary>
        /// Queues entries only when the result's Status is 0 or 1; any other status returns without
        /// recording. Losses(after, before) gives the items that increased in the chest, booked
        /// from player to chest.
        /// </summary>
        private static void AfterBestTransaction(object __result, LedgerScope __state) {
            Plugin p = Instance; if (p == null || __state == null) return;
            try { int status = Convert.ToInt32(LedgerMember(__result, "Status")); if (status != 0 && status != 1) return;
                var after = p.LedgerSnapshot(__state.fromInv);
                p.QueueLedger(__state, __state.from, __state.to, LedgerRules.Losses(__state.beforeFrom, after));
                p.QueueLedger(__state, __state.to, __state.from, LedgerRules.Losses(after, __state.beforeFrom));
            } catch { p.ledgerDropped++; }
        }
        /// <summary>
        /// Clears the scope to null rather than restoring previous. This works because
        /// EnterBestTransaction only opens a scope when ledgerScope was already null.
        /// </summary>
        private static void ClearBestTransaction(LedgerScope __state) { if (Instance != null && __state != null) Instance.ledgerScope = null; }
        /// <summary>
        /// Splits changes into reports of at most 64 items each. For example, 130 changes give
        /// three reports of 64, 64 and 2 items. An empty array produces no report.
        /// </summary>
        private void QueueLedger(LedgerScope s, LedgerPlace from, LedgerPlace to, LedgerChange[] changes) {
            for (int start = 0; start < changes.Length; start += 64) {
	                var report = new LedgerReport { id = Guid.NewGuid().ToString(), player = s.player, automated = s.automated, serverObserved = s.serverObserved, actorPeer = s.ownerTransaction ? s.actorPeer : 0L, from = from, to = to, items = changes.Skip(start).Take(64).ToArray(),
	                    operation = s.operation, integration = s.integration, transaction = s.transaction, gameTime = ZNet.instance.GetTimeSeconds() };
                // Each chunk is dropped, not queued, when 256 reports are already waiting or when
                // it fails LedgerRules.Valid. Other chunks of the same change may still be queued.
                if (ledgerQueue.Count >= 256 || !LedgerRules.Valid(report, report.gameTime)) ledgerDropped++; else ledgerQueue.Enqueue(report);
            }
        }
		        private void TickLedger() {
	            if (!ObserveLedger()) return;
            // Sends at most 16 reports per tick. A host records them directly under its own
            // session id with the reporter "local-host". A client without an accepted server
            // leaves nothing in the queue, because each report is dequeued before the branch.
            for (int i = 0; i < 16 && ledgerQueue.Count > 0; i++) { var r = ledgerQueue.Dequeue();
                if (Server()) RecordLedger(r, ZDOMan.GetSessionID(), "local-host");
                else if (acceptedServer != null) acceptedServer.Invoke(LedgerRpc, new object[] { JsonConvert.SerializeObject(new LedgerEnvelope { world=world, token=token, sequence=++ledgerSequence, report=r }) }); }
        }
        private void ReceiveLedger(ZRpc rpc, string json) {
            try {
                ZNetPeer peer = Peer(rpc);
                // Rejects the call unless this is the server with collection and ledger enabled
                // and the connection has a token and protocol version 5 or higher. Payloads longer
                // than 98304 characters are also rejected.
                if (!Server() || !collect.Value || !ledgerEnabled.Value || peer == null || !connections.TryGetValue(rpc, out Connection link) || link.version < 5 || link.token == null || json == null || json.Length > 98304) { rejected++; return; }
                Tuple<float, int> rate; ledgerRates.TryGetValue(rpc, out rate); float now = Time.realtimeSinceStartup;
                // Starts a new 10-second window when none exists or the old one has expired, and
                // counts this call. The count checked on the next line is the value before this
                // call. So calls 1 to 256 in a window pass, and the 257th sees 256 and is
                // rejected.
                if (rate == null || now - rate.Item1 >= 10f) rate = Tuple.Create(now, 0); ledgerRates[rpc] = Tuple.Create(rate.Item1, rate.Item2 + 1);
                if (rate.Item2 >= 256) { rejected++; return; }
                // Turns off type-name handling and limits nesting depth, so the client JSON can
                // only fill the plain LedgerEnvelope shape.
                var envelope = JsonConvert.DeserializeObject<LedgerEnvelope>(json, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 12 });
                ledgerSequences.TryGetValue(rpc, out long last);
                // The sequence must be greater than the last accepted one for this connection, so
                // a replayed or reordered envelope is rejected. A missing entry reads as 0, which
                // means the first sequence must be at least 1.
                if (envelope == null || envelope.world != world || envelope.token != link.token || envelope.sequence <= last || !LedgerRules.Valid(envelope.report, ZNet.instance.GetTimeSeconds())) { rejected++; return; }
	                ledgerSequences[rpc] = envelope.sequence; RecordLedger(envelope.report, peer.m_uid, peer.m_socket.GetHostName());
            } catch { rejected++; }
        }
	        private void RecordLedger(LedgerReport r, long owner, string reporter) {
	            // Validated again because host-local reports reach this method without passing
	            // through ReceiveLedger.
	            if (!LedgerRules.Valid(r, ZNet.instance.GetTimeSeconds())) { rejected++; return; }
	            Entity actor = Lookup(r.player);
            // Reports that are not automated must name a known entity that is a player. Automated
            // reports may have no actor.
            if (!r.automated && actor == null || !r.automated && !actor.player) { rejected++; return; }
	            ZDO chest;
            if (r.automated) {
                chest = LootZdo(r.from.id);
                // Automated reports are accepted only from the chest's current owner, only for the
                // two feeder operations on a container source, and only without an actor peer.
                if (r.integration != "FeedLikeGrandma" || (r.operation != "auto_feed_drop" && r.operation != "auto_feed_removal") || r.from.kind != "container" || chest == null || chest.GetOwner() != owner || r.actorPeer != 0) { rejected++; return; }
            } else if (r.serverObserved) {
                LedgerPlace box = r.from.kind == "container" ? r.from : r.to.kind == "container" ? r.to : null;
                chest = box == null ? null : LootZdo(box.id);
                // Server-observed reports must come from the host itself. The named actor must be
                // the transaction sender, and the chest must be unowned or owned by the host.
                if (!Server() || reporter != "local-host" || owner != ZDOMan.GetSessionID() || r.integration != "BestAutoSort" || r.actorPeer != actor.owner || chest == null || (chest.GetOwner() != 0 && chest.GetOwner() != owner)) { rejected++; return; }
            } else if (r.actorPeer == 0) {
                // Ordinary client reports must come from the peer and account that own the
                // reporting player.
                if (actor.owner != owner || actor.account != reporter) { rejected++; return; }
            } else {
                LedgerPlace box = r.from.kind == "container" ? r.from : r.to.kind == "container" ? r.to : null;
                chest = box == null ? null : LootZdo(box.id);
                // A report relayed by a chest owner must name the player whose owner matches the
                // transaction's actor peer, and the chest must belong to the reporter.
                if (r.integration != "BestAutoSort" || actor.owner != r.actorPeer || chest == null || chest.GetOwner() != owner) { rejected++; return; }
            }
            // When a transaction id is present, the key is built from the content rather than the
            // random report id. The same transaction chunk reported twice is then recorded only
            // once.
            var key = r.id; if (r.transaction != null) key = r.integration + ":" + r.player + ":" + r.transaction + ":" + r.from.id + ":" + r.to.id + ":" + string.Join(",", r.items.Select(changed => changed.fingerprint + ":" + changed.quantity));
            if (ledgerSeen.ContainsKey(key)) return; ledgerSeen[key] = r.gameTime;
            if (lootModel != null && r.operation == "player_drop") lootModel.PlayerDrop(r, actor);
            // Trims the oldest keys by game time back down to 8192. For example, at 8193 entries
            // exactly one key, the oldest, is removed.
            if (ledgerSeen.Count > 8192) foreach (var oldKey in ledgerSeen.OrderBy(e => e.Value).Take(ledgerSeen.Count - 8192).Select(e => e.Key).ToArray()) ledgerSeen.Remove(oldKey);
            // The evidence text states which of the four acceptance rules above admitted the
            // report.
            WriteEvent(new StoryEvent { id=r.id, world=world, kind="item_ledger", observedUtc=DateTime.UtcNow.ToString("o"), gameTime=r.gameTime, victim=actor, ledger=r, reporter=reporter, evidence=r.serverObserved ? "Server observed persisted BestAutoSort chest change after a successful commit; actor resolved from transaction sender; not proof of recipient delivery." : (r.automated ? "Chest owner observed automatic feeder removal; no player actor claimed." : (r.actorPeer == 0 ? "Client-observed before/after inventory transfer or consumption; authenticated actor; not proof of durable remote storage." : "Chest owner observed committed BestAutoSort inventory change; actor resolved from transaction sender; not proof of recipient delivery.")) });
            ledgerAccepted++;
        }
        /// <summary>
        /// Clears all per-session ledger state, including the outgoing sequence, so that a new
        /// session starts its own sequence numbers.
        /// </summary>
        private void ResetLedger() { ledgerScope = null; lastLedgerPiece = null; lastLedgerFrame = -1; ledgerQueue.Clear(); ledgerSequences.Clear(); ledgerRates.Clear(); ledgerSeen.Clear(); ledgerSequence = 0; }
	        private void SetupCraftingStorageAdapter(System.Reflection.Assembly assembly) {
	            // Returns with the state still "absent" when the assembly lacks the expected type.
	            // From here on, any failed check leaves the state as "unsupported".
	            Type native = assembly.GetType("VikingCraftingQuickDeposit.NativeTransfer"); if (native == null) return;
	            craftingStorageLedger = "unsupported";
	            // Hooks are only installed for the plugin versions listed here, checked by exact
	            // string match.
	            PluginInfo craft; if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("NorthwindMods.VikingCraftingAndQuickDeposit", out craft) || (craft.Metadata.Version.ToString() != "0.0.1" && craft.Metadata.Version.ToString() != "0.0.2" && craft.Metadata.Version.ToString() != "0.0.3" && craft.Metadata.Version.ToString() != "0.0.4" && craft.Metadata.Version.ToString() != "0.0.5")) return;
	            MethodInfo execute = AccessTools.Method(native, "Execute"); Type material = assembly.GetType("VikingCraftingQuickDeposit.MaterialPull"); MethodInfo materialPlan = material == null ? null : AccessTools.Method(material, "Plan");
	            // Plan is expected to take five parameters on the last listed version and four on
	            // the earlier ones. Any signature mismatch leaves the adapter unpatched.
	            if (execute == null || execute.GetParameters().Length != 4 || execute.ReturnType.FullName != "VikingCraftingQuickDeposit.NativeTransferResult" || materialPlan == null || materialPlan.GetParameters().Length != (craft.Metadata.Version.ToString() == "0.0.5" ? 5 : 4)) return;
	            ledgerHarmony.Patch(materialPlan, null, new HarmonyMethod(typeof(Plugin), "RememberStoragePurpose"));
	            ledgerHarmony.Patch(execute, new HarmonyMethod(typeof(Plugin), "BeginCraftingStorage"), new HarmonyMethod(typeof(Plugin), "EndCraftingStorage"));
	            Type host = assembly.GetType("VikingCraftingQuickDeposit.Plugin"); MethodInfo trash = host == null ? null : AccessTools.Method(host, "ExecuteTrash", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });
	            // The trash hook reuses EndLedgerScope as a finalizer, so the scope is restored
	            // even when the trash method throws.
	            if (trash != null && trash.ReturnType == typeof(bool)) ledgerHarmony.Patch(trash, new HarmonyMethod(typeof(Plugin), "BeginCraftingTrash"), null, null, new HarmonyMethod(typeof(Plugin), "EndLedgerScope"));
	            craftingStorageLedger = "active"; Logger.LogInfo("Viking Crafting & Quick Deposit 0.0.1 / 0.0.2 / 0.0.3 / 0.0.4 / 0.0.5 ledger observer active.");
	        }
	        private static void RememberStoragePurpose(bool __3, object __result) { Plugin p = Instance; if (p == null || __result == null) return;
	            // ConditionalWeakTable.Add throws if the key is already present, so any earlier
	            // entry is removed first. The fourth Plan argument selects building_pull or
	            // crafting_pull.
	            try { p.storagePurposes.Remove(__result); p.storagePurposes.Add(__result, new StoragePurpose { operation = __3 ? "building_pull" : "crafting_pull" }); } catch { p.ledgerDropped++; } }
	        private static void BeginCraftingTrash(Inventory __0, out LedgerScope __state) {
	            // Only trash actions that target the local player's own inventory are observed.
	            __state = null; Plugin p = Instance; if (p == null || Player.m_localPlayer == null || __0 != Player.m_localPlayer.GetInventory()) return;
	            try { __state = p.BeginConsume("item_trash", "consumed"); if (__state != null) { __state.integration = CraftingStorageIntegration; __state.to.name = "inventory_trash"; } }
	            catch { p.ledgerDropped++; } }
	        /// <summary>
	        /// Returns null unless the inventory belongs to a known container with a valid network
	        /// view. Callers treat null as a reason to skip the observation.
	        /// </summary>
	        private LedgerPlace CraftingStoragePlace(Inventory inventory) {
	            Container container; if (!ledgerContainers.TryGetValue(inventory, out container) || container == null) return null;
	            var nv = LedgerMember(container, "m_nview") as ZNetView; if (nv == null || !nv.IsValid()) return null;
	            Vector3 position = container.transform.position; var path = new List<string>();
	            // Walks from the container's transform up to, but not including, the network
	            // view's transform, recording name#siblingIndex at each level. After reversing,
	            // the path runs top-down, for example "Lid#2". If the container sits on the view's
	            // object, the path is empty and slot is null.
	            for (Transform t = container.transform; t != null && t != nv.transform; t = t.parent) path.Add(t.name + "#" + t.GetSiblingIndex());
	            path.Reverse(); return new LedgerPlace { kind="container", id=nv.GetZDO().m_uid.ToString(), name=Clean(Utils.GetPrefabName(nv.gameObject)), slot=path.Count==0?null:Clean(string.Join("/", path.ToArray())), x=position.x,y=position.y,z=position.z };
	        }
	        private static void BeginCraftingStorage(object __0, object __1, out CraftingStorageObservation __state) {
	            __state = null; Plugin p = Instance;
	            if (p == null || !p.ObserveLedger() || Player.m_localPlayer == null || __0 == null || !(__1 is System.Collections.IEnumerable source)) return;
	            // Takes three items so that exactly two selections can be confirmed without
	            // enumerating the whole source.
	            try { var selected = source.Cast<object>().Take(3).ToArray();
	                if (selected.Length != 2) return;
	                Inventory[] inventories = selected.Select(selection => LedgerMember(selection, "Inventory") as Inventory).ToArray();
	                var player = Player.m_localPlayer; Inventory bag = player.GetInventory();
                // Exactly one of the two inventories must differ from the player's bag. A pair of
                // two bags, or of two chests, is skipped.
                if (inventories.Any(inv => inv == null) || inventories.Count(inv => inv != bag) != 1) return;
                Inventory chest = inventories.Single(inv => inv != bag);
                var chestPlace = p.CraftingStoragePlace(chest); if (chestPlace == null) return;
                p.storagePurposes.TryGetValue(__0, out StoragePurpose purpose);
                string caller = LedgerMember(__0, "Purpose") as string;
                // These caller purposes override the operation remembered from Plan.
                if (caller == "refuel_pull" || caller == "auto_refuel_pull" || caller == "shared_chest_move" || caller == "shared_chest_sort" || caller == "shared_chest_take_all" || caller == "shared_chest_stack_all") purpose = new StoragePurpose { operation = caller };
                __state = new CraftingStorageObservation { bag = bag, chest = chest, player = player, playerPlace = p.InventoryPlace(bag), chestPlace = chestPlace, bagBefore = p.LedgerSnapshot(bag), chestBefore = p.LedgerSnapshot(chest), operation = purpose == null ? null : purpose.operation, transaction = Guid.NewGuid().ToString("D"), batch = __0 };
	            } catch { p.ledgerDropped++; }
	        }
	        private static void EndCraftingStorage(object __result, CraftingStorageObservation __state) {
	            Plugin p = Instance; if (p == null || __state == null) return;
	            try {
	                // Records only a committed transfer that needs no recovery, and only while
	                // observation is on and the same local player is present.
	                if (__result == null || !object.Equals(LedgerMember(__result, "Committed"), true) || object.Equals(LedgerMember(__result, "NeedsRecovery"), true) || !p.ObserveLedger() || __state.player != Player.m_localPlayer) return;
	                var bagAfter = p.LedgerSnapshot(__state.bag);
	                var chestAfter = p.LedgerSnapshot(__state.chest);
	                LedgerChange[] deposit = LedgerRules.Moved(__state.bagBefore, bagAfter, __state.chestBefore, chestAfter);
	                LedgerChange[] withdrawal = LedgerRules.Moved(__state.chestBefore, chestAfter, __state.bagBefore, bagAfter);
	                var sharedChest = __state.operation != null && __state.operation.StartsWith("shared_chest_", StringComparison.Ordinal);
	                int expected = Convert.ToInt32(LedgerMember(__result, "Items"));
	                if (sharedChest) {
	                    if (!(LedgerMember(__state.batch, "Lines") is System.Collections.IEnumerable lines)) { p.ledgerDropped++; return; }
	                    // For shared-chest operations, the expected total is the sum of Count over
	                    // the batch lines whose Action equals 1, instead of the result's Items
	                    // value.
	                    expected = lines.Cast<object>().Where(line => (int)LedgerMember(line, "Action") == 1).Sum(line => (int)LedgerMember(line, "Count"));
	                }
	                // The observed deposit and withdrawal totals must equal the expected count, or
	                // the whole transfer is dropped. For example, an expected 10 passes with a
	                // deposit of 6 and a withdrawal of 4, but fails with 6 and 3.
	                if (deposit.Sum(changed => changed.quantity) + withdrawal.Sum(changed => changed.quantity) != expected) { p.ledgerDropped++; return; }
	                var scope = new LedgerScope { player = __state.playerPlace.id, integration = CraftingStorageIntegration, transaction = __state.transaction };
	                scope.operation = sharedChest ? "shared_chest_deposit" : "quick_deposit";
	                p.QueueLedger(scope, __state.playerPlace, __state.chestPlace, deposit);
	                // Reuses the scope with a changed operation. QueueLedger has already copied
	                // the earlier operation into the deposit reports. Withdrawals default to
	                // "restock" when no purpose is known.
	                scope.operation = __state.operation ?? "restock"; p.QueueLedger(scope, __state.chestPlace, __state.playerPlace, withdrawal);
	            } catch { p.ledgerDropped++; } finally { p.storagePurposes.Remove(__state.batch); }
	        }
	        private bool IsAcceptedServerPeer(ZNetPeer p) { return p.m_rpc == acceptedServer; }
        private static string CacheKey(KeyValuePair<string, Cached> p) { return p.Key; }
        /// <summary>
        /// Protocol version 5 is the minimum that ReceiveLedger accepts for ledger RPCs.
        /// </summary>
        private static bool SupportsLedger(Connection c) { return c.token != null && c.version >= 5; }
        private static bool HasToken(Connection c) { return c.token != null; }
        private static bool SupportsVersion2(Connection c) { return c.token != null && c.version >= 2; }
	        private static bool SupportsVersion3(Connection c) { return c.token != null && c.version >= 3; }
	        private static bool SupportsVersion4(Connection c) { return c.token != null && c.version >= 4; }
	        private static bool HasSkillInfo(Skills.Skill k) { return k.m_info != null; }
    }
}
