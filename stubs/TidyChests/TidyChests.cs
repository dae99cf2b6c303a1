// Stand-in for the Tidy Chests mod, which can't be had here: stashing what the player carries into
// nearby chests that already hold the same item, and restocking the player from a chest.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TidyChests.Stash {
    public static class Stasher {
        /// <summary>Every stack the player carries moves into each chest that already holds that item.</summary>
        public static void RequestStashAll(Player player, IEnumerable<Container> chests) {
            foreach (var chest in chests) StashInto(player.GetInventory(), chest, chest.GetInventory());
            [MethodImpl(MethodImplOptions.NoInlining)]
            static void StashInto(Inventory from, Container chest, Inventory to) {
                foreach (var item in from.GetAllItems().Where(i => !i.m_equipped && to.GetAllItems().Any(c => c.m_dropPrefab == i.m_dropPrefab)).ToArray())
                    to.MoveItemToThis(from, item);
            }
        }
    }
}

namespace TidyChests.Restock {
    public static class Restocker {
        /// <summary>Moves amount of the chest's item into the player's inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Take(Inventory from, ItemDrop.ItemData item, Inventory to, int amount, Vector2i position) {
            if (!from.RemoveItem(item, amount)) return false;
            var taken = item.Clone(); taken.m_stack = amount;
            return to.AddItem(taken);
        }
    }
}
