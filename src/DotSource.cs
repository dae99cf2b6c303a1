/*
 * Tracks which attacker a damage-over-time effect belongs to, keeping it only while the owner and
 * attacker stay the same. Add builds or reuses the record on each application, and Resolve reads
 * it back for the current owner.
 */
namespace VikingStoryteller {
/// <summary>Per-owner attacker identity for an active damage-over-time effect. It deliberately preserves nothing between owners.</summary>
public class DotSource {
    public string attacker; public long owner; public bool known;
    public static DotSource Add(DotSource previous, long owner, string attacker, double remaining, bool replaces) {
        if (replaces || remaining <= 0) return new DotSource { owner = owner, attacker = attacker, known = attacker != null };
        // Reapplying from the same known attacker on the same owner keeps the existing record. Any
        // mismatch or missing attacker falls through and marks the attacker unknown.
        if (previous != null && previous.owner == owner && previous.known && attacker != null && previous.attacker == attacker) return previous;
        return new DotSource { owner = owner, known = false };
    }
    public string Resolve(long currentOwner) => known && owner == currentOwner ? attacker : null;
}
}
