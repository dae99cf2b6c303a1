// Stand-in for the Feed Like Grandma mod, which can't be had here: its automatic feeder takes one
// piece of food out of a chest and drops it in the world for the animals.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FeedLikeGrandma {
    public static class FeedAutoFeedSystem {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRemoveAndDrop(Container container, string itemName, Vector3 position) {
            var inventory = container.GetInventory();
            var food = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == itemName);
            if (food == null || !inventory.RemoveItem(food, 1)) return false;
            ItemDrop.DropItem(food, 1, position);
            return true;
        }
    }
}
