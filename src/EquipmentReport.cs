/*
 * Checks equipment reports before use: integration must be one of four fixed words, and items and
 * their enchantment effects are held to count, range and name checks. SafeText separately accepts
 * short display text with no control characters or angle brackets.
 */
using System;
using System.Linq;

namespace VikingStoryteller {
/// <summary>Bounded, base-game wire values.</summary>
public class EnchantmentInfo { public string effect; public double value; }
public class EquipmentItem { public string prefab, rarity; public int quality; public EnchantmentInfo[] effects; }
public class EquipmentReport { public string integration; public EquipmentItem[] items; }

public static class EquipmentRules {
    /// <summary>Non-empty text of at most max characters, with no control characters or angle brackets.</summary>
    public static bool SafeText(string text, int max) => !string.IsNullOrEmpty(text) && text.Length <= max && text.All(c => !char.IsControl(c) && c != '<' && c != '>');
    /// <summary>
    /// Limits: at most 16 items and 32 effects per item, with quality between 0 and 10000. Names
    /// must pass MetricBuffer.Name, and effect values must pass TelemetryModel.Finite with a
    /// magnitude of at most 100000000. Any null array or element rejects the whole report.
    /// </summary>
    public static bool Valid(EquipmentReport r) =>
        r != null && (r.integration == "active" || r.integration == "absent" || r.integration == "disabled" || r.integration == "unsupported") &&
        r.items != null && r.items.Length <= 16 && r.items.All(i =>
            i != null && MetricBuffer.Name(i.prefab) && MetricBuffer.Name(i.rarity) && i.quality >= 0 && i.quality <= 10000 &&
            i.effects != null && i.effects.Length <= 32 && i.effects.All(e => e != null && MetricBuffer.Name(e.effect) && TelemetryModel.Finite(e.value) && Math.Abs(e.value) <= 100000000));
}
}
