// Stand-in for the Epic Loot mod (assembly EpicLoot), which can't be had here: an item's magic, kept in
// its custom data as the mod keeps it, saved with SaveMagicItem and read back with GetMagicItem.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EpicLoot {
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }
    public class MagicItemEffect { public string EffectType; public float EffectValue; }
    public class MagicItem {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
    }
    public static class ItemDataExtensions {
        const string Key = "EpicLoot.MagicItem";
        /// <summary>Null for an item with no magic.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) {
            if (!item.m_customData.TryGetValue(Key, out string data)) return null;
            string[] parts = data.Split('|');
            return new MagicItem { Rarity = (ItemRarity)int.Parse(parts[0], CultureInfo.InvariantCulture), Effects = parts.Skip(1).Select(p => p.Split('='))
                .Select(p => new MagicItemEffect { EffectType = p[0], EffectValue = float.Parse(p[1], CultureInfo.InvariantCulture) }).ToList() };
        }
        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magic) {
            item.m_customData[Key] = string.Join("|", new[] { ((int)magic.Rarity).ToString(CultureInfo.InvariantCulture) }
                .Concat(magic.Effects.Select(e => e.EffectType + "=" + e.EffectValue.ToString(CultureInfo.InvariantCulture))));
        }
    }
}
