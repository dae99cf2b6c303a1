/*
 * Records item movements between the local player, containers, crafting and the world by wrapping
 * game methods and optional mod methods with Harmony hooks. Start scans the loaded assemblies and
 * patches TidyChests, FeedLikeGrandma and BestAutoSort methods when their types are present,
 * setting tidyLedger and bestLedger to "active" or "unsupported". Each prefix opens a LedgerScope
 * holding before-snapshots and stores it in Harmony's __state and in the shared ledgerScope field,
 * which stops another top-level scope from opening until the finalizer closes it. BestAutoSort
 * scopes can nest and link back through previous. Inventories are named and placed through a map
 * from inventory to Container that fills as containers wake. Exceptions inside hooks are swallowed
 * and counted in ledgerDropped.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Logging;
using System.Text;
using System.Linq;
using BepInEx.Bootstrap;
using System.Security.Cryptography;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;

namespace VikingStoryteller
{
  public partial class Plugin : BaseUnityPlugin
  {
    /// <summary>
    /// The try sits inside the loop, so an exception stops only the remaining checks for that one
    /// assembly, logs a warning, and the scan goes on with the next assembly.
    /// </summary>
    private void Start()
    {
      if (!ledgerHooksReady) return;
      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        try
        {
          SetupCraftingStorageAdapter(assembly);
          var stasher = assembly.GetType("TidyChests.Stash.Stasher");
          if (stasher != null)
          {
            // The status is set to "unsupported" as soon as the type exists and becomes "active"
            // only once the patch is applied, so a renamed method shows up in the status.
            tidyLedger = "unsupported";
            // The method is matched by an ordinal name prefix, not an exact name, and the first
            // match is patched.
            var request = stasher.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
              .FirstOrDefault(m => m.Name.StartsWith("<RequestStashAll>", StringComparison.Ordinal));
            if (request != null)
            {
              // The finalizer runs whether or not the patched method throws, so the scope opened
              // by the prefix is always closed.
              ledgerHarmony.Patch(request,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterTidyTransfer)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndLedgerScope)));
              tidyLedger = "active";
            }
          }
          var restocker = assembly.GetType("TidyChests.Restock.Restocker");
          if (restocker != null)
          {
            // The overload is picked by its exact parameter list; if the signature changes the
            // lookup returns null and the method is left unpatched without any status change.
            var take = AccessTools.Method(restocker, "Take",
              new Type[]{typeof(Inventory),typeof(ItemDrop.ItemData),typeof(Inventory),typeof(int),typeof(Vector2i)});
            if (take != null)
              ledgerHarmony.Patch(take,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterTidyRestock)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndLedgerScope)));
          }
          var autoFeed = assembly.GetType("FeedLikeGrandma.FeedAutoFeedSystem");
          if (autoFeed != null)
          {
            // EndFeederLedger reads this method's bool result to decide how the removal is
            // recorded.
            var remove = AccessTools.Method(autoFeed, "TryRemoveAndDrop");
            if (remove != null)
              ledgerHarmony.Patch(remove,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterFeederLedger)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndFeederLedger)));
          }
          var bestChest = assembly.GetType("BestAutoSort.Tx.ChestTxService");
          if (bestChest != null)
          {
            bestLedger = "unsupported";
            var apply = AccessTools.Method(bestChest, "ApplyJob");
            // The parameter count guards against a changed signature: with any other count nothing
            // is patched and the status stays "unsupported".
            if (apply != null && apply.GetParameters().Length == 2)
            {
              // The scope is opened before ApplyJob, handled after a normal return, and cleared by
              // the finalizer in every case.
              ledgerHarmony.Patch(apply,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterBestTransaction)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterBestTransaction)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(ClearBestTransaction)));
              bestLedger = "active";
            }
          }
          var bestServer = assembly.GetType("BestAutoSort.Tx.ServerChestManager");
          if (bestServer != null)
          {
            // The chest service's result is kept, so "active" means every part found was patched
            // and a changed signature in either part shows up in the status.
            string chestLedger = bestLedger;
            bestLedger = "unsupported";
            var process = AccessTools.Method(bestServer, "ProcessRequest");
            var commit = AccessTools.Method(bestServer, "CommitResult");
            // Both server methods must exist with exactly 9 and 5 parameters. For example, if the
            // chest service was patched and both checks pass, the status becomes "active". If the
            // chest service was "unsupported", the status stays "unsupported" even though the
            // server methods are patched.
            if (process != null && process.GetParameters().Length == 9 && commit != null && commit.GetParameters().Length == 5)
            {
              ledgerHarmony.Patch(process,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterBestServerTransaction)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndBestServerTransaction)));
              ledgerHarmony.Patch(commit,
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterBestServerCommit)));
              if (chestLedger != "unsupported") bestLedger = "active";
            }
          }
          var bestResources = assembly.GetType("BestAutoSort.Runtime.NearbyResourceService");
          if (bestResources != null)
          {
            // The requirement entry point opens the scope first and closes it
            // last, so the per-inventory removals below nest inside it.
            var consume = AccessTools.Method(bestResources, "ConsumeRequirements");
            // Only the overload taking (Inventory, string, int, int, Container) is used; the
            // Container argument lets the nested scope name the chest.
            var removeFromInventory = AccessTools.Method(bestResources, "RemoveFromInventory",
              new Type[]{typeof(Inventory),typeof(string),typeof(int),typeof(int),typeof(Container)});
            if (consume != null && removeFromInventory != null)
            {
              ledgerHarmony.Patch(consume,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterBestResources)){priority = Priority.First},
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndLedgerScope)){priority = Priority.Last});
              ledgerHarmony.Patch(removeFromInventory,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterBestChestConsumption)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(EndLedgerScope)));
            }
            else Logger.LogWarning("BestAutoSort direct resource consumption adapter unavailable.");
          }
        }
        catch (Exception e){Logger.LogWarning("Optional ledger adapter unavailable: "+e.Message);}
    }

    /// <summary>
    /// All conditions must hold. On a client the ledger is observed only when serverLoot is set.
    /// </summary>
    private bool ObserveLedger()
    {
      return ledgerHooksReady && ledgerEnabled.Value && Observing() && (Server() || serverLoot);
    }

    /// <summary>
    /// Maps each woken container's inventory to its Container so InventoryPlace can name and place
    /// it. When the map is full and nothing is dead, the new entry is not added, and an existing
    /// key is not refreshed either. Example: at 2048 entries with 10 destroyed, pruning leaves 2038
    /// and the new one makes 2039.
    /// </summary>
    private static void LedgerContainerAwake(Container __instance)
    {
      var p = Instance; if (p == null) return;
      try
      {
        var inv = __instance.GetInventory();
        if (inv != null)
        {
          // The dictionary is hard-capped; when it is full, containers whose
          // Unity object is gone are dropped before a new one is added.
          if (p.ledgerContainers.Count >= 2048)
            foreach (var inventory in p.ledgerContainers.Where(kv =>
            {
              // The cast to UnityEngine.Object uses Unity's overloaded equality, so a destroyed
              // container compares equal to null here even though the reference is still held.
              var host = kv.Value as UnityEngine.Object; return host == null || !host;
            }).Select(kv => kv.Key).ToArray())
              p.ledgerContainers.Remove(inventory);
          if (p.ledgerContainers.Count < 2048) p.ledgerContainers[inv] = __instance;
        }
      }
      catch{p.ledgerDropped++;}
    }

    /// <summary>
    /// Throttled to one pass per 30 real-time seconds.
    /// </summary>
    private void PruneLedgerContainers()
    {
      // A coarse liveness pass every 30 seconds keeps the container map
      // bounded by dropping entries whose Unity object is gone.
      if (Time.realtimeSinceStartup < nextLedgerCleanup) return;
      nextLedgerCleanup = Time.realtimeSinceStartup + 30f;
      // The keys are copied with ToArray before any removal, so the dictionary is not changed
      // while it is being enumerated.
      foreach (var inventory in ledgerContainers.Where(kv =>
        {
          var host = kv.Value as UnityEngine.Object;
          return host == null || !host;
        }).Select(kv => kv.Key).ToArray()) ledgerContainers.Remove(inventory);
    }

    /// <summary>
    /// The local player's inventory is placed at the player's position. Any other inventory is
    /// known only if it is in the container map and its Container is still alive; otherwise null is
    /// returned, which makes BeginTransfer give up.
    /// </summary>
    private LedgerPlace InventoryPlace(Inventory inv)
    {
      if (inv == null) return null;
      if (Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory())
      {
        var p = Player.m_localPlayer.transform.position;
        return new LedgerPlace {kind = "player", id = ObjectId(Player.m_localPlayer), x = p.x, y = p.y, z = p.z};
      }
      if (!ledgerContainers.TryGetValue(inv, out var c) || c == null) return null;
      var pos = c.transform.position; var prefab = Utils.GetPrefabName(c.gameObject);
      return new LedgerPlace {kind = "container", id = ObjectId(c), name = Clean(prefab), x = pos.x, y = pos.y, z = pos.z};
    }

    /// <summary>
    /// If the EpicLoot adapter returns no item, a plain entry is built from the drop prefab name,
    /// or from the cleaned shared name, with rarity "Unknown" and no effects.
    /// </summary>
    private EquipmentItem LedgerItem(ItemDrop.ItemData d)
    {
      // EpicLoot data is read for this one item only.
      var report = epicAdapter.Read(new []{d}, epicLootReporting.Value);
      return report.items.FirstOrDefault() ?? new EquipmentItem{
        prefab = d.m_dropPrefab == null ? Clean(d.m_shared.m_name) : d.m_dropPrefab.name,
        quality = d.m_quality, rarity = "Unknown", effects = new EnchantmentInfo[0]};
    }

    /// <summary>
    /// At most the first 2048 items are read, and null or empty stacks are skipped. A null
    /// inventory gives an empty dictionary, and the stacks found go to LedgerRules.Aggregate, keyed
    /// by identity.
    /// </summary>
    private Dictionary<string, LedgerStack> LedgerSnapshot(Inventory inv)
    {
      var stacks = new List<LedgerStack>();
      if (inv == null) return new Dictionary<string, LedgerStack>();
      foreach (var d in inv.GetAllItems().Take(2048))
      {
        if (d == null || d.m_shared == null || d.m_stack <= 0) continue;
        var prefab = d.m_dropPrefab == null ? d.m_shared.m_name : d.m_dropPrefab.name;
        // The key covers prefab, quality, variant, world level and custom data. The custom data is
        // sorted by ordinal key so that equal items get the same key whatever order their
        // dictionary enumerates in.
        var json = JsonConvert.SerializeObject(new{prefab, d.m_quality, d.m_variant, d.m_worldLevel,
          effects = d.m_customData.OrderBy(p=>p.Key, StringComparer.Ordinal).ToArray()});
        string key;
        using (SHA256 hash = SHA256.Create())
          key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-","");
        stacks.Add(new LedgerStack {key = key, item = LedgerItem(d), quantity = d.m_stack});
      }
      return LedgerRules.Aggregate(stacks);
    }

    /// <summary>
    /// Returns null, opening nothing, when observation is off, a scope is already open, there is no
    /// local player, or source and destination are the same inventory.
    /// </summary>
    private LedgerScope BeginTransfer(Inventory from, Inventory to, string operation, string integration)
    {
      if (!ObserveLedger() || ledgerScope!=null || Player.m_localPlayer==null || from==to) return null;
      var a = InventoryPlace(from); var b = InventoryPlace(to);
      // && binds tighter than ||, so besides an unknown side, a move where neither side is the
      // player is rejected. For example, chest to chest returns null.
      if (a==null || b==null || a.kind!="player" && b.kind!="player") return null;
      var scope = new LedgerScope {fromInv=from,toInv=to,from=a,to=b,player=ObjectId(Player.m_localPlayer),
        operation=operation,integration=integration,beforeFrom=LedgerSnapshot(from),beforeTo=LedgerSnapshot(to)};
      ledgerScope = scope; return scope;
    }

    /// <summary>
    /// The first argument is the source and the patched inventory is the destination.
    /// </summary>
    private static void EnterInventoryTransfer(Inventory __instance, Inventory __0, out LedgerScope __state)
    {
      var p = Instance; __state = null; if (p == null) return;
      try {__state = p.BeginTransfer(__0, __instance, "manual_transfer", "vanilla");} catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// Argument 0 is recorded as the source and argument 2 as the destination; EnterTidyRestock
    /// uses the same arrangement.
    /// </summary>
    private static void EnterTidyTransfer(Inventory __0, Inventory __2, out LedgerScope __state)
    {
      var p = Instance; __state = null; if (p == null) return;
      try {__state = p.BeginTransfer(__0, __2, "quick_deposit", "TidyChests");} catch {p.ledgerDropped++;}
    }

    private static void EnterTidyRestock(Inventory __0, Inventory __2, out LedgerScope __state)
    {
      var p = Instance; __state = null; if (p == null) return;
      try {__state = p.BeginTransfer(__0, __2, "restock", "TidyChests");} catch {p.ledgerDropped++;}
    }
    /// <summary>
    /// Rebuilds the chest contents from the ZDO's stored item bytes. It returns null when the bytes
    /// are missing, larger than 4194304 bytes (4 MiB), the grid is outside 1..256 on either side,
    /// or there are more than 2048 items; callers then record nothing.
    /// </summary>
    private Dictionary<string, LedgerStack> BestServerSnapshot(ZDO zdo, int width, int height)
    {
      var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
      if (bytes == null || bytes.Length > 4194304 || width < 1 || height < 1 || width > 256 || height > 256) return null;
      // Load mutates the inventory, so restore into a disposable inventory and
      // keep the authoritative container untouched.
      var copy = new Inventory("Storyteller observation", null, width, height);
      // The array is cloned before it is wrapped, so the package reads its own copy and the ZDO's
      // bytes are left alone.
      copy.Load(new ZPackage((byte[])bytes.Clone()));
      return copy.GetAllItems().Count > 2048 ? null : LedgerSnapshot(copy);
    }
    /// <summary>
    /// Opens a server-side scope for a BestAutoSort request. Only Add, AddBatch, Take and TakeBatch
    /// jobs without a feeder are observed; "Add…" ops become "chest_deposit" and "Take…" ops become
    /// "chest_withdrawal".
    /// </summary>
    private static void EnterBestServerTransaction(object __0, ZDO __1, long __2, long __3, object __4, out LedgerScope __state)
    {
      __state = null;
      var p = Instance;
      if (p == null || !Server() || !p.ObserveLedger() || p.ledgerScope != null || __0 == null || __1 == null || __4 == null) return;
      // ProcessRequest and CommitResult run synchronously, so this global
      // scope ties the job to the current transaction.
      try {
        var op = Convert.ToString(LedgerMember(__4,"Op"));
        if (op!="Add" && op!="AddBatch" && op!="Take" && op!="TakeBatch") return;
        var feeder = LedgerMember(__4,"FeederId");
        if (feeder is ZDOID && (ZDOID)feeder!=ZDOID.None) return;
        // The acting player is the first roster entry whose owner equals the sender peer; with no
        // match the request is not observed.
        var actor = p.roster.Values.FirstOrDefault(e=>e.owner==__2);
        if (actor==null) return;
        int w=Convert.ToInt32(LedgerMember(__0,"W")), h=Convert.ToInt32(LedgerMember(__0,"H"));
        var before = p.BestServerSnapshot(__1,w,h); if (before==null) return;
        var pos=__1.GetPosition();
        var from = new LedgerPlace{kind="container",id=__1.m_uid.ToString(),name=Clean(Convert.ToString(LedgerMember(__0,"PrefabName"))),x=pos.x,y=pos.y,z=pos.z};
        // The transaction id is formatted with the invariant culture so it can be compared as a
        // string with the TxId that AfterBestServerCommit reads.
        __state = new LedgerScope{previous=p.ledgerScope,from=from,to=new LedgerPlace{kind="player",id=actor.id},beforeFrom=before,
          player=actor.id,actorPeer=__2,
          operation=op.StartsWith("Add")?"chest_deposit":"chest_withdrawal",integration="BestAutoSort",transaction=__3.ToString(System.Globalization.CultureInfo.InvariantCulture),
          ownerTransaction=true,serverObserved=true,serverChest=__1,serverWidth=w,serverHeight=h};
        p.ledgerScope=__state;
      }catch{p.ledgerDropped++;}
    }
    /// <summary>
    /// Marks the open server scope committed only for a successful call on the same ZDO instance
    /// whose result status is Accepted or Partial.
    /// </summary>
    private static void AfterBestServerCommit(ZDO __1, object __2, object __3, bool __result)
    {
      var p = Instance; var s = p == null ? null : p.ledgerScope;
      if (s == null || !s.serverObserved || !__result || !ReferenceEquals(__1,s.serverChest)) return;
      // Only an accepted/partial result whose sender and transaction id exactly
      // match this synchronous request proves the committed chest mutation.
      try {
        var status=Convert.ToString(LedgerMember(__3,"Status"));
        if (status!="Accepted" && status!="Partial") return;
        if (Convert.ToInt64(LedgerMember(__2,"Sender"))!=s.actorPeer ||
            Convert.ToString(LedgerMember(__2,"TxId"))!=s.transaction) return;
        s.committed=true;
      }catch{p.ledgerDropped++;}
    }
    private static void EndBestServerTransaction(LedgerScope __state, Exception __exception)
    {
      var p = Instance; if (p == null || __state == null) return;
      // The previous scope is restored first, even when the request threw or was never committed,
      // so the shared field is not left blocking later scopes.
      p.ledgerScope=__state.previous;
      if (__exception != null || !__state.committed) return;
      // Only a committed transaction is diffed before/after.
      try {
        var after=p.BestServerSnapshot(__state.serverChest,__state.serverWidth,__state.serverHeight);
        if(after==null){p.ledgerDropped++;return;}
        // The same comparison is run in both directions: the chest's before-snapshot against the
        // after-snapshot is queued as chest to player, and after against before is queued as
        // player to chest.
        p.QueueLedger(__state,__state.from,__state.to,LedgerRules.Losses(__state.beforeFrom,after));
        p.QueueLedger(__state,__state.to,__state.from,LedgerRules.Losses(after,__state.beforeFrom));
      }catch{p.ledgerDropped++;}
    }

    /// <summary>
    /// Reads the open chest from the GUI and registers it first, so InventoryPlace can find it even
    /// if its wake-up was not seen. The player inventory is always the source and the chest the
    /// destination.
    /// </summary>
    private static void EnterManualTransfer(InventoryGui __instance, out LedgerScope __state)
    {
      __state = null; var p = Instance; if (p == null || Player.m_localPlayer == null) return;
      try {
        var chest = LedgerMember(__instance,"m_currentContainer") as Container;
        if (chest != null)
        {
          LedgerContainerAwake(chest);
          __state = p.BeginTransfer(Player.m_localPlayer.GetInventory(), chest.GetInventory(), "manual_transfer", "vanilla");
        }
      } catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// Only the player inventory is snapshotted. The destination carries just a kind, and a fresh
    /// GUID groups the resulting entries.
    /// </summary>
    private LedgerScope BeginConsume(string operation, string target)
    {
      if (!ObserveLedger() || ledgerScope!=null || Player.m_localPlayer==null) return null;
      var inv = Player.m_localPlayer.GetInventory();
      var scope = new LedgerScope {fromInv=inv,from=InventoryPlace(inv),to=new LedgerPlace{kind=target},
        player=ObjectId(Player.m_localPlayer),beforeFrom=LedgerSnapshot(inv),operation=operation,
        integration="vanilla",transaction=Guid.NewGuid().ToString()};
      ledgerScope = scope; return scope;
    }

    /// <summary>
    /// Only the local player's crafting is recorded, and the destination is named after the GUI's
    /// current recipe when it has one.
    /// </summary>
    private static void EnterCraftLedger(InventoryGui __instance, Player __0, out LedgerScope __state)
    {
      __state = null; var p = Instance; if (p == null || __0 != Player.m_localPlayer) return;
      try {
        __state = p.BeginConsume("crafting","consumed");
        if (__state != null && LedgerMember(__instance,"m_craftRecipe") is Recipe recipe)
          __state.to.name = Clean(recipe.name);
      } catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// Remembers the piece, position and frame only when the original placement ran, for
    /// BeginResources to match later in the same frame.
    /// </summary>
    private static void RememberLedgerPlacement(Player __instance, Piece __0, Vector3 __1, bool __runOriginal)
    {
      var p = Instance;
      if (p != null && __runOriginal && __instance == Player.m_localPlayer)
      {p.lastLedgerPiece = __0; p.lastLedgerPosition = __1; p.lastLedgerFrame = Time.frameCount;}
    }
    /// <summary>
    /// Works out the operation from the requirement array by reference. If it is the array of the
    /// piece placed this frame, the operation is "planting" when the piece has a Plant component
    /// and "building" otherwise, at the piece's position. If not, a recipe owning that array makes
    /// it "crafting"; anything else stays "resource_consumption".
    /// </summary>
    private LedgerScope BeginResources(Player player, Piece.Requirement[] requirements)
    {
      if (player!=Player.m_localPlayer) return null;
      var scope = BeginConsume("resource_consumption","consumed"); if(scope==null) return null;
      // Classify structures by the piece the local player placed in this same
      // frame, and only when it supplied these exact resources.
      if (lastLedgerPiece!=null && lastLedgerFrame==Time.frameCount && ReferenceEquals(lastLedgerPiece.m_resources,requirements))
      {
        scope.operation = lastLedgerPiece.GetComponent<Plant>()==null?"building":"planting";
        scope.to.name=Clean(lastLedgerPiece.gameObject.name); scope.to.x=lastLedgerPosition.x; scope.to.y=lastLedgerPosition.y; scope.to.z=lastLedgerPosition.z;
      }
      else if (ObjectDB.instance!=null)
      {
        var r=ObjectDB.instance.m_recipes.FirstOrDefault(x=>ReferenceEquals(x.m_resources,requirements));
        if(r!=null){scope.operation="crafting"; scope.to.name=Clean(r.name);}
      }
      return scope;
    }
    private static void EnterResourceLedger(Player __instance, Piece.Requirement[] __0, out LedgerScope __state)
    {
      __state = null; var p = Instance; if (p == null) return;
      try {__state=p.BeginResources(__instance,__0);}catch{p.ledgerDropped++;}
    }

    // BestAutoSort consumes requirements through a shared resource service.
    // The first-priority prefix records this player entry point before the
    // per-inventory removals run inside it.
    private static void EnterBestResources(Player __0, Piece.Requirement[] __1, out LedgerScope __state)
    {EnterResourceLedger(__0,__1,out __state);}

    /// <summary>
    /// Unlike the other prefixes this one does not need ledgerScope to be empty, so it nests inside
    /// the scope EnterBestResources opened. It takes that scope's destination object, operation and
    /// transaction, so its removals group with the player entry.
    /// </summary>
    private static void EnterBestChestConsumption(Inventory __0, Container __4, out LedgerScope __state)
    {
      __state = null; var p = Instance;
      if (p == null || !p.ObserveLedger() || Player.m_localPlayer == null || __4 == null) return;
      // An enclosing player scope supplies the destination; without that scope
      // the deltas are still recorded as "consumed".
      try {
        LedgerContainerAwake(__4);
        var parent=p.ledgerScope;
        __state=new LedgerScope{previous=parent,fromInv=__0,from=p.InventoryPlace(__0),
          to=parent==null?new LedgerPlace{kind="consumed"}:parent.to,player=ObjectId(Player.m_localPlayer),
          beforeFrom=p.LedgerSnapshot(__0),operation=parent==null?"resource_consumption":parent.operation,
          integration="BestAutoSort",transaction=parent==null?Guid.NewGuid().ToString():parent.transaction};
        p.ledgerScope=__state;
      } catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// Only the local player's eating is recorded, as consumption from the player inventory.
    /// </summary>
    private static void EnterFoodLedger(Humanoid __instance, out LedgerScope __state)
    {
      __state = null; var p = Instance; if (p == null || __instance != Player.m_localPlayer) return;
      try {__state = p.BeginConsume("food_or_mead","consumed");} catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// The destination starts as a bare "world" place; LedgerWorldDrop fills in the dropped
    /// object's id and position.
    /// </summary>
    private static void EnterDropLedger(Humanoid __instance, out LedgerScope __state)
    {
      __state = null; var p = Instance; if (p == null || __instance != Player.m_localPlayer) return;
      try {__state = p.BeginConsume("player_drop","world");} catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// Needs no local player: the feeder's container inventory is the source, and the scope is
    /// flagged as automated.
    /// </summary>
    private static void EnterFeederLedger(Container __0, out LedgerScope __state)
    {
      __state = null; var p = Instance;
      if (p == null || !p.ObserveLedger() || p.ledgerScope!=null || __0 == null) return;
      // The feeder's returned bool decides how the removal is recorded.
      try {
        LedgerContainerAwake(__0);
        var inv=__0.GetInventory();
        __state = new LedgerScope{fromInv=inv,from=p.InventoryPlace(inv),to=new LedgerPlace{kind="world"},
          beforeFrom=p.LedgerSnapshot(inv),operation="auto_feed_drop",integration="FeedLikeGrandma",automated=true};
        p.ledgerScope=__state;
      } catch {p.ledgerDropped++;}
    }

    /// <summary>
    /// A false result relabels the scope before closing. For example, an "auto_feed_drop" to
    /// "world" becomes "auto_feed_removal" to a consumed place named "feeder_drop_unconfirmed".
    /// </summary>
    private static void EndFeederLedger(LedgerScope __state, bool __result, Exception __exception)
    {
      if (__state != null && !__result)
      {
        __state.operation="auto_feed_removal"; __state.to=new LedgerPlace{kind="consumed",name="feeder_drop_unconfirmed"};
      }
      EndLedgerScope(__state, __exception);
    }

    /// <summary>
    /// Acts only while a player-drop or auto-feed-drop scope is open. Each spawned drop overwrites
    /// the destination id and position, so with several drops in one scope the last one is kept.
    /// </summary>
    private static void LedgerWorldDrop(ItemDrop __result)
    {
      var p = Instance; if (p == null || p.ledgerScope == null ||
        (p.ledgerScope.operation!="player_drop" && p.ledgerScope.operation!="auto_feed_drop") || __result == null) return;
      try {
        var s=p.ledgerScope;
        var pos=__result.transform.position;
        s.to.id=ObjectId(__result); s.to.x=pos.x;s.to.y=pos.y;s.to.z=pos.z;
      } catch {p.ledgerDropped++;}
    }
  }
}
