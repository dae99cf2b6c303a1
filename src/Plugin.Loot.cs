/*
 * Records where items come from by patching game methods with Harmony. When creature death or
 * ragdoll loot spawning starts, a DropContext is pushed. Every ItemDrop that wakes while it is
 * open is collected, and the finalizer reports those items with the context's source. A local
 * player's pickup opens a PickupContext, and an AddItem prefix and postfix then measure how many
 * units actually entered that inventory. Reports are queued and drained a few per tick. The host
 * records them directly, and clients send them over RPC, where the host checks rate, token,
 * sequence and object ownership before recording. The item-transfer ledger hooks are installed the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace VikingStoryteller{
 public partial class Plugin:BepInEx.BaseUnityPlugin{
  /// <summary>
  /// If any patch fails, every loot patch is removed and lootHooksReady stays false, so ObserveLoot
  /// returns false and none of the hooks do anything.
  /// </summary>
  void SetupLoot(){
   lootEnabled=Config.Bind("Loot","Record loot and world pickups",true,"Record observed creature drops and successful world pickups, with optional Epic Loot metadata. Existing items are not retroactively assigned an origin.");
   lootMaterials=Config.Bind("Loot","Include ordinary stackable items",true,"Include mundane materials and food as individual loot events. Ordinary items go to the detail stream; enchanted items remain in the story stream. Native totals remain separate.");
   lootHarmony=new HarmonyLib.Harmony("BelvemexValheim.VikingStoryteller.Loot");
   try{
    // The early prefix opens the context before OnDeath spawns items. The finalizer runs even when
    // OnDeath throws, so dropContext is always popped.
    lootHarmony.Patch(AccessTools.Method(typeof(CharacterDrop),"OnDeath"),prefix:new HarmonyMethod(typeof(Plugin),nameof(EnterCreatureLoot)){priority=800},finalizer:new HarmonyMethod(typeof(Plugin),nameof(LeaveLoot)){priority=0});
    lootHarmony.Patch(AccessTools.Method(typeof(Ragdoll),"Setup"),postfix:new HarmonyMethod(typeof(Plugin),nameof(AfterRagdollSetup)));
    lootHarmony.Patch(AccessTools.Method(typeof(Ragdoll),"SpawnLoot"),prefix:new HarmonyMethod(typeof(Plugin),nameof(EnterRagdollLoot)){priority=800},finalizer:new HarmonyMethod(typeof(Plugin),nameof(LeaveLoot)){priority=0});
    // An ItemDrop.Awake postfix is how spawned items are noticed while a drop context is open.
    lootHarmony.Patch(AccessTools.Method(typeof(ItemDrop),"Awake"),postfix:new HarmonyMethod(typeof(Plugin),nameof(LootItemAwoke)));
    // The Pickup(GameObject, bool, bool) overload is chosen explicitly by its parameter types.
    lootHarmony.Patch(AccessTools.Method(typeof(Humanoid),"Pickup",new[]{typeof(GameObject),typeof(bool),typeof(bool)}),prefix:new HarmonyMethod(typeof(Plugin),nameof(EnterPickup)),finalizer:new HarmonyMethod(typeof(Plugin),nameof(LeavePickup)));
    // Prefix and postfix bracket a single addition so that the change in the stack count can be
    // measured.
    lootHarmony.Patch(AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemDrop.ItemData)}),new HarmonyMethod(typeof(Plugin),nameof(BeforeLootAddition)),new HarmonyMethod(typeof(Plugin),nameof(AfterLootAddition)));
    lootHooksReady=true;
   }catch(Exception e){lootHarmony.UnpatchSelf();Logger.LogWarning("Loot observation unavailable: "+e.Message);}
  }
  /// <summary>
  /// All four conditions must hold. On a non-server peer, loot is observed only while serverLoot is
  /// set.
  /// </summary>
  bool ObserveLoot()=>lootHooksReady&&lootEnabled.Value&&Observing()&&(Server()||serverLoot);
  /// <summary>
  /// Returns a ZDO only on the peer that owns the object, so only the owner reports drops from it.
  /// The host checks the same ownership in RecordLoot.
  /// </summary>
  static ZDO OwnedObject(Component c){var z=c==null?null:c.GetComponent<ZNetView>();return z!=null&&z.IsValid()&&z.IsOwner()?z.GetZDO():null;}
  static string ObjectId(Component c){var v=c==null?null:c.GetComponent<ZNetView>();return v!=null&&v.IsValid()?v.GetZDO().m_uid.ToString():null;}
  /// <summary>
  /// Creates a context only for a non-player character owned here. Linking it to the previous
  /// context lets nested drops restore the outer one. A null __state makes LeaveLoot do nothing.
  /// Exceptions are counted in lootDropped.
  /// </summary>
  static void EnterCreatureLoot(CharacterDrop __instance,out DropContext __state){__state=null;var p=Instance;if(p==null||!p.ObserveLoot())return;try{
   var c=__instance.GetComponent<Character>();var z=OwnedObject(c);if(z==null||c.IsPlayer())return;
   __state=new DropContext{previous=p.dropContext,source=z.m_uid.ToString()};p.dropContext=__state;
  }catch{p.lootDropped++;}}
  /// <summary>
  /// Same as EnterCreatureLoot, but the source is the ragdoll's own ZDO id.
  /// </summary>
  static void EnterRagdollLoot(Ragdoll __instance,out DropContext __state){__state=null;var p=Instance;if(p==null||!p.ObserveLoot())return;try{
   var z=OwnedObject(__instance);if(z==null)return;
   __state=new DropContext{previous=p.dropContext,source=z.m_uid.ToString()};p.dropContext=__state;
  }catch{p.lootDropped++;}}
  /// <summary>
  /// __4 is the fifth argument of Setup, taken by position. A "source" report links the ragdoll id
  /// to the creature id, so items later spawned from the ragdoll can be traced back to the
  /// creature.
  /// </summary>
  static void AfterRagdollSetup(Ragdoll __instance,CharacterDrop __4){var p=Instance;if(p==null||!p.ObserveLoot()||__4==null)return;try{
   var c=__4.GetComponent<Character>();var z=OwnedObject(c);var id=ObjectId(__instance);if(z==null||c.IsPlayer()||id==null)return;
   p.QueueLoot(new LootReport{id=Guid.NewGuid().ToString(),kind="source",drop=id,creature=z.m_uid.ToString(),gameTime=ZNet.instance.GetTimeSeconds()});
  }catch{p.lootDropped++;}}
  /// <summary>
  /// Collects items only while a context is open. The 128-item cap bounds the list; items beyond it
  /// go unreported.
  /// </summary>
  static void LootItemAwoke(ItemDrop __instance){var p=Instance;if(p!=null&&p.dropContext!=null&&p.dropContext.items.Count<128)p.dropContext.items.Add(__instance);}
  /// <summary>
  /// The context is popped before reporting, so a failure while reporting still leaves dropContext
  /// restored. Only items owned here are reported.
  /// </summary>
  static void LeaveLoot(DropContext __state){var p=Instance;if(p==null||__state==null)return;p.dropContext=__state.previous;try{
   foreach(var d in __state.items){if(d==null||OwnedObject(d)==null)continue;var r=p.ItemLoot(d.m_itemData,d,"spawned");if(r==null)continue;r.source=__state.source;p.QueueLoot(r);}
  }catch{p.lootDropped++;}}
  /// <summary>
  /// Returns null for incomplete item data. When ordinary items are excluded, it also returns null
  /// for stackable items rated Normal or Unknown. For example, a stack of wood (max stack above 1)
  /// that the adapter does not describe falls back to rarity "Unknown" and is skipped.
  /// </summary>
  LootReport ItemLoot(ItemDrop.ItemData data,ItemDrop drop,string kind){
   if(data==null||data.m_dropPrefab==null||drop==null||data.m_shared==null)return null;
   var reported=epicAdapter.Read(new[]{data},epicLootReporting.Value);
   var item=reported.items.FirstOrDefault()??new EquipmentItem{prefab=data.m_dropPrefab.name,quality=data.m_quality,rarity="Unknown",effects=new EnchantmentInfo[0]};
   if(!lootMaterials.Value&&data.m_shared.m_maxStackSize>1&&(item.rarity=="Normal"||item.rarity=="Unknown"))return null;
   var p=drop.transform.position;
   return new LootReport{id=Guid.NewGuid().ToString(),kind=kind,drop=ObjectId(drop),item=item,quantity=data.m_stack,integration=reported.integration,gameTime=ZNet.instance.GetTimeSeconds(),x=p.x,y=p.y,z=p.z};
  }
  /// <summary>
  /// Only the local player's pickups are tracked. The drop id, player id and target inventory are
  /// captured here so that the AddItem hooks can match the addition to this pickup.
  /// </summary>
  static void EnterPickup(Humanoid __instance,GameObject __0,out PickupContext __state){__state=null;var p=Instance;
   if(p==null||!p.ObserveLoot()||__instance!=Player.m_localPlayer||__0==null)return;try{
    var d=__0.GetComponent<ItemDrop>();if(d==null||ObjectId(d)==null)return;
    __state=new PickupContext{previous=p.pickupContext,drop=d,id=ObjectId(d),player=ObjectId(__instance),position=d.transform.position,inventory=__instance.GetInventory()};
    p.pickupContext=__state;
   }catch{p.lootDropped++;}}
  /// <summary>
  /// Pops the pickup context even if Pickup threw.
  /// </summary>
  static void LeavePickup(PickupContext __state){if(Instance!=null&&__state!=null)Instance.pickupContext=__state.previous;}
  /// <summary>
  /// Sums the stacks of every item sharing the drop prefab, so units merged into existing stacks
  /// are counted as well.
  /// </summary>
  static int InventoryQuantity(Inventory inv,ItemDrop.ItemData data)=>inv.GetAllItems().Where(i=>i.m_dropPrefab==data.m_dropPrefab).Sum(q=>q.m_stack);
  /// <summary>
  /// Ignores AddItem calls outside a pickup and additions to any other inventory.
  /// </summary>
  static void BeforeLootAddition(Inventory __instance,ItemDrop.ItemData __0,out AdditionCapture __state){__state=null;
   var p=Instance;var c=p==null?null:p.pickupContext;if(c==null||c.inventory!=__instance||__0==null)return;try{
    var r=p.ItemLoot(__0,c.drop,"acquired");if(r==null)return;r.drop=c.id;r.player=c.player;
    __state=new AdditionCapture{context=c,report=r,before=InventoryQuantity(__instance,__0)};
   }catch{p.lootDropped++;}}
  static void AfterLootAddition(Inventory __instance,ItemDrop.ItemData __0,AdditionCapture __state){var p=Instance;if(p==null||__state==null)return;try{
   // For example, 20 before and 30 after gives 10. The report keeps the smaller of that and the
   // dropped stack. If nothing fit, the result is 0 and no report is sent.
   var added=InventoryQuantity(__instance,__0)-__state.before;if(added<=0)return;
   __state.report.quantity=Math.Min(added,__state.report.quantity);p.QueueLoot(__state.report);
  }catch{p.lootDropped++;}}
  /// <summary>
  /// Reports that are invalid, or that arrive while 512 are already queued, are counted in
  /// lootDropped instead of queued.
  /// </summary>
  void QueueLoot(LootReport r){if(!LootModel.Valid(r,ZNet.instance.GetTimeSeconds())){lootDropped++;return;}if(lootQueue.Count>=512){lootDropped++;return;}lootQueue.Enqueue(r);}
  /// <summary>
  /// Loads a per-world checkpoint with type names disabled and a depth limit. An unreadable file
  /// only logs a warning and the model starts from null state.
  /// </summary>
  void LoadLoot(){LootState s=null;var path=System.IO.Path.Combine(directory,world+"-loot.json");try{if(System.IO.File.Exists(path))s=Newtonsoft.Json.JsonConvert.DeserializeObject<LootState>(System.IO.File.ReadAllText(path),new Newtonsoft.Json.JsonSerializerSettings{TypeNameHandling=Newtonsoft.Json.TypeNameHandling.None,MaxDepth=12});}catch{Logger.LogWarning("Loot correlation checkpoint unreadable; existing logs retained, older origins may be unknown.");}
   lootModel=new LootModel(world,s,WriteEvent);lootModel.Trim(ZNet.instance.GetTimeSeconds());}
  /// <summary>
  /// Removes remembered owners older than 30 seconds of real time, then handles at most 32 reports
  /// per tick. The host records them with its own session ID. A client wraps each one with an
  /// incremented sequence number.
  /// </summary>
  void TickLoot(){if(!ObserveLoot())return;
   foreach(var owner in destroyedLootOwners.Where(i=>Time.realtimeSinceStartup-i.Value.Item1>30f).Select(i=>i.Key).ToArray())destroyedLootOwners.Remove(owner);
   for(int i=0;i<32&&lootQueue.Count>0;i++){var r=lootQueue.Dequeue();
    if(Server())RecordLoot(r,ZDOMan.GetSessionID(),"local-host");
    else if(acceptedServer!=null)acceptedServer.Invoke(LootRpc,Newtonsoft.Json.JsonConvert.SerializeObject(new LootEnvelope{world=world,token=token,sequence=++lootSequence,report=r}));}
   if(lootModel!=null)lootModel.Drain(ZNet.instance.GetTimeSeconds(),false);}
  /// <summary>
  /// Rejects anything from a non-host, a disabled collector, an unknown connection, a connection
  /// version below 5, a connection without a token, or JSON over 16384 characters.
  /// </summary>
  void ReceiveLoot(ZRpc rpc,string json){try{var peer=Peer(rpc);Connection c;
   if(!Server()||!collect.Value||!lootEnabled.Value||lootModel==null||peer==null||!connections.TryGetValue(rpc,out c)||c.version<5||c.token==null||json==null||json.Length>16384){rejected++;return;}
   // Uses a fixed 10-second window per RPC. Calls are counted before the check, so the 513th call
   // inside one window and every later call in it are rejected.
   Tuple<float,int> rate;lootRates.TryGetValue(rpc,out rate);float now=Time.realtimeSinceStartup;if(rate==null||now-rate.Item1>=10f)rate=Tuple.Create(now,0);lootRates[rpc]=Tuple.Create(rate.Item1,rate.Item2+1);if(rate.Item2>=512){rejected++;return;}
   var e=Newtonsoft.Json.JsonConvert.DeserializeObject<LootEnvelope>(json,new Newtonsoft.Json.JsonSerializerSettings{TypeNameHandling=Newtonsoft.Json.TypeNameHandling.None,MaxDepth=10});
   // A missing entry reads as 0, so the first accepted sequence must be at least 1. Replayed or
   // reordered envelopes fail the strictly-increasing check.
   long previous;lootSequences.TryGetValue(rpc,out previous);if(e==null||e.world!=world||e.token!=c.token||e.sequence<=previous||!LootModel.Valid(e.report,ZNet.instance.GetTimeSeconds())){rejected++;return;}
   lootSequences[rpc]=e.sequence;RecordLoot(e.report,peer.m_uid,peer.m_socket.GetHostName());
  }catch{rejected++;}}
  /// <summary>
  /// After the id format check, splits on ':' into the long and uint parts of a ZDOID.
  /// </summary>
  ZDO LootZdo(string id){if(!StoryModel.Id(id))return null;var p=id.Split(':');return ZDOMan.instance.GetZDO(new ZDOID(long.Parse(p[0]),uint.Parse(p[1])));}
  /// <summary>
  /// Remembers the owner only for ragdoll or character prefabs. At 4096 entries the oldest one is
  /// evicted before the new one is stored.
  /// </summary>
  void RememberLootOwner(ZDO z){var prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(prefab==null||(prefab.GetComponent<Ragdoll>()==null&&prefab.GetComponent<Character>()==null))return;if(destroyedLootOwners.Count>=4096)foreach(var old in destroyedLootOwners.OrderBy(i=>i.Value.Item1).Take(1).Select(i=>i.Key).ToArray())destroyedLootOwners.Remove(old);destroyedLootOwners[z.m_uid.ToString()]=Tuple.Create(Time.realtimeSinceStartup,z.GetOwner());}
  /// <summary>
  /// A live ZDO decides ownership. Otherwise a remembered owner counts only within 30 seconds of
  /// its removal.
  /// </summary>
  bool LootOwner(string id,long owner){var z=LootZdo(id);if(z!=null)return z.GetOwner()==owner;Tuple<float,long> entry;return destroyedLootOwners.TryGetValue(id,out entry)&&Time.realtimeSinceStartup-entry.Item1<=30f&&entry.Item2==owner;}
  /// <summary>
  /// "source" needs both the creature and the ragdoll owned by the reporter. "spawned" needs the
  /// source owned. Any other kind needs the player's owner and account to match the reporter.
  /// </summary>
  void RecordLoot(LootReport r,long owner,string reporter){
   if(lootModel==null||!LootModel.Valid(r,ZNet.instance.GetTimeSeconds())){rejected++;return;}
   bool ok=false;
   if(r.kind=="source"){var creature=Lookup(r.creature);if(creature!=null&&creature.owner==owner&&LootOwner(r.drop,owner))ok=lootModel.Source(r,creature);}
   else if(r.kind=="spawned"){var source=Lookup(r.source);if(LootOwner(r.source,owner))ok=lootModel.Spawn(r,source);}
   else{var player=Lookup(r.player);if(player!=null&&player.owner==owner&&player.account==reporter)ok=lootModel.Acquire(r,player,reporter);}
   if(ok)lootAccepted++;else rejected++;}
  /// <summary>
  /// Clears all loot state, including the sequence counter and any open contexts.
  /// </summary>
  void ResetLoot(){lootQueue.Clear();lootSequences.Clear();lootRates.Clear();destroyedLootOwners.Clear();lootSequence=0;serverLoot=false;lootModel=null;dropContext=null;pickupContext=null;}

  /// <summary>
  /// Reads a field first, then a property, by reflection. Returns null when the object is null or
  /// neither member exists.
  /// </summary>
  static object LedgerMember(object obj,string name){
   if(obj==null)return null;var field=AccessTools.Field(obj.GetType(),name);if(field!=null)return field.GetValue(obj);
   var property=AccessTools.Property(obj.GetType(),name);return property==null?null:property.GetValue(obj,null);}
  /// <summary>
  /// As with loot, one failed patch removes every ledger patch and leaves ledgerHooksReady false.
  /// </summary>
  void SetupLedger(){
   ledgerEnabled=Config.Bind("Ledger","Record item transfers",true,
    "Record verified local transfers, Tidy Chests stash operations, BestAutoSort committed chest changes, and observed consumption. Logs quantities and item metadata, not full inventories. Unsupported mod paths can remain unobserved.");
   ledgerHarmony=new Harmony("BelvemexValheim.VikingStoryteller.Ledger");
   try{
    ledgerHarmony.Patch(AccessTools.Method(typeof(Container),"Awake"),
     postfix:new HarmonyMethod(typeof(Plugin),nameof(LedgerContainerAwake)));
    // Each matching overload found by reflection gets the same prefix and finalizer.
    foreach(var m in typeof(Inventory).GetMethods().Where(i=>i.Name=="MoveItemToThis"||
      (i.Name=="MoveItemToThat"&&(i.DeclaringType==typeof(Inventory)||
       i.DeclaringType==typeof(Container)||i.DeclaringType==typeof(InventoryGrid)))))
     ledgerHarmony.Patch(m,new HarmonyMethod(typeof(Plugin),nameof(EnterInventoryTransfer)),null,null,
      new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)));
    ledgerHarmony.Patch(AccessTools.Method(typeof(InventoryGui),"OnSelectedItem"),
     new HarmonyMethod(typeof(Plugin),nameof(EnterManualTransfer)),null,null,new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)));
    ledgerHarmony.Patch(AccessTools.Method(typeof(InventoryGui),"DoCrafting"),
     prefix:new HarmonyMethod(typeof(Plugin),nameof(EnterCraftLedger)){priority=800},
     finalizer:new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)){priority=0});
    ledgerHarmony.Patch(AccessTools.Method(typeof(Player),"PlacePiece"),
     null,new HarmonyMethod(typeof(Plugin),nameof(RememberLedgerPlacement)));
    ledgerHarmony.Patch(AccessTools.Method(typeof(Player),"ConsumeResources"),
     prefix:new HarmonyMethod(typeof(Plugin),nameof(EnterResourceLedger)){priority=800},
     finalizer:new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)){priority=0});
    // DeclaredMethod picks only Player's own ConsumeItem, not an inherited one.
    ledgerHarmony.Patch(AccessTools.DeclaredMethod(typeof(Player),"ConsumeItem"),
     new HarmonyMethod(typeof(Plugin),nameof(EnterFoodLedger)),null,null,
     new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)));
    ledgerHarmony.Patch(AccessTools.Method(typeof(Humanoid),"DropItem"),
     new HarmonyMethod(typeof(Plugin),nameof(EnterDropLedger)),null,null,
     new HarmonyMethod(typeof(Plugin),nameof(EndLedgerScope)));
    // A postfix on ItemDrop.DropItem sees the dropped item after the game has placed it.
    ledgerHarmony.Patch(AccessTools.Method(typeof(ItemDrop),"DropItem"),null,
     new HarmonyMethod(typeof(Plugin),nameof(LedgerWorldDrop)));
    ledgerHooksReady=true;
   }catch(Exception x){ledgerHarmony.UnpatchSelf();Logger.LogWarning("Item ledger unavailable: "+x.Message);}
  }
 }
}
