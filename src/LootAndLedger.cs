/*
 * Tracks, per world, which creature a dropped item came from, which items appeared in the world
 * and which players picked them up, then turns these into story events. Source, Spawn and Acquire
 * record each report id in a shared seen map so a repeated report is ignored. Pickups wait in a
 * queue until their drop has a known creature or five game seconds pass, then Complete links them
 * to a drop record, lowers its remaining count and emits item_acquired. Every entry point then
 * drains the queue and trims old entries by game time. LedgerRules groups inventory stacks by key
 * and compares snapshots to find items that left one place and reached another.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VikingStoryteller
{
    public class LootModel
    {
        public const int Capacity = 4096;
        /// <summary>
        /// Game seconds that sources, drops and seen ids are kept, and also the maximum age a drop
        /// may have when a pickup is linked to it.
        /// </summary>
        public const double Lifetime = 86400;
        public LootState state;
        private readonly Action<StoryEvent> output;
        private readonly List<Pending> pending = new List<Pending>();
        public LootModel(string world, LootState saved, Action<StoryEvent> output)
        {
            // A saved state is reused only if it belongs to the same world and all three maps
            // exist; otherwise the model starts over with empty state for this world.
            state = saved != null && saved.world == world && saved.sources != null && saved.drops != null && saved.seen != null ? saved : new LootState { world = world };
            this.output = output;
        }
        public static bool Valid(LootReport r, double now)
        {
            // Reports more than 120 game seconds from now in either direction are rejected, e.g.
            // now 1000 and gameTime 1121 fails.
            if (r == null || !Guid.TryParse(r.id, out _) || !StoryModel.Id(r.drop) || double.IsNaN(r.gameTime) || double.IsInfinity(r.gameTime) || Math.Abs(now - r.gameTime) > 120) return false;
            // Summing the coordinates lets one NaN or infinity check cover all three.
            if (float.IsNaN(r.x + r.y + r.z) || float.IsInfinity(r.x + r.y + r.z) || Math.Abs(r.x) > 12000 || Math.Abs(r.z) > 12000 || r.y < -200 || r.y > 10000) return false;
            // Source reports need only a creature id; their item fields are not checked.
            if (r.kind == "source") return StoryModel.Id(r.creature);
            if (r.kind != "spawned" && r.kind != "acquired") return false;
            if (r.quantity <1 || r.quantity>10000 || r.item == null || r.integration == null || r.integration.Length > 32 || !EquipmentRules.Valid(new EquipmentReport{integration="active",items=new[]{r.item}})) return false;
            return r.kind == "spawned" ? StoryModel.Id(r.source) : StoryModel.Id(r.player);
        }
        public bool Source(LootReport r, Entity creature)
        {
            // The creature checks come before Once, so a report rejected here does not use up its
            // id in seen.
            if (creature == null || creature.player || creature.id != r.creature || !Once(r)) return false;
            state.sources[r.drop] = new LootOrigin { creature = creature, time = r.gameTime };
            // Drops whose spawn time is at most one second before the source report get the
            // creature attached, e.g. source at 100 links a drop at 99.5 but not one at 98.
            foreach (LootDropRecord d in state.drops.Values.Where(d => d.creature == null && d.report.source == r.drop && d.report.gameTime >= r.gameTime - 1)) d.creature = creature;
            Drain(r.gameTime, false); Trim(ZNet.instance.GetTimeSeconds()); return true;
        }
        private bool Once(LootReport r)
        {
            if (state.seen.ContainsKey(r.id)) return false; state.seen[r.id] = r.gameTime; return true;
        }
        public bool Spawn(LootReport r, Entity directSource)
        {
            // Once runs first, so a report for an already known drop still marks its id as seen.
            if (!Once(r) || state.drops.ContainsKey(r.drop)) return false;
            Entity source = directSource;
            if (source == null && state.sources.TryGetValue(r.source, out LootOrigin origin)) source = origin.creature;
            // A given source is dropped if it is a player, or if its id differs from the reported
            // source and no origin is recorded for that source.
            if (source != null && (source.player || source.id != r.source && !state.sources.ContainsKey(r.source))) source = null;
            state.drops[r.drop] = new LootDropRecord { report = r, creature = source, remaining = r.quantity };
            Emit(r, "loot_spawned", source, null, new LootInfo { drop = r.drop, item = r.item, quantity = r.quantity, source = source, integration = r.integration, origin = source == null ? "unknown" : "observed_creature_drop", spawnEvent = r.id });
            Drain(r.gameTime, false); Trim(ZNet.instance.GetTimeSeconds()); return true;
        }
        public bool Acquire(LootReport r, Entity player, string reporter)
        {
            if (player == null || !player.player || player.id != r.player || string.IsNullOrEmpty(player.account) || !Once(r)) return false;
            // The queue holds at most 128 pickups; the oldest is completed early to make room.
            if (pending.Count >= 128) Complete(pending[0]);
            pending.Add(new Pending { report = r, player = player, reporter = reporter, until = r.gameTime + 5 });
            Drain(r.gameTime, false); Trim(ZNet.instance.GetTimeSeconds()); return true;
        }
        public bool PlayerDrop(LedgerReport r, Entity player)
        {
            // Records a player's single-stack world drop as a spawned record with the player as
            // creature, so later pickups link as observed_player_drop; it emits nothing and does
            // not mark its id as seen.
            if (r == null || player == null || !player.player || player.id != r.player || r.operation != "player_drop" || r.to == null || r.to.kind != "world" || !StoryModel.Id(r.to.id) || r.items == null || r.items.Length != 1 || state.drops.ContainsKey(r.to.id)) return false;
            LedgerChange c = r.items[0];
            LootReport spawn = new LootReport { id = r.id, kind = "spawned", drop = r.to.id, source = player.id, item = c.item, quantity = c.quantity, integration = r.integration, gameTime = r.gameTime, x = r.to.x, y = r.to.y, z = r.to.z };
            state.drops[r.to.id] = new LootDropRecord { report = spawn, creature = player, remaining = c.quantity };
            Drain(r.gameTime, false); Trim(ZNet.instance.GetTimeSeconds()); return true;
        }
        public void Drain(double now, bool force)
        {
            // Iterates a copy because Complete removes entries; a pickup completes when forced,
            // when its deadline passes, or once its drop has a creature.
            foreach (Pending p in pending.ToArray()) if (force || now >= p.until || state.drops.TryGetValue(p.report.drop, out LootDropRecord d) && d.creature != null) Complete(p);
        }
        private void Complete(Pending p)
        {
            pending.Remove(p); LootReport r = p.report;
            // Linking needs enough remaining quantity, a drop no more than one second after the
            // pickup, an age within Lifetime and the same item. A drop of 5 then pickups of 3 and
            // 3 links the first, leaving 2, and the second reports origin unknown.
            bool linked = state.drops.TryGetValue(r.drop, out LootDropRecord d) && d.remaining >= r.quantity && d.report.gameTime <= r.gameTime + 1 && r.gameTime - d.report.gameTime <= Lifetime && SameItem(d.report.item, r.item);
            if (linked) d.remaining -= r.quantity;
            LootInfo info = new LootInfo { drop = r.drop, item = r.item, quantity = r.quantity, integration = r.integration, source = linked ? d.creature : null, spawnEvent = linked ? d.report.id : null, origin = linked && d.creature != null ? (d.creature.player ? "observed_player_drop" : "observed_creature_drop") : "unknown" };
            Emit(r, "item_acquired", p.player, p.reporter, info);
        }
        /// <summary>
        /// Items match only if prefab, quality, rarity and every effect pair in order are equal; a
        /// missing effects array never matches.
        /// </summary>
        public static bool SameItem(EquipmentItem a,EquipmentItem b){ return a!=null&&b!=null&&a.effects!=null&&b.effects!=null&&a.prefab==b.prefab&&a.quality==b.quality&&a.rarity==b.rarity&&a.effects.Length==b.effects.Length&&a.effects.Zip(b.effects,(x,y)=>x!=null&&y!=null&&x.effect==y.effect&&x.value==y.value).All(v=>v); }
        private void Emit(LootReport r, string kind, Entity subject, string reporter, LootInfo info)
        {
            // observedUtc is wall-clock time in round-trip format, while gameTime comes from the
            // report.
            output(new StoryEvent { id=r.id, world=state.world, kind=kind, observedUtc=DateTime.UtcNow.ToString("o"), gameTime=r.gameTime, victim=subject, reporter=reporter, loot=info, x=r.x,y=r.y,z=r.z, evidence="Observed world-item creation or successful inventory addition; source linked only by world-scoped network identity. Not anti-cheat proof." });
        }
        public void Trim(double now)
        {
            // Entries older than Lifetime or more than 120 seconds in the future relative to now
            // are removed.
            foreach (string s in state.sources.Where(x=>now-x.Value.time>Lifetime || x.Value.time>now+120).Select(x=>x.Key).ToArray()) state.sources.Remove(s);
            foreach (string s in state.drops.Where(x=>now-x.Value.report.gameTime>Lifetime || x.Value.report.gameTime>now+120).Select(x=>x.Key).ToArray()) state.drops.Remove(s);
            foreach (string s in state.seen.Where(x=>now-x.Value>Lifetime || x.Value>now+120).Select(x=>x.Key).ToArray()) state.seen.Remove(s);
            // Then each map is cut to its cap by removing the oldest entries; seen ids keep twice
            // Capacity so dedupe outlives the records.
            foreach (string s in state.sources.OrderBy(x=>x.Value.time).Take(Math.Max(0, state.sources.Count - Capacity)).Select(x=>x.Key).ToArray()) state.sources.Remove(s);
            // Take removes only the overflow, e.g. 4100 drops removes the 4 oldest.
            foreach (string s in state.drops.OrderBy(x=>x.Value.report.gameTime).Take(Math.Max(0, state.drops.Count - Capacity)).Select(x=>x.Key).ToArray()) state.drops.Remove(s);
            foreach (string s in state.seen.OrderBy(x=>x.Value).Take(Math.Max(0, state.seen.Count - 2 * Capacity)).Select(x=>x.Key).ToArray()) state.seen.Remove(s);
        }
        private class Pending { public LootReport report; public Entity player; public string reporter; public double until; }
    }
    public class LedgerPlace { public string kind,id,name,slot; public float x,y,z; }
    public class LedgerStack { public string key; public EquipmentItem item; public int quantity; }
    public class LedgerChange { public EquipmentItem item; public string fingerprint; public int quantity; }
    /// <summary>
    /// serverObserved is kept out of JSON, so it cannot be set from a payload.
    /// </summary>
    public class LedgerReport { public string id,player,operation,integration,transaction; public LedgerPlace from,to; public LedgerChange[] items; public double gameTime; public long actorPeer; public bool automated;  [JsonIgnore] internal bool serverObserved; }
    public static class LedgerRules
    {
        /// <summary>
        /// Stacks sharing a key are summed and keep the first stack's item, e.g. two stacks of 3
        /// and 4 become one of 7.
        /// </summary>
        public static Dictionary<string,LedgerStack> Aggregate(IEnumerable<LedgerStack> items){ return items.GroupBy(x=>x.key).ToDictionary(g=>g.Key,g=>new LedgerStack{key=g.Key,item=g.First().item,quantity=g.Sum(x=>x.quantity)}); }
        public static LedgerChange[] Losses(Dictionary<string,LedgerStack> before,Dictionary<string,LedgerStack> after){
            // Gives how much each key dropped from before to after, keeping only positive amounts;
            // keys present only in after are ignored.
            return before.Select(k=>new LedgerChange{fingerprint=k.Key,item=k.Value.item,quantity=k.Value.quantity-(after.ContainsKey(k.Key)?after[k.Key].quantity:0)}).Where(x=>x.quantity>0).ToArray();
        }
        public static LedgerChange[] Moved(Dictionary<string,LedgerStack> fromBefore,Dictionary<string,LedgerStack> fromAfter,Dictionary<string,LedgerStack> toBefore,Dictionary<string,LedgerStack> toAfter){
            LedgerChange[] losses=Losses(fromBefore,fromAfter);
            // Calling Losses with the snapshots swapped yields what the destination gained.
            Dictionary<string,LedgerChange> gains=Losses(toAfter,toBefore).ToDictionary(x=>x.fingerprint,x=>x);
            // Moved amount per fingerprint is the smaller of loss and gain, e.g. 10 lost and 7
            // gained gives 7.
            return losses.Where(x=>gains.ContainsKey(x.fingerprint)).Select(x=>new LedgerChange{fingerprint=x.fingerprint,item=x.item,quantity=Math.Min(x.quantity,gains[x.fingerprint].quantity)}).Where(x=>x.quantity>0).ToArray();
        }
        /// <summary>
        /// Only player and container places need a valid id; the coordinate bounds match those in
        /// LootModel.Valid.
        /// </summary>
        public static bool Place(LedgerPlace p){return p!=null&&MetricBuffer.Name(p.kind)&&(p.name==null||MetricBuffer.Name(p.name))&&(p.slot==null||MetricBuffer.Name(p.slot)) && (p.kind=="player"||p.kind=="container"||p.kind=="world"||p.kind=="consumed"||p.kind=="produced") && ((p.kind=="player"||p.kind=="container") ? StoryModel.Id(p.id) : true) && !float.IsNaN(p.x+p.y+p.z)&&!float.IsInfinity(p.x+p.y+p.z)&&Math.Abs(p.x)<=12000 && Math.Abs(p.z)<=12000 && p.y>=-200 && p.y<=10000;}
        /// <summary>
        /// Automated reports must carry no player, others a valid player id; 1 to 64 items, each
        /// with quantity 1 to 100000.
        /// </summary>
        public static bool Valid(LedgerReport r,double now){return r!=null&&Guid.TryParse(r.id,out _)&&(r.automated?string.IsNullOrEmpty(r.player):StoryModel.Id(r.player))&&Place(r.from)&&Place(r.to)&&MetricBuffer.Name(r.operation)&&MetricBuffer.Name(r.integration)&&(r.transaction==null||r.transaction.Length<=128)&&!double.IsNaN(r.gameTime)&&!double.IsInfinity(r.gameTime)&&Math.Abs(now-r.gameTime)<=120&&r.items!=null&&r.items.Length>0&&r.items.Length<=64&&r.items.All(x=>x!=null&&x.quantity>0 && x.quantity<=100000 && x.fingerprint!=null && x.fingerprint.Length<=128 && EquipmentRules.Valid(new EquipmentReport{integration="active",items=new[]{x.item}}));}
    }
}
