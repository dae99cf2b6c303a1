/*
 * Hosts the server-side collector and the client-side reporter of a Valheim gameplay story in one
 * BepInEx plugin. Awake binds config and installs Harmony hooks, and the per-frame Update drives
 * the stats overlay and activity sampling. A half-second Tick opens or resets the per-world model,
 * registers RPCs for each new peer and runs the hello/accept handshake. It then sends queued
 * reports and trims caches, and on the server it periodically flushes and checkpoints. Death and
 * destruction hooks feed Lookup and the short-lived cache, so an entity can still be identified
 * after its ZDO is gone.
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
using System.Security.Cryptography;
using UnityEngine;
namespace VikingStoryteller {
[BepInPlugin("RenraRel.VikingStoryteller","Viking Storyteller","0.4.9")]
public partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// RPC names shared by both sides; client and server must register and invoke identical strings or
 /// calls are silently unmatched.
 /// </summary>
 const string Hello="ZenleTia_Hello_v1",Accept="ZenleTia_Accept_v1",Report="ZenleTia_Death_v1",TelemetryRpc="ZenleTia_Telemetry_v2",MetricsRpc="ZenleTia_PlayerMetrics_v3",SnapshotRpc="ZenleTia_PlayerSnapshot_v3",StatsRequestRpc="ZenleTia_StatsRequest_v3",StatsResponseRpc="ZenleTia_StatsResponse_v3",LootRpc="VikingStory_Loot_v1",LedgerRpc="VikingStory_Ledger_v1",CraftingStorageIntegration="VikingCraftingAndQuickDeposit";
 public static Plugin Instance;
 StoryModel model;
 ConfigEntry<bool> send,collect;
 Harmony harmony;
 string world,token,directory;
 ZRpc acceptedServer;
 // Gameplay poll interval only. The component Update hook drives the client overlay.
 float nextTick,nextSave,nextFlush;double checkpointCaptureMs;
 long accepted,rejected,dropped,failures;
 /// <summary>
 /// The error handler marks every deserialization error as handled, so malformed members are
 /// skipped instead of throwing; callers must still check the result for nulls, as Tick and
 /// StoryModel.Valid do.
 /// </summary>
 bool hooksReady;static readonly JsonSerializerSettings JsonSettings=new JsonSerializerSettings{Error=delegate(object sender,Newtonsoft.Json.Serialization.ErrorEventArgs arguments){arguments.ErrorContext.Handled=true;}};
 static readonly JsonSerializerSettings WriteSettings=new JsonSerializerSettings{Formatting=Newtonsoft.Json.Formatting.Indented};
 TelemetryModel telemetry;ConfigEntry<int> afkSeconds;bool serverTelemetry;float nextActivity;long sequence;
 long healthAccepted;long activityAccepted;
 DateTime lastInputTimer;
 /// <summary>
 /// Private game fields read by reflection; each stays null if the game lacks that field, so code
 /// using them must tolerate null.
 /// </summary>
 static readonly System.Reflection.FieldInfo LastHit=AccessTools.Field(typeof(Character),"m_lastHit");
 static readonly System.Reflection.FieldInfo RawProfileStats=AccessTools.Field(typeof(PlayerProfile),"m_profileData");
 /// <summary>
 /// Maps output stat names to the PlayerProfile field names read through RawProfileStats.
 /// </summary>
 static readonly Dictionary<string,string> NamedStatFields=new Dictionary<string,string>{
  {"distanceTraveled","m_distanceTraveled"},{"jumps","m_jumps"},{"deaths","m_deaths"},{"upgrades","m_timesCraftedItems"},
  {"longestLife","m_longestPlayerSurvival"},{"skeletonKills","m_skeletonKills"},{"blobKills","m_blobKills"},
  {"foresterKills","m_foresterKills"},{"boarKills","m_boarKills"},{"deerKills","m_deerKills"},{"neckKills","m_neckKills"},
  {"greydwarfKills","m_greydwarfKills"},{"draugrKills","m_draugrKills"},{"wolfKills","m_wolfKills"},{"hareKills","m_hareKills"},
  {"ghostKills","m_ghostKills"},{"serpentKills","m_serpentKills"},{"metalGolemKills","m_metalGolemKills"},
  {"treeChopped","m_treeChopped"},{"bushChopped","m_bushChopped"},{"logsBlown","m_logsBlown"},{"stumpsBlown","m_stumpsBlown"},
  {"rocksDestroyed","m_rocksDestroyed"},{"pickableHarvested","m_pickablesPicked"},{"doorsOpened","m_doorsOpened"},
  {"chestsOpened","m_chestsOpened"},{"containersRead","m_containersRead"},{"runestonesRead","m_runestonesRead"},
  {"signsRead","m_signsRead"},{"tombstonesRead","m_tombstonesRead"},{"craftsmanTracked","m_itemStands"},
  {"bossKills","m_bossKills"},{"fishCaught","m_fishCaught"}
 };
 static readonly Dictionary<string,string> NamedStatGroups=new Dictionary<string,string>{
  {"enemyKills","m_enemyKills"},{"destructibleDestroyed","m_destructiblesDestroyed"},{"unlockedMaps","m_events"},
  {"setupsPlaced","m_structTotal"},{"upgradesSetup","m_upgradeTotal"},{"itemsCrafted","m_crafts"},{"itemsUpgraded","m_upgrades"},
  {"personalKills","m_Kills"},{"personalDeaths","m_deaths"},{"deathCauses","m_deathsByEnemy"},{"bossesDefeated","m_bosses"},
  {"availableBosses","m_finishedBosses"},{"biomes","m_biomes"},{"removedPieces","m_removedPieces"}
 };
 bool serverMetrics;float nextMetrics;long metricsSequence,metricsAccepted;string metricsCharacter;
 Harmony metricHarmony;bool nativeMetricHooksReady;
 ConfigEntry<bool> snapshotsEnabled,epicLootReporting;
 string equipmentFingerprint;
 ConfigEntry<int> snapshotSeconds,afkSnapshotSeconds;bool lastSnapshotAfk;
 float nextSnapshotCheck,nextSnapshot;
 string lastSnapshotBiome,lastSnapshotPlayer;
 static readonly string[] PeriodKeys={"today","week","all"};
 long snapshotSequence,snapshotsAccepted;
 PlayerSnapshot localPreviousSnapshot;
 string localSnapshotName,localEquipmentPlayer;
 ConfigEntry<KeyboardShortcut> statsKey;ConfigEntry<bool> leaderboardEnabled;LeaderboardView leaderboard;int leaderboardMetric;
 Harmony statsUiHarmony;bool statsUiReady;bool statsOpen;Rect statsRect;Vector2 statsScroll;
 CursorLockMode previousCursorLock;bool previousCursorVisible;int statsTab;
 float nextStatsRequest;string pendingStatsRequest;StatsView statsView;
 GUIStyle statsWindowStyle,statsTitleStyle,statsLabelStyle,statsMutedStyle,statsButtonStyle;Texture2D statsBackground;
 WorkModel workModel;bool serverWork;long workAccepted,workSummaries;
 ConfigEntry<bool> retentionEnabled;
 ConfigEntry<int> detailDays,eventDays,archiveDays,detailMiB,eventMiB,archiveMiB;
 Task<RetentionResult> retentionTask;
 ConfigEntry<int> historyDays,historyMonths;
 float nextRetention;
 DateTime savedCheckpointUtc;
 static readonly System.Reflection.FieldInfo DotCharacter=AccessTools.Field(typeof(SE_Poison),"m_character");
 static readonly System.Reflection.FieldInfo PoisonLeft=AccessTools.Field(typeof(SE_Poison),"m_damageLeft");
 static readonly System.Reflection.FieldInfo FireLeft=AccessTools.Field(typeof(SE_Burning),"m_damageLeft");
 static readonly System.Reflection.FieldInfo SpiritLeft=AccessTools.Field(typeof(SE_Burning),"m_spiritDamageLeft");
 bool dotHooksReady;
 ConfigEntry<bool> lootEnabled,lootMaterials;
 Harmony lootHarmony;bool lootHooksReady;
 bool serverLoot;long lootAccepted,lootDropped,lootSequence;
 LootModel lootModel;
 DropContext dropContext;
 PickupContext pickupContext;
 ConfigEntry<bool> ledgerEnabled;
 Harmony ledgerHarmony;bool ledgerHooksReady;
 long ledgerAccepted,ledgerDropped,ledgerSequence;
 LedgerScope ledgerScope;
 Piece lastLedgerPiece;Vector3 lastLedgerPosition;
 float nextLedgerCleanup;
 void Awake(){
  // The Setup calls run before any patching, so their config entries exist even if the death hooks
  // fail below.
  Instance=this;send=Config.Bind("Reporting","Send gameplay death reports",true,"Master opt-out for all gameplay reports, snapshots and stats negotiation. No chat contents, full inventory listing, credentials, or external service traffic.");collect=Config.Bind("Server","Collect gameplay death reports",true,"Master switch for accepting gameplay telemetry and serving each connected player's own stats. Writes local story files; grants no admin powers.");directory=Path.Combine(Paths.ConfigPath,"VikingStoryteller");harmony=new Harmony("RenraRel.VikingStoryteller");SetupRetention();SetupHistory();SetupSnapshots();SetupStatsUI();SetupLoot();SetupLedger();
  try{
   // Both Character and Player declare OnDeath, so each declared method is patched to get
   // BeforeDeath and AfterDeath around the death.
   foreach(Type target in new[]{typeof(Character),typeof(Player)})harmony.Patch(AccessTools.DeclaredMethod(target,"OnDeath"),prefix:new HarmonyMethod(typeof(Plugin),"BeforeDeath"),postfix:new HarmonyMethod(typeof(Plugin),"AfterDeath"));
   // SetupTelemetry sits inside the same try, so an exception there also unpatches the death hooks
   // and leaves hooksReady false.
   harmony.Patch(AccessTools.Method(typeof(ZDOMan),"HandleDestroyedZDO"),prefix:new HarmonyMethod(typeof(Plugin),"BeforeDestroyed"));SetupTelemetry();hooksReady=true;
  }catch(Exception error){harmony.UnpatchSelf();Logger.LogError("Death observation disabled: "+error.Message);}
  Logger.LogInfo("Viking Storyteller loaded.");
 }
 void OnDestroy(){
  // The stats UI is closed first so cursor state is restored before its patches are removed.
  CloseStats();if(statsUiHarmony!=null)statsUiHarmony.UnpatchSelf();if(statsBackground!=null)Destroy(statsBackground);
  // Sessions are ended while the model still exists and before unpatching, so their end events are
  // recorded.
  if(model!=null){foreach(Connection peer in connections.Values)SessionEnded(peer,"collector_stopping");}
  if(Instance==this)Instance=null;if(harmony!=null)harmony.UnpatchSelf();if(lootHarmony!=null)lootHarmony.UnpatchSelf();if(ledgerHarmony!=null)ledgerHarmony.UnpatchSelf();if(metricHarmony!=null)metricHarmony.UnpatchSelf();
  // Loot is drained and work closed before the checkpoint, so SaveCheckpoint and the final Flush
  // include them.
  if(model!=null){if(lootModel!=null)lootModel.Drain(0,true);CloseAllWork("collector_stopping");SaveCheckpoint(true);Flush();}
 }
 static bool Server(){return ZNet.instance!=null && ZNet.instance.IsServer();}
 static string CurrentWorld(){return WorldGenerator.instance==null || WorldGenerator.instance.m_world==null?null:WorldGenerator.instance.m_world.m_uid.ToString();}
 // Unity invokes this once per rendered frame on both the host and every client.
 void Update(){
  // An overlay failure only closes the window and counts a failure; it never stops gameplay
  // observation below.
  try{UpdateStatsUI();}catch{CloseStats();failures++;}
  SampleActivity();
  // Everything after this line runs at most every 0.5 s of real time, independent of game pauses.
  if(Time.realtimeSinceStartup<nextTick)return;nextTick=Time.realtimeSinceStartup+0.5f;
  PruneLedgerContainers();CompleteCheckpoint(false);
  // Only the first three failures are logged, so a repeating error cannot flood the log while
  // failures keeps counting.
  try{Tick();}catch(Exception error){failures++;if(failures<=3)Logger.LogWarning("Story observation failed: "+error.Message);}
 }
 /// <summary>
 /// Does nothing until the network, ZDO manager, scene and world generator all exist.
 /// </summary>
 void Tick(){if(ZNet.instance==null || ZDOMan.instance==null || ZNetScene.instance==null)return;string current=CurrentWorld();if(current==null)return;
  if(world!=current){
   // Before switching worlds the old model is closed the same way as in OnDestroy, so nothing from
   // the previous world is lost or mixed in.
   if(model!=null){foreach(Connection peer in connections.Values.ToArray())SessionEnded(peer,"world_changed");if(lootModel!=null)lootModel.Drain(0,true);CloseAllWork("world_changed");SaveCheckpoint(true);Flush();}
   // Clearing model here makes the next branch load the new world's files on the server.
   world=current;token=null;acceptedServer=null;connections.Clear();outgoing.Clear();cache.Clear();roster.Clear();emitted.Clear();model=null;savedCheckpointUtc=default(DateTime);ResetTelemetry();
  }
  bool server=Server();float now=Time.realtimeSinceStartup;
  if(server && collect.Value && model==null){
   Directory.CreateDirectory(directory);StoryState restored=null;string path=Path.Combine(directory,world+"-state.json");
   if(File.Exists(path)){
    // A state file missing deaths, deathIds or links is treated like unparseable JSON: it is
    // copied aside under a random suffix and the model starts fresh, so a bad file is kept rather
    // than overwritten.
    try{restored=JsonConvert.DeserializeObject<StoryState>(File.ReadAllText(path),JsonSettings);if(restored==null||restored.deaths==null||restored.deathIds==null||restored.links==null)throw new Exception("Invalid saved story state");}catch{File.Copy(path,path+".unreadable-"+Guid.NewGuid().ToString("N"));failures++;restored=null;}
   }
   model=new StoryModel(world,restored,WriteEvent);LoadTelemetry();LoadHistory();LoadWork();LoadLoot();WriteOutputGuide();
  }
  List<ZNetPeer> peers=ZNet.instance.GetPeers();
  foreach(ZNetPeer peer in peers){
    if(peer.m_rpc==null)continue;
    Connection state;
    if(!connections.TryGetValue(peer.m_rpc,out state)){
     // A new peer's first hello is delayed 5 s so the connection can settle.
     state=new Connection{helloAt=now+5};connections[peer.m_rpc]=state;
     // Handlers are registered once per connection, on the server for inbound reports and hellos,
     // on the client for the accept and stats reply.
     if(server){peer.m_rpc.Register<int>(Hello,ReceiveHello);peer.m_rpc.Register<string>(Report,ReceiveReport);peer.m_rpc.Register<string>(LootRpc,ReceiveLoot);peer.m_rpc.Register<string>(LedgerRpc,ReceiveLedger);peer.m_rpc.Register<string>(TelemetryRpc,ReceiveTelemetry);peer.m_rpc.Register<string>(MetricsRpc,ReceiveMetrics);peer.m_rpc.Register<string>(SnapshotRpc,ReceiveSnapshot);peer.m_rpc.Register<string>(StatsRequestRpc,ReceiveStatsRequest);}
     else {peer.m_rpc.Register<string>(Accept,ReceiveAccept);peer.m_rpc.Register<string>(StatsResponseRpc,ReceiveStatsResponse);}
    }
    if(!server && send.Value && peer.IsReady() && peer==ZNet.instance.GetServerPeer() && acceptedServer!=peer.m_rpc && now>=state.helloAt){
     // Up to five hellos are sent, 15 s apart, each advertising one less: 5, 4, 3, 2, 1. A server
     // that ignores the higher values can still accept a lower one.
     if(state.received<5){peer.m_rpc.Invoke(Hello,new object[]{5-state.received});state.received++;}
     state.helloAt=now+15;
    }
    if(server && peer.IsReady() && peer.m_characterID!=ZDOID.None){
     // The server refreshes the roster with the peer's host name and cleaned player name on every
     // tick, so the latest identity is kept for characters whose ZDO later disappears.
     ZDO z=ZDOMan.instance.GetZDO(peer.m_characterID);if(z!=null){Entity character=FromZdo(z);if(character!=null){character.player=true;character.account=peer.m_socket.GetHostName();character.name=Clean(peer.m_playerName);roster[character.id]=character;SessionReady(state,character);}}
    }
  }
  // Per-connection loot and ledger sequence and rate state is dropped with the connection so a
  // reconnect starts from zero.
  foreach(ZRpc rpc in connections.Keys.Where(rpc=>!rpc.IsConnected()).ToArray()){if(server)SessionEnded(connections[rpc],"connection_removed");connections.Remove(rpc);lootSequences.Remove(rpc);lootRates.Remove(rpc);ledgerSequences.Remove(rpc);ledgerRates.Remove(rpc);}
  // On a client, losing the accepted server, or never having one, clears every queue and disables
  // each negotiated feature until a new accept arrives.
  if(!server && (acceptedServer==null || !peers.Any(peer=>peer.IsReady() && peer.m_rpc==acceptedServer))){if(acceptedServer!=null){ResetStatsUI();ResetSnapshots();}acceptedServer=null;token=null;outgoing.Clear();healthQueue.Clear();actionQueue.Clear();metricBuffer.Clear();workBuffer.Clear();serverWork=false;serverMetrics=false;serverTelemetry=false;serverLoot=false;lootQueue.Clear();ledgerQueue.Clear();ledgerSequence=0;activityClock.Reset();}
  if(server)TickWork();
  SendTelemetry();
  SendMetrics();
  SendSnapshot();
  TickLoot();
  TickLedger();
  if(!server && send.Value && acceptedServer!=null && token!=null){
   // At most eight reports go out per tick, and only while the health queue is empty; each is
   // stamped with the current token and revalidated, and any that now fail validation are counted
   // as dropped.
   for(int i=0;i<8 && outgoing.Count>0 && healthQueue.Count==0;i++){DeathReport report=outgoing.Dequeue();report.token=token;if(StoryModel.Valid(report,world,ZNet.instance.GetTimeSeconds()))acceptedServer.Invoke(Report,new object[]{JsonConvert.SerializeObject(report)});else dropped++;}
  }
  // Cache entries live 30 s, matching the window Lookup accepts.
  foreach(string id in cache.Where(item=>now-item.Value.time>30).Select(item=>item.Key).ToArray())cache.Remove(id);
  // Caps the roster at 4096 by removing the surplus keys in enumeration order.
  if(roster.Count>4096)foreach(string id in roster.Keys.Take(roster.Count-4096).ToArray())roster.Remove(id);
  // On the server, events are flushed every 2 s and a checkpoint is saved every 15 s.
  if(server && model!=null){if(now>=nextFlush){nextFlush=now+2;Flush();}if(now>=nextSave){nextSave=now+15;SaveCheckpoint(false);}TickRetention();}
 }
 /// <summary>
 /// Rejects versions outside 1–5 and repeats within 3 s. The token is created once per connection,
 /// so repeated hellos get the same token. The version suffix is sent only for version 2 or higher:
 /// a version-1 hello gets "world|token".
 /// </summary>
 void ReceiveHello(ZRpc rpc,int version){try{ZNetPeer sender=Peer(rpc);if(!Server()||!collect.Value||model==null||version<1||version>5||sender==null||!connections.TryGetValue(rpc,out Connection state))return;if(Time.realtimeSinceStartup-state.lastHello<3)return;state.lastHello=Time.realtimeSinceStartup;if(state.token==null){state.token=Guid.NewGuid().ToString("N");state.activityAt=Time.realtimeSinceStartup;}state.version=version;rpc.Invoke(Accept,new object[]{world+"|"+state.token+(version>=2?"|"+version:"")});}catch{failures++;}}
 /// <summary>
 /// Accepts only a short reply from the current server peer that names this world and carries a
 /// GUID token. The optional third part chooses features: any gets telemetry, 3–5 get metrics, 4–5
 /// get work and only 5 gets loot. Every sequence and buffer restarts, so numbering matches the new
 /// token.
 /// </summary>
 void ReceiveAccept(ZRpc rpc,string value){try{if(Server()||!send.Value||value==null||value.Length>80 || ZNet.instance.GetServerPeer()==null || ZNet.instance.GetServerPeer().m_rpc!=rpc)return;string[] parts=value.Split('|');if((parts.Length==2 || parts.Length==3) && parts[0]==world && Guid.TryParse(parts[1],out _) && (parts.Length!=3 || parts[2]=="2" || parts[2]=="3" || parts[2]=="4" || parts[2]=="5")){serverLoot=parts.Length==3 && parts[2]=="5";lootSequence=0;lootQueue.Clear();ledgerQueue.Clear();ledgerSequence=0;serverWork=parts.Length==3 && (parts[2]=="4" || parts[2]=="5");workBuffer.Clear();serverMetrics=parts.Length==3 && (parts[2]=="3" || parts[2]=="4" || parts[2]=="5");metricsSequence=0;metricBuffer.Clear();ResetSnapshots();statsView=null;pendingStatsRequest=null;nextStatsRequest=0;serverTelemetry=parts.Length==3;activityClock.Reset();nextActivity=Time.realtimeSinceStartup+15;sequence=0;acceptedServer=rpc;token=parts[1];Logger.LogInfo("Gameplay reporting accepted by the connected server.");}}catch{failures++;}}
 static ZNetPeer Peer(ZRpc rpc){return ZNet.instance==null?null:ZNet.instance.GetPeers().FirstOrDefault(peer=>peer.m_rpc==rpc);}
 /// <summary>
 /// Each connection may send 512 reports per 10 s window, each at most 4096 characters; anything
 /// over, or arriving before a token was issued, is rejected.
 /// </summary>
 void ReceiveReport(ZRpc rpc,string json){try{ZNetPeer peer=Peer(rpc);if(!Server()||!collect.Value||model==null||peer==null||!connections.TryGetValue(rpc,out Connection state)||state.token==null){rejected++;return;}float now=Time.realtimeSinceStartup;if(now-state.window>=10){state.window=now;state.received=0;}if(++state.received>512||json==null||json.Length>4096){rejected++;return;}
  // The token must match the one this connection was given, so reports cannot carry another
  // session's token.
  DeathReport report=JsonConvert.DeserializeObject<DeathReport>(json,JsonSettings);if(!StoryModel.Valid(report,world,ZNet.instance.GetTimeSeconds()) || report.token!=state.token){rejected++;return;}
  Record(report,peer.m_uid,peer.m_socket.GetHostName(),"client_owner_report; native entity ownership checked; not anti-cheat proof");
 }catch{rejected++;}}
 /// <summary>
 /// Victim and attacker are resolved on the server; the accepted or rejected counter follows
 /// model.Record's result.
 /// </summary>
 void Record(DeathReport report,long sender,string reporter,string evidence){Entity victim=Lookup(report.victim),source=Lookup(report.attacker);if(model.Record(report,sender,reporter,victim,source,evidence,DateTime.UtcNow))accepted++;else rejected++;}
 /// <summary>
 /// Line breaks become spaces, angle brackets are removed and the result is cut to 128 characters;
 /// null stays null.
 /// </summary>
 public static string Clean(string text){if(text==null)return null;text=text.Replace("\r"," ").Replace("\n"," ").Replace("<","").Replace(">","");return text.Length<=128?text:text.Substring(0,128);}
 /// <summary>
 /// Returns null for any prefab without a Character component, so only creatures and players become
 /// entities.
 /// </summary>
 Entity FromZdo(ZDO z){GameObject prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());if(prefab==null||prefab.GetComponent<Character>()==null)return null;
  // Level defaults to 1 when the ZDO has no level value.
  var entity=new Entity{boss=prefab.GetComponent<Character>()!=null && prefab.GetComponent<Character>().IsBoss(),id=z.m_uid.ToString(),prefab=prefab.name,owner=z.GetOwner(),player=prefab.GetComponent<Player>()!=null,level=z.GetInt("level",1)};
  Entity session;
  if(entity.player && roster.TryGetValue(entity.id,out session)){entity.account=session.account;entity.name=session.name;}
  // Server-owned public identity must remain preferred over a native
  // player's transient PlayerProfile name.
  if(entity.player){var peer=ZNet.instance.GetPeers().FirstOrDefault(candidate=>candidate.m_characterID==z.m_uid);if(peer!=null){entity.account=peer.m_socket.GetHostName();entity.name=Clean(peer.m_playerName);}else if(Player.m_localPlayer!=null && Player.m_localPlayer.GetZDOID()==z.m_uid){entity.account="local-host";entity.name=Clean(Player.m_localPlayer.GetPlayerName());}}
  // For players, the roster name is applied first and then overridden by a connected peer's name,
  // or by the local host's own name with account "local-host".
  return entity;
 }
 /// <summary>
 /// Ids must pass StoryModel.Id before being split as "userId:counter". A live ZDO wins; otherwise
 /// a cached entity up to 30 s old is used, then the roster, else null.
 /// </summary>
 Entity Lookup(string id){if(!StoryModel.Id(id))return null;string[] p=id.Split(':');ZDO z=ZDOMan.instance.GetZDO(new ZDOID(long.Parse(p[0]),uint.Parse(p[1])));if(z!=null)return FromZdo(z);if(cache.TryGetValue(id,out Cached item)&&Time.realtimeSinceStartup-item.time<=30)return item.entity;return roster.TryGetValue(id,out Entity player)?player:null;}
 /// <summary>
 /// A Harmony prefix, so the ZDO is still readable; __0 binds the first argument. It snapshots the
 /// entity into the cache for later Lookup calls and, at 4096 entries, counts a drop instead of
 /// growing.
 /// </summary>
 static void BeforeDestroyed(ZDOID __0){Plugin plugin=Instance;if(plugin==null || !Server() || plugin.model==null)return;try{ZDO z=ZDOMan.instance.GetZDO(__0);if(z==null)return;plugin.RememberLootOwner(z);Entity entity=plugin.FromZdo(z);if(entity==null)return;if(plugin.cache.Count>=4096){plugin.dropped++;return;}plugin.cache[entity.id]=new Cached{entity=entity,time=Time.realtimeSinceStartup};}catch{plugin.failures++;}}
}
}
