/*
 * Reads enchantment data for equipped items from the EpicLoot assembly by reflection, and enforces
 * disk retention for a world's telemetry files. The adapter finds the API once, then turns each
 * item into a sorted, size-capped report; any failure falls back to an empty report. Retention
 * follows a fixed order: it rewrites and reads back the lifetime ledger, then gzip-compresses old
 * or oversized rolled JSONL files with a hash check, then deletes archives that are too old or too
 * large, and finally writes a summary. The loot classes at the end only hold data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace VikingStoryteller
{
    /// <summary>
    /// The status field moves from "absent" to "active" or "unsupported". Discover runs only once,
    /// so after a failed read sets "unsupported", every later read of this instance returns an
    /// empty report.
    /// </summary>
    public class EpicLootAdapter {
        MethodInfo getMagic;
        bool checkedApi;
        public string status = "absent";
        /// <summary>
        /// The checkedApi flag is set before the lookup. If EpicLoot is not loaded yet, the status
        /// stays "absent" for good, even if the assembly loads later.
        /// </summary>
        void Discover() {
            if (checkedApi) return;
            checkedApi = true;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "EpicLoot");
            if (assembly == null) return;
            var extensions = assembly.GetType("EpicLoot.ItemDataExtensions");
            // Only a public static GetMagicItem that takes exactly one ItemDrop.ItemData parameter
            // is accepted. Any other signature leaves status "unsupported".
            getMagic = extensions == null ? null : extensions.GetMethod("GetMagicItem", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
            status = getMagic == null ? "unsupported" : "active";
        }
        /// <summary>
        /// Looks for a public field first and then a property with the given name. If neither
        /// exists it returns null, which callers treat as metadata they cannot use.
        /// </summary>
        static object Member(object value, string name) {
            var type = value.GetType(); var field = type.GetField(name);
            if (field != null) return field.GetValue(value);
            var property = type.GetProperty(name);
            return property == null ? null : property.GetValue(value, null);
        }
        public EquipmentReport Read(IEnumerable<ItemDrop.ItemData> equipped, bool enabled) {
            if (!enabled) return new EquipmentReport { integration = "disabled", items = new EquipmentItem[0] };
            // Any exception in this block, from reflection, conversion or validation, is caught
            // below. The catch sets status to "unsupported" and returns an empty item list.
            try {
                Discover();
                if (status != "active") return new EquipmentReport { integration = status, items = new EquipmentItem[0] };
                var items = new List<EquipmentItem>();
                // Take(16) is applied before null entries are skipped, so null slots use up the
                // budget and fewer than 16 items may be reported.
                foreach (var item in equipped.Take(16)) {
                    if (item == null || item.m_dropPrefab == null) continue;
                    var magic = getMagic.Invoke(null, new object[] { item });
                    var effects = new List<EnchantmentInfo>();
                    if (magic != null) {
                        var values = Member(magic, "Effects") as System.Collections.IEnumerable;
                        // Magic data without Effects or Rarity throws on purpose, which sends
                        // control to the catch and switches the integration off.
                        if (values == null || Member(magic, "Rarity") == null) throw new InvalidOperationException("Unsupported EpicLoot metadata");
                        // Each item keeps at most 32 effects; enumeration stops once the 32nd is
                        // added.
                        foreach (var effect in values) { if (effects.Count == 32) break; effects.Add(new EnchantmentInfo { effect = Convert.ToString(Member(effect, "EffectType")), value = Convert.ToDouble(Member(effect, "EffectValue")) }); }
                    }
                    // Effects are sorted by ordinal name and then by value, so the report does not
                    // depend on the order EpicLoot enumerates them.
                    items.Add(new EquipmentItem { prefab = item.m_dropPrefab.name, quality = item.m_quality, rarity = magic == null ? "Normal" : Convert.ToString(Member(magic, "Rarity")), effects = effects.OrderBy(e => e.effect, StringComparer.Ordinal).ThenBy(e => e.value).ToArray() });
                }
                var report = new EquipmentReport { integration = status, items = items.OrderBy(i=>i.prefab,StringComparer.Ordinal).ThenBy(i=>i.quality).ThenBy(i=>i.rarity,StringComparer.Ordinal).ToArray() };
                // A report that fails EquipmentRules.Valid is handled like any other failure and
                // disables the integration.
                if (!EquipmentRules.Valid(report)) throw new InvalidOperationException("Invalid EpicLoot metadata");
                return report;
            } catch { status = "unsupported"; return new EquipmentReport { integration = status, items = new EquipmentItem[0] }; }
        }
    }
    /// <summary>
    /// The byte defaults are shifts: 64L&lt;&lt;20 is 67,108,864 bytes (64 MiB) and 128L&lt;&lt;20
    /// is 128 MiB.
    /// </summary>
    public class RetentionOptions { public int detailDays=7, eventDays=30, archiveDays=30; public long detailBytes=64L<<20, eventBytes=64L<<20, archiveBytes=128L<<20; }
    public class RetentionResult { public int compressed, expired; public long rawBytes, archiveBytes; public string checkedUtc; }
    public static class RetentionEngine {
        /// <summary>
        /// Writes to a .tmp sibling and then swaps it in. File.Replace is used when the target
        /// exists, and Move when it does not.
        /// </summary>
        public static void AtomicText(string path, string text) {
            var temporary = path + ".tmp"; File.WriteAllText(temporary, text);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        static string Hash(Stream stream) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)); }
        /// <summary>
        /// The source is deleted only after the decompressed temporary file hashes the same as the
        /// source. On a mismatch it throws and the original stays in place.
        /// </summary>
        public static void CompressVerified(string path) {
            string archive = path + ".gz", temporary = archive + ".tmp";
            // All three streams are disposed at the end of this statement, so the gzip footer is
            // written before the temporary file is read back.
            using (var input = File.OpenRead(path)) using (var output = File.Create(temporary)) using (var gzip = new GZipStream(output, CompressionMode.Compress)) input.CopyTo(gzip);
            string original; using (var input = File.OpenRead(path)) original = Hash(input);
            string roundTrip; using (var input = File.OpenRead(temporary)) using (var gzip = new GZipStream(input, CompressionMode.Decompress)) roundTrip = Hash(gzip);
            if (original != roundTrip) throw new IOException("Archive verification failed; source retained");
            if (File.Exists(archive)) File.Replace(temporary, archive, null); else File.Move(temporary, archive);
            // The archive takes the source's timestamp, so archive expiry below measures age from
            // when the raw file was last written.
            File.SetLastWriteTimeUtc(archive, File.GetLastWriteTimeUtc(path));
            File.Delete(path);
        }
        public static RetentionResult ApplyObject(string directory, string world, RetentionOptions options, TelemetryState state, DateTime checkpointUtc) {
            return Run(directory, world, Newtonsoft.Json.JsonConvert.SerializeObject(state), checkpointUtc, DateTime.UtcNow, options);
        }
        public static RetentionResult Run(string directory, string world, string ledgerJson, DateTime checkpointUtc, DateTime now, RetentionOptions options) {
            // The world must be a canonical integer string. "42" passes, but "042" or "+42" fail
            // the round-trip comparison. Every limit must be at least 1.
            long parsed; if (!long.TryParse(world, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsed) || world != parsed.ToString(CultureInfo.InvariantCulture) || options.detailDays<1||options.eventDays<1||options.archiveDays<1|| options.detailBytes<1||options.eventBytes<1||options.archiveBytes<1) throw new ArgumentException("Invalid retention settings");
            var ledger = JObject.Parse(ledgerJson); if ((string)ledger["world"]!=world || ledger["players"]==null || ledger["legacyImport"]==null || !string.IsNullOrEmpty((string)ledger["retentionBlockedReason"])) throw new InvalidDataException("Verified lifetime ledger required before retention");
            ledger["retentionCheckpointUtc"]=checkpointUtc.ToString("o"); ledger["historyScope"]="Lifetime collected totals. Detailed chronology is limited by age and size retention; missing raw history is not zero activity.";
            var ledgerPath = Path.Combine(directory, world + "-ledger.json"); AtomicText(ledgerPath, ledger.ToString(Newtonsoft.Json.Formatting.None)); var readback=JObject.Parse(File.ReadAllText(ledgerPath));
            // Nothing is compressed or deleted until the ledger on disk reads back equal to the
            // one just serialized.
            if (!JToken.DeepEquals(JObject.Parse(ledger.ToString(Newtonsoft.Json.Formatting.None)), readback)) throw new IOException("Ledger verification failed; sources retained");
            var result=new RetentionResult{checkedUtc=now.ToString("o")};
            foreach (var group in new[]{"detail","events"}) {
                var limit=group=="detail"?options.detailBytes:options.eventBytes; var days=group=="detail"?options.detailDays:options.eventDays;
                var files=Directory.GetFiles(directory,world+"-"+group+"-*.jsonl").Select(p=>new FileInfo(p)).OrderBy(f=>f.LastWriteTimeUtc).ToArray();
                // The live world-group.jsonl counts toward the size total but is never compressed.
                long total=files.Sum(f=>f.Length); var current=Path.Combine(directory,world+"-"+group+".jsonl"); if (File.Exists(current)) total+=new FileInfo(current).Length;
                // Files written after the checkpoint are always kept. Others are compressed oldest
                // first while the total exceeds the limit, or when they are older than the day
                // limit. Example: limit 64 MiB, total 80 MiB, oldest file 20 MiB: it is
                // compressed, the total drops to 60 MiB, and newer files within the age limit are
                // kept.
                foreach (var file in files) { if (file.LastWriteTimeUtc>checkpointUtc || (total<=limit&&file.LastWriteTimeUtc>=now.AddDays(-days))) continue; var originalSize=file.Length; CompressVerified(file.FullName); total-=originalSize; result.compressed++; }
                result.rawBytes+=total;
            }
            var archives=Directory.GetFiles(directory,world+"-*.jsonl.gz").Where(p=>Path.GetFileName(p).StartsWith(world+"-events-")||Path.GetFileName(p).StartsWith(world+"-detail-")).Select(p=>new FileInfo(p)).OrderBy(f=>f.LastWriteTimeUtc).ToArray(); long archiveSize=archives.Sum(f=>f.Length);
            // Archives are deleted oldest first while the total exceeds archiveBytes or when they
            // are past archiveDays, except those newer than the checkpoint.
            foreach (var archive in archives) { if (archiveSize<=options.archiveBytes&&archive.LastWriteTimeUtc>=now.AddDays(-options.archiveDays)) continue; if(archive.LastWriteTimeUtc>checkpointUtc) continue; var size=archive.Length; File.Delete(archive.FullName); archiveSize-=size; result.expired++; }
            result.archiveBytes=archiveSize;
            // The summary records the options, the counts and the ledger file name next to the
            // data.
            AtomicText(Path.Combine(directory,world+"-retention.json"),Newtonsoft.Json.JsonConvert.SerializeObject(new{world,options,result,ledger=Path.GetFileName(ledgerPath)},Newtonsoft.Json.Formatting.Indented));
            return result;
        }
    }
    /// <summary>
    /// The loot classes have no behavior. Positions are floats and gameTime is a double.
    /// </summary>
    public class LootReport { public string id, kind, drop, source, creature, player, integration; public EquipmentItem item; public int quantity; public double gameTime; public float x,y,z; }
    public class LootInfo { public string drop, origin, integration, spawnEvent; public EquipmentItem item; public int quantity; public Entity source; }
    public class LootOrigin { public Entity creature; public double time; }
    public class LootDropRecord { public LootReport report; public Entity creature; public int remaining; }
    /// <summary>
    /// All three maps start empty and are keyed by string.
    /// </summary>
    public class LootState { public string world; public Dictionary<string, LootOrigin> sources=new Dictionary<string,LootOrigin>(); public Dictionary<string, LootDropRecord> drops=new Dictionary<string,LootDropRecord>(); public Dictionary<string,double> seen=new Dictionary<string,double>(); }
}
