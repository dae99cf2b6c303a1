// Stand-in for the BestAutoSort mod, which can't be had here: chest transactions that add the
// player's items to a chest or take them out, the server's commit of such a transaction into the
// chest's saved items, and building from the resources of nearby chests.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BestAutoSort.Tx {
    public enum TxStatus { Committed = 0, Partial = 1, Rejected = 2 }
    public class TxCall { public string Op; }
    /// <summary>A player's request: which chest, what to do, who sent it.</summary>
    public class TxRequest { public Container Container; public TxCall Call; public long Sender; public string TxId; }
    public class TxJob { public Inventory Player; public string Item; public int Amount; }
    public class TxResult { public TxStatus Status; public int Moved; }

    public class ChestTxService {
        /// <summary>Add moves the job's items from the player into the chest; Take moves them back out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TxResult ApplyJob(TxJob job, TxRequest request) {
            bool add = request.Call.Op.StartsWith("Add");
            Inventory from = add ? job.Player : request.Container.GetInventory(), to = add ? request.Container.GetInventory() : job.Player;
            int moved = Move(from, to, job.Item, job.Amount);
            return new TxResult { Moved = moved, Status = moved == 0 ? TxStatus.Rejected : moved < job.Amount ? TxStatus.Partial : TxStatus.Committed };
        }
        internal static int Move(Inventory from, Inventory to, string item, int amount) {
            int moved = 0;
            foreach (var stack in from.GetAllItems().Where(i => i.m_shared.m_name == item).ToArray()) {
                int n = System.Math.Min(amount - moved, stack.m_stack); if (n <= 0) break;
                var part = stack.Clone(); part.m_stack = n;
                if (!to.AddItem(part)) { n -= part.m_stack; }
                from.RemoveItem(stack, n); moved += n;
            }
            return moved;
        }
    }

    public class ChestInfo { public int W, H; public string PrefabName; }
    public class ServerCall { public string Op; public ZDOID FeederId; }
    public class CommitHeader { public long Sender; public long TxId; }
    public class CommitOutcome { public string Status; }

    /// <summary>The server's side: a chest's items live in its saved data, loaded, changed and saved back per request.</summary>
    public class ServerChestManager {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ProcessRequest(ChestInfo chest, ZDO zdo, long sender, long txId, ServerCall call, string item, int amount, int quality, Inventory player) {
            var inventory = new Inventory(chest.PrefabName, null, chest.W, chest.H);
            byte[] saved = zdo.GetByteArray(ZDOVars.s_items);
            if (saved != null) inventory.Load(new ZPackage(saved));
            bool add = call.Op.StartsWith("Add");
            int moved = ChestTxService.Move(add ? player : inventory, add ? inventory : player, item, amount);
            var outcome = new CommitOutcome { Status = moved == 0 ? "Rejected" : moved < amount ? "Partial" : "Accepted" };
            return CommitResult(chest, zdo, new CommitHeader { Sender = sender, TxId = txId }, outcome, inventory);
        }
        /// <summary>Saves the chest's items unless the request was rejected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CommitResult(ChestInfo chest, ZDO zdo, CommitHeader header, CommitOutcome outcome, Inventory inventory) {
            if (outcome.Status == "Rejected") return false;
            var package = new ZPackage(); inventory.Save(package); zdo.Set(ZDOVars.s_items, package.GetArray());
            return true;
        }
    }
}

namespace BestAutoSort.Runtime {
    public static class NearbyResourceService {
        /// <summary>Takes what the recipe needs from the player first, then from the nearby chests.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ConsumeRequirements(Player player, Piece.Requirement[] requirements, List<Container> chests) {
            foreach (var r in requirements) {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int missing = r.m_amount - System.Math.Min(r.m_amount, player.GetInventory().CountItems(name));
                player.GetInventory().RemoveItem(name, r.m_amount - missing);
                foreach (var chest in chests) if (missing > 0) missing -= RemoveFromInventory(chest.GetInventory(), name, missing, 1, chest);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RemoveFromInventory(Inventory inventory, string name, int amount, int quality, Container container) {
            int taken = System.Math.Min(amount, inventory.CountItems(name));
            inventory.RemoveItem(name, taken); return taken;
        }
    }
}
