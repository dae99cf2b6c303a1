/*
 * Keeps per-player combat, activity, action and counter statistics, and rebuilds who damaged a
 * victim before it died. TelemetryModel checks health, activity and action reports and folds them
 * into PlayerStats stored by account in its state. For each victim id it also holds an in-memory
 * encounter, which Death consumes and removes to build a damage breakdown. ActivityClock splits
 * sampled time into active, idle and unobserved seconds for an ActivityReport, and MetricBuffer
 * gathers counter changes per key, drains them oldest first and folds them into capped totals.
 * SnapshotRules checks player snapshots and compares skill levels between consecutive ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace VikingStoryteller {
    public class TelemetryModel {
        /// <summary>
        /// Encounters are keyed by victim entity id and live only in memory, outside state, so a
        /// restart loses them; the count is capped at 2048.
        /// </summary>
        private readonly Dictionary<string, Encounter> encounters = new Dictionary<string, Encounter>();
        public TelemetryState state;
        public TelemetryModel(string world, TelemetryState saved) {
            // Saved state is reused only when it belongs to the same world and has a players
            // dictionary; otherwise a fresh state starts with a round-trip ("o") UTC timestamp.
            state = saved != null && saved.world == world && saved.players != null ? saved : new TelemetryState { world = world, sinceUtc = DateTime.UtcNow.ToString("o") };
        }
        /// <summary>
        /// NaN and both infinities fail, so every range check below can assume a real number.
        /// </summary>
        public static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        public static bool Valid(HealthReport r, double now) {
            // The game time must lie within 120 seconds of now in either direction, and health
            // values must lie in [0, 1e8] with a positive maximum. The before != after check means
            // every accepted report moves health one way or the other.
            return r != null && StoryModel.Id(r.victim) && (r.attacker == null || StoryModel.Id(r.attacker)) && (r.attribution == null || r.attribution == "observed_status_effect_source") && r.cause != null && r.cause.Length <= 64 && Finite(r.gameTime) && Math.Abs(now - r.gameTime) <= 120 && Finite(r.before) && Finite(r.after) && Finite(r.maximum) && r.maximum > 0 && r.maximum <= 1e8 && r.before >= 0 && r.before <= 1e8 && r.after >= 0 && r.after <= 1e8 && r.before != r.after;
        }
        /// <summary>
        /// The sender must own the victim entity, and the ids and player flag must match the
        /// report; a player victim must also carry an account, because stats are keyed by it.
        /// </summary>
        public static bool Authorized(HealthReport r, long sender, Entity victim) { return victim != null && victim.id == r.victim && victim.owner == sender && victim.player == r.player && (!r.player || !string.IsNullOrEmpty(victim.account)); }
        public PlayerStats Player(Entity e) {
            if (e == null || !e.player || string.IsNullOrEmpty(e.account)) return null;
            // Once 1024 accounts are tracked, new accounts get null and are not counted, while
            // existing ones keep updating.
            if (!state.players.TryGetValue(e.account, out var p)) { if (state.players.Count >= 1024) return null; state.players[e.account] = p = new PlayerStats { account = e.account }; }
            p.name = e.name; return p;
        }
        /// <summary>
        /// The attacker id from the report still keys contributions even when the attacker entity
        /// is discarded.
        /// </summary>
        public void Health(HealthReport r, Entity victim, Entity attacker) {
            // An entity whose id disagrees with the report is dropped, so no kills, damage or
            // contribution entity go to the wrong entity.
            if (attacker != null && attacker.id != r.attacker) attacker = null;
            // Since Valid rejects before == after, exactly one of these is positive: before 80,
            // after 65 gives loss 15 and gain 0.
            double loss = Math.Max(0, r.before - r.after), gain = Math.Max(0, r.after - r.before);
            var vp = Player(victim); var ap = Player(attacker);
            // Reports that HealthCapacity.IsClamp accepts count only as capacity lost. They add no
            // damage, healing or source and never open or close an encounter, but they do advance
            // the stored health so the next report is not counted as a gap.
            if (HealthCapacity.IsClamp(r)) {
                if (vp != null) vp.healthCapacityLost += loss;
                // Only a report that is not older than the last observation moves the stored
                // health, so continuity is always checked against the newest value.
                if (encounters.TryGetValue(r.victim, out var retained) && r.gameTime >= retained.lastObservation) { retained.lastObservation = r.gameTime; retained.lastHealth = r.after; retained.healthKnown = true; }
            } else {
            if (vp != null) { vp.damageTaken += loss; vp.healthRestored += gain; vp.healthSamples++; }
            if (ap != null) { if (victim.player) ap.damageToPlayers += loss; else ap.damageToCreatures += loss; ap.healthSamples++; }
            encounters.TryGetValue(r.victim, out var encounter);
            if (encounter != null) {
                // A report older than the newest one seen is counted but leaves lastHealth alone.
                if (r.gameTime < encounter.lastObservation) encounter.outOfOrder++;
                else {
                    // A gap means an unreported change happened: if the last known health was 60
                    // and this report starts at 55, the 5-point jump exceeds .05 and counts.
                    if (encounter.healthKnown && Math.Abs(r.before - encounter.lastHealth) > .05) encounter.gaps++;
                    encounter.lastObservation = r.gameTime; encounter.lastHealth = r.after; encounter.healthKnown = true;
                }
            }
            if (gain > 0) {
                if (encounter != null) encounter.healing += gain;
                // Healing to within .01 of maximum ends the encounter, unless a loss with a later
                // game time was already recorded. A death after that finds no observations.
                if (r.after >= r.maximum - .01 && (encounter == null || r.gameTime >= encounter.lastLoss)) encounters.Remove(r.victim);
            }
            else {
                // A first loss, or one more than 120 seconds after the previous loss, starts a new
                // encounter and discards the earlier sources.
                if (encounter == null || r.gameTime - encounter.lastLoss > 120) {
                    // At 2048 encounters, the one whose last loss is oldest is evicted; this sorts
                    // every entry.
                    if (encounters.Count >= 2048) encounters.Remove(encounters.OrderBy(p => p.Value.lastLoss).First().Key);
                    // full records whether the victim was within .01 of maximum before this first
                    // loss.
                    encounters[r.victim] = encounter = new Encounter { start = r.gameTime, full = r.before >= r.maximum - .01, lastObservation = r.gameTime, lastHealth = r.after, healthKnown = true };
                }
                encounter.lastLoss = Math.Max(encounter.lastLoss, r.gameTime);
                // A known attacker keys by entity id, so its hits add up; unattributed damage is
                // keyed by cause, so equal causes merge.
                string key = r.attacker == null ? "cause:" + r.cause : "entity:" + r.attacker;
                if (!encounter.sources.TryGetValue(key, out var c)) {
                    // Once 63 distinct sources exist, each new source pools into a single overflow
                    // entry, so there are never more than 64 entries.
                    if (encounter.sources.Count >= 63) { key = "overflow"; encounter.limited = true; }
                    if (!encounter.sources.TryGetValue(key, out c)) encounter.sources[key] = c = new Contribution { entityId = key == "overflow" ? null : r.attacker, entity = key == "overflow" ? null : attacker, cause = key == "overflow" ? "other_sources_over_limit" : r.attacker == null ? r.cause : "entity_damage" };
                }
                // The entity is filled in later when the contribution was created by a report
                // whose attacker entity was not available.
                if (c.entity == null && key != "overflow" && attacker != null) c.entity = attacker;
                c.damage += loss; c.hits++;
            }
            }
        }
        /// <summary>
        /// Deaths and kills are counted even when no breakdown can be built. Removing the encounter
        /// means a later death starts from nothing.
        /// </summary>
        public DamageBreakdown Death(StoryEvent death) {
            var vp = Player(death.victim); var ap = Player(death.attacker);
            if (vp != null) vp.deaths++;
            if (ap != null) { if (death.victim.player) ap.playerKills++; else ap.creatureKills++; }
            if (!encounters.TryGetValue(death.victim.id, out var encounter)) return new DamageBreakdown { coverage = "unavailable: no health-loss observations for this death", contributions = new Contribution[0] };
            encounters.Remove(death.victim.id);
            // The encounter has already been removed here, so an expired one is discarded as well.
            if (death.gameTime - encounter.lastLoss > 120) return new DamageBreakdown { coverage = "unavailable: previous encounter expired", contributions = new Contribution[0] };
            var ordered = encounter.sources.Values.OrderByDescending(c => c.damage).ToArray();
            double total = ordered.Sum(c => c.damage);
            // Percentages share the observed total: damages of 30 and 10 give 75 and 25.
            foreach (var c in ordered) c.percent = total > 0 ? 100 * c.damage / total : 0;
            // Each distinct player account among the contributors gets one assist. The killer's
            // own account is skipped, and no assists are given at all when the victim is a player.
            foreach (var g in ordered.Where(c => c.entity != null && c.entity.player && !string.IsNullOrEmpty(c.entity.account)).Select(c => c.entity).GroupBy(p => p.account).Select(g => g.First())) {
                if (death.victim.player || ap != null && g.account == ap.account) continue;
                var p = Player(g); if (p != null) p.assists++;
            }
            return new DamageBreakdown {
                fromGameTime = encounter.start, toGameTime = death.gameTime, totalDamage = total, healing = encounter.healing,
                startedAtFullHealth = encounter.full, sourceLimitReached = encounter.limited, contributions = ordered,
                healthContinuityGaps = encounter.gaps, outOfOrderReports = encounter.outOfOrder,
                coverage = ((encounter.gaps > 0 || encounter.outOfOrder > 0) ? "Incomplete chronology: health continuity gaps or out-of-order reports detected. " : "") + "Observed damage only; missing reporters, ownership races, restarts and unobserved health changes can leave gaps."
            };
        }
        public static bool Valid(ActivityReport r) {
            // Each report may cover at most 30.01 seconds of active plus AFK time, and at most
            // 3600 unobserved seconds.
            return r != null && StoryModel.Id(r.player) && Finite(r.activeSeconds) && Finite(r.afkSeconds) && r.activeSeconds >= 0 && r.afkSeconds >= 0 && r.activeSeconds + r.afkSeconds <= 30.01 && Finite(r.unobservedSeconds) && r.unobservedSeconds >= 0 && r.unobservedSeconds <= 3600;
        }
        public void Activity(Entity player, ActivityReport r) {
            var p = Player(player); if (p == null) return;
            p.activeSeconds += r.activeSeconds; p.afkSeconds += r.afkSeconds; p.unobservedSeconds += r.unobservedSeconds; p.activitySamples++;
        }
        /// <summary>
        /// Names may contain only letters, digits, underscore, hyphen, space and parentheses. A
        /// non-finite coordinate makes the sum non-finite, so one check covers all three.
        /// </summary>
        public static bool Valid(ActionReport r, double now) { return r != null && StoryModel.Id(r.player) && (r.kind == "emote" || r.kind == "piece_placed") && !string.IsNullOrEmpty(r.name) && r.name.Length <= 128 && r.name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ' || c == '(' || c == ')') && Finite(r.gameTime) && Math.Abs(now - r.gameTime) <= 120 && Finite(r.x + r.y + r.z) && Math.Abs(r.x) <= 12000 && Math.Abs(r.z) <= 12000 && r.y >= -200 && r.y <= 10000; }
        public void Action(Entity player, ActionReport r) {
            var p = Player(player); if (p == null) return;
            if (r.kind == "emote") p.emotes++; else if (r.kind == "piece_placed") p.piecesPlaced++;
            p.actionSamples++;
        }
        private class Encounter {
            public double start, lastLoss, healing, lastObservation, lastHealth; public bool healthKnown; public int gaps, outOfOrder; public bool full, limited;
            public Dictionary<string, Contribution> sources = new Dictionary<string, Contribution>();
        }
    }
    public class ActivityClock {
        /// <summary>
        /// A last value of -1 marks the clock as not started; lastInput is the time of the latest
        /// input.
        /// </summary>
        public double active, idle, unknown; public bool afk; double last = -1, lastInput;
        public void Reset() { last = -1; active = idle = unknown = 0; afk = false; }
        public void Sample(double now, bool input, double threshold) {
            // The first sample only sets the reference times and counts nothing.
            if (last < 0) { last = lastInput = now; return; }
            double elapsed = now - last; last = now;
            // A backward or longer-than-5-second interval is not split into active and idle;
            // longer ones add to unknown, capped at 3600.
            if (elapsed < 0 || elapsed > 5) {
                // Container stalls or clock changes are not evidence about human input.
                if (elapsed > 5) unknown = Math.Min(3600, unknown + elapsed);
                if (input) lastInput = now;
                afk = now - lastInput >= threshold;
                return;
            }
            // Idle time is the part of the interval after lastInput + threshold. With lastInput
            // 10, threshold 60 and interval 68..72, idle starts at 70, so 2 seconds are idle and 2
            // active. Input is applied only afterwards.
            double wasIdle = Math.Max(0, now - Math.Max(now - elapsed, lastInput + threshold));
            idle += wasIdle; active += elapsed - wasIdle; if (input) lastInput = now; afk = now - lastInput >= threshold;
        }
        /// <summary>
        /// Only the totals reset; afk, last and lastInput carry over into the next period.
        /// </summary>
        public ActivityReport Drain(string player) { var r = new ActivityReport { player = player, activeSeconds = active, afkSeconds = idle, unobservedSeconds = unknown, afk = afk }; active = idle = unknown = 0; return r; }
    }
    public class MetricDelta { public string group, name, operation; public double increases, decreases; public double firstTime, lastTime; public int observations; }
    public class MetricReport { public string player; public MetricDelta[] changes; }
    public class MetricTotal { public double increases, decreases; public long observations; }
    public class PlayerMetricTotals { public Dictionary<string,MetricTotal> values=new Dictionary<string,MetricTotal>(); public long overflowedNames; }
    public class MetricBuffer {
        /// <summary>
        /// Pending deltas are keyed by Key and capped at 512; further new keys are counted as
        /// dropped.
        /// </summary>
        readonly Dictionary<string, MetricDelta> pending = new Dictionary<string, MetricDelta>();
        object profileIdentity;
        public long dropped;
        public int Count { get { return pending.Count; } }
        /// <summary>
        /// Name forbids '/', and group and operation come from fixed sets, so distinct triples
        /// always give distinct keys.
        /// </summary>
        public static string Key(string group,string name,string operation){ return group+"/"+operation+"/"+name; }
        public static bool Name(string s){ return !string.IsNullOrEmpty(s)&&s.Length<=128&&s.All(c=>!char.IsControl(c)&&c!='<'&&c!='>'&&c!='/'&&c!='\\'); }
        public static bool Group(string s){ return s=="native"||s=="pickup"||s=="craft"||s=="harvest"||s=="food"||s=="build"||s=="enemy_credit"; }
        public static bool Valid(MetricDelta d,double now){ return d!=null&&Group(d.group)&&Name(d.name)&&(d.operation=="increment"||d.operation=="set")&&TelemetryModel.Finite(d.increases)&&TelemetryModel.Finite(d.decreases)&&d.increases>=0&&d.decreases>=0&&d.increases+d.decreases>0&&d.increases+d.decreases<=1e8&&d.observations>0&&d.observations<=100000&&TelemetryModel.Finite(d.firstTime)&&TelemetryModel.Finite(d.lastTime)&&d.firstTime<=d.lastTime&&now-d.firstTime<=120&&d.lastTime-now<=5; }
        public void Observe(string group,string name,string operation,double before,double after,double time){
            // Invalid input is counted as dropped, while an unchanged value returns without
            // counting.
            if(!Group(group)||!Name(name)||(operation!="increment"&&operation!="set")||!TelemetryModel.Finite(before)||!TelemetryModel.Finite(after)||!TelemetryModel.Finite(time)||Math.Abs(after-before)>1e8){dropped++;return;}
            if(before==after)return;string k=Key(group,name,operation);if(!pending.TryGetValue(k,out var d)){ if(pending.Count>=512){dropped++;return;} pending[k]=d=new MetricDelta{group=group,name=name,operation=operation,firstTime=time,lastTime=time};}
            double inc=Math.Max(0,after-before),dec=Math.Max(0,before-after);
            // A change that would pass 100000 observations or a total of 1e8, or that is older
            // than lastTime, is dropped as a whole.
            if(d.observations>=100000||d.increases+d.decreases+inc+dec>1e8||time<d.lastTime){dropped++;return;}
            d.increases+=inc;d.decreases+=dec;d.observations++;d.lastTime=time;
        }
        /// <summary>
        /// The entries with the oldest firstTime leave first, up to limit; the rest stay pending.
        /// </summary>
        public MetricDelta[] Drain(int limit){ var r=pending.Values.OrderBy(d=>d.firstTime).Take(limit).ToArray();foreach(var d in r)pending.Remove(Key(d.group,d.name,d.operation));return r; }
        /// <summary>
        /// Entries that are stale (firstTime more than 120 s before now) or invalid are removed and
        /// count their observations as dropped. At most 32 are then drained, and a negative limit
        /// drains none.
        /// </summary>
        public MetricDelta[] DrainValid(int limit,double now){ foreach(var d in pending.Values.Where(d=>!Valid(d,now)).ToArray()){pending.Remove(Key(d.group,d.name,d.operation));dropped+=Math.Max(1,d.observations);} return Drain(Math.Max(0,Math.Min(32,limit))); }
        /// <summary>
        /// A different profile object, compared by reference, discards everything pending, so
        /// deltas never carry across profiles.
        /// </summary>
        public void BindProfile(object profile){ if(!ReferenceEquals(profileIdentity,profile)){pending.Clear();profileIdentity=profile;} }
        public void Clear(){pending.Clear();profileIdentity=null;}
        /// <summary>
        /// After 4096 distinct keys, new names only raise overflowedNames, while existing keys keep
        /// accumulating.
        /// </summary>
        public static void Apply(PlayerMetricTotals totals,MetricDelta d){ string k=Key(d.group,d.name,d.operation); if(!totals.values.TryGetValue(k,out var t)){ if(totals.values.Count>=4096){totals.overflowedNames++;return;} totals.values[k]=t=new MetricTotal();} t.increases+=d.increases;t.decreases+=d.decreases;t.observations+=d.observations; }
    }
    public class SkillSnapshot { public string name; public double level; }
    public class SkillChange { public string name; public double before, after; }
    public class FoodSnapshot { public string prefab; public double remainingSeconds, remainingHealth; }
    public class PlayerSnapshot { public string player,biome,weapon; public double gameTime,health,maxHealth,stamina,maxStamina,eitr,maxEitr,armor,carryWeight,maxCarryWeight; public float x,y,z; public int comfort, weaponQuality; public bool dead,sleeping,swimming,running,aboard,encumbered; public SkillSnapshot[] skills; public FoodSnapshot[] foods; }
    public class SnapshotContext { public string scope="Sampled current state, not lifetime progress. Skill changes are differences between nearby reports in the same connection; cause is unknown."; public bool baseline; public double gapSeconds; public SkillChange[] skillChanges; }
    public class BiomeTransition { public string from,to; public double intervalSeconds; }
    public class SessionInfo { public string id,reason; public int protocol; public double observedSeconds; }
    public static class SnapshotRules {
        static bool Number(double n,double max){ return TelemetryModel.Finite(n)&&n>=0&&n<=max;}
        /// <summary>
        /// Skill names must be unique because Compare builds a dictionary from the previous
        /// snapshot's skills.
        /// </summary>
        public static bool Valid(PlayerSnapshot s,double now){ return s!=null&&StoryModel.Id(s.player)&&MetricBuffer.Name(s.biome)&&(s.weapon==null||MetricBuffer.Name(s.weapon))&&s.weaponQuality>=0&&s.weaponQuality<=10000&&TelemetryModel.Finite(s.gameTime)&&Math.Abs(now-s.gameTime)<=120&&TelemetryModel.Finite(s.x+s.y+s.z)&&Math.Abs(s.x)<=12000&&Math.Abs(s.z)<=12000&&s.y>=-200&&s.y<=10000&&Number(s.health,1e8)&&Number(s.maxHealth,1e8)&&s.maxHealth>0&&Number(s.stamina,1e8)&&Number(s.maxStamina,1e8)&&Number(s.eitr,1e8)&&Number(s.maxEitr,1e8)&&Number(s.armor,1e8)&&Number(s.carryWeight,1e8)&&Number(s.maxCarryWeight,1e8)&&s.comfort>=0&&s.comfort<=10000&&s.skills!=null&&s.skills.Length<=128&&s.skills.All(k=>k!=null&&MetricBuffer.Name(k.name)&&Number(k.level,10000))&&s.skills.Select(k=>k.name).Distinct().Count()==s.skills.Length&&s.foods!=null&&s.foods.Length<=16&&s.foods.All(f=>f!=null&&MetricBuffer.Name(f.prefab)&&Number(f.remainingSeconds,1e7)); }
        public static SnapshotContext Compare(PlayerSnapshot previous,PlayerSnapshot current,bool sameCharacter){
            // The snapshot is a baseline, with no skill changes, when there is no previous one, a
            // different character, or a gap that is not positive or exceeds 120 s. Reports at 100
            // and 130 give a 30-second gap and are compared.
            double gap=previous==null?0:current.gameTime-previous.gameTime; bool baseline=previous==null||!sameCharacter||gap<=0||gap>120; var changes=new List<SkillChange>();
            // Only skills present in both snapshots that changed by at least .01 are listed; newly
            // appearing skills are ignored.
            if(!baseline){var old=previous.skills.ToDictionary(k=>k.name,k=>k.level);foreach(var k in current.skills)if(old.TryGetValue(k.name,out var b)&&Math.Abs(k.level-b)>=.01)changes.Add(new SkillChange{name=k.name,before=b,after=k.level});}
            return new SnapshotContext{baseline=baseline,gapSeconds=Math.Max(0,gap),skillChanges=changes.ToArray()};
        }
    }
    public class DisplayMetric { public string category,name,operation; public double increases,decreases; }
}
