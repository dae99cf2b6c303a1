// Stand-in for the Viking Crafting & Quick Deposit mod (0.0.5), which can't be had here: plans that pull
// a recipe's missing materials out of a chest, transfers between the player's bag and one chest, and
// trashing an item from the bag.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace VikingCraftingQuickDeposit {
    /// <summary>Action 1 moves Count of Item from the bag into the chest, Action 2 from the chest into the bag.</summary>
    public class TransferLine { public string Item; public int Count, Action; }
    public class TransferBatch { public string Purpose; public List<TransferLine> Lines = new List<TransferLine>(); }
    public class StorageSelection { public Inventory Inventory; }
    public class NativeTransferResult { public bool Committed, NeedsRecovery; public int Items; }

    public static class MaterialPull {
        /// <summary>What the bag lacks for the requirements, to be taken from the chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TransferBatch Plan(Inventory bag, Inventory chest, Piece.Requirement[] requirements, bool building, int multiplier) {
            var batch = new TransferBatch();
            foreach (var r in requirements) {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int missing = System.Math.Min(r.m_amount * multiplier - bag.CountItems(name), chest.CountItems(name));
                if (missing > 0) batch.Lines.Add(new TransferLine { Item = name, Count = missing, Action = 2 });
            }
            return batch;
        }
    }

    public static class NativeTransfer {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NativeTransferResult Execute(TransferBatch batch, IEnumerable<StorageSelection> selections, Player player, bool verify) {
            Inventory bag = player.GetInventory(), chest = selections.Select(s => s.Inventory).First(i => i != bag);
            int moved = 0;
            foreach (var line in batch.Lines) {
                Inventory from = line.Action == 1 ? bag : chest, to = line.Action == 1 ? chest : bag;
                int left = line.Count;
                foreach (var stack in from.GetAllItems().Where(i => i.m_shared.m_name == line.Item).ToArray()) {
                    int n = System.Math.Min(left, stack.m_stack); if (n == 0) break;
                    var part = stack.Clone(); part.m_stack = n; to.AddItem(part); from.RemoveItem(stack, n);
                    left -= n; moved += n;
                }
            }
            return new NativeTransferResult { Committed = true, Items = moved };
        }
    }

    [BepInPlugin("NorthwindMods.VikingCraftingAndQuickDeposit", "Viking Crafting & Quick Deposit", "0.0.5")]
    public class Plugin : BaseUnityPlugin {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExecuteTrash(Inventory inventory, ItemDrop.ItemData item, int amount) { return inventory.RemoveItem(item, amount); }
    }
}
