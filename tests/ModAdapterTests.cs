/*
 * Each test checks that an adapter for another mod writes an item_ledger event when that mod moves
 * items. It calls the mod's own entry points inside a loaded GameHost, runs the host a few steps,
 * then looks the event up by its integration and operation strings. Where the adapter exposes a
 * status key, the test also expects that key to read "active".
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ModAdapterTests {
    static ItemDrop.ItemData Give(Inventory inventory, string prefab, int amount) { return GameHost.Give(inventory, prefab, amount); }
    /// <summary>
    /// Single throws when no event or more than one event matches, so each integration and
    /// operation pair a test looks up must be recorded exactly once.
    /// </summary>
    static JObject Ledger(GameHost host, string integration, string operation) {
        return host.Kind("item_ledger").Single(e => (string)e["ledger"]["integration"] == integration && (string)e["ledger"]["operation"] == operation);
    }
    static int Quantity(JObject e) { return GameHost.Quantity(e); }

    [Fact]
    public void TidyChestsStashAndRestockAreRecorded() {
        Assert.NotNull(typeof(TidyChests.Stash.Stasher));
        using var host = new GameHost().Load();
        host.Run(1);
        var chest = host.Spawn<Container>("piece_chest_wood");
        Give(chest.GetInventory(), "Stone", 1);
        Give(host.player.GetInventory(), "Stone", 9);
        // The chest starts with 1 Stone and the player with 9. Stashing everything moves the
        // player's 9, so the quick_deposit entry must count 9 and not the 10 left in the chest.
        TidyChests.Stash.Stasher.RequestStashAll(host.player, new[] { chest });
        host.Run(1);
        // Takes 4 from the chest's first stack into the player inventory at grid position 0,0, and
        // the restock entry must count exactly those 4.
        TidyChests.Restock.Restocker.Take(chest.GetInventory(), chest.GetInventory().GetAllItems()[0], host.player.GetInventory(), 4, new Vector2i(0, 0));
        host.Run(3);
        Assert.Equal(9, Quantity(Ledger(host, "TidyChests", "quick_deposit")));
        Assert.Equal(4, Quantity(Ledger(host, "TidyChests", "restock")));
        Assert.Equal("active", (string)host.StatusShows("tidyLedger", "active")["tidyLedger"]);
    }

    [Fact]
    public void AFeedLikeGrandmaFeederDropIsRecordedWithoutAPlayer() {
        Assert.NotNull(typeof(FeedLikeGrandma.FeedAutoFeedSystem));
        using var host = new GameHost().Load();
        host.Run(1);
        var chest = host.Spawn<Container>("piece_chest_wood");
        Give(chest.GetInventory(), "RawMeat", 3);
        // The chest holds 3 RawMeat, but the drop entry must count 1. It must be flagged
        // automated, carry no player and name the world as destination.
        Assert.True(FeedLikeGrandma.FeedAutoFeedSystem.TryRemoveAndDrop(chest, "RawMeat", new Vector3(20, 30, 20)));
        host.Run(3);
        var feed = Ledger(host, "FeedLikeGrandma", "auto_feed_drop");
        Assert.True((bool)feed["ledger"]["automated"]);
        Assert.Null((string)feed["ledger"]["player"]);
        Assert.Equal("world", (string)feed["ledger"]["to"]["kind"]);
        Assert.Equal(1, Quantity(feed));
    }

    [Fact]
    public void BestAutoSortTransactionsCommitsAndChestResourcesAreRecorded() {
        Assert.NotNull(typeof(BestAutoSort.Tx.ChestTxService));
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        var chest = host.Spawn<Container>("piece_chest_wood");
        Give(host.player.GetInventory(), "Stone", 8);
        // The job moves 5 of the player's 8 Stone into the chest under transaction id tx-1, and
        // the deposit entry must carry that id.
        var job = new BestAutoSort.Tx.TxJob { Player = host.player.GetInventory(), Item = "Stone", Amount = 5 };
        new BestAutoSort.Tx.ChestTxService().ApplyJob(job, new BestAutoSort.Tx.TxRequest { Container = chest, Call = new BestAutoSort.Tx.TxCall { Op = "Add" }, Sender = ZDOMan.GetSessionID(), TxId = "tx-1" });
        var zdo = chest.GetComponent<ZNetView>().GetZDO();
        var remote = new Inventory("guest", null, 8, 4); Give(remote, "Wood", 6);
        // Server-side add of 6 Wood from a separate guest inventory, sent by peer 77 under
        // transaction 9001. Its entry must carry 9001 as text and put the account of peer 77 in
        // the victim field.
        new BestAutoSort.Tx.ServerChestManager().ProcessRequest(new BestAutoSort.Tx.ChestInfo { W = 5, H = 2, PrefabName = "piece_chest_wood" }, zdo, 77, 9001,
            new BestAutoSort.Tx.ServerCall { Op = "Add" }, "Wood", 6, 1, remote);
        Give(chest.GetInventory(), "Wood", 10);
        // The building requirements are drawn from the chest's 10 Wood. The test expects one
        // resource_consumption entry of 2 units whose source kind is container.
        BestAutoSort.Runtime.NearbyResourceService.ConsumeRequirements(host.player, ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>().m_resources, new List<Container> { chest });
        host.Run(3);
        var deposit = host.Kind("item_ledger").Where(e => (string)e["ledger"]["integration"] == "BestAutoSort" && (string)e["ledger"]["operation"] == "chest_deposit").ToList();
        Assert.Equal(5, Quantity(deposit.Single(e => (string)e["ledger"]["transaction"] == "tx-1")));
        var committed = deposit.Single(e => (string)e["ledger"]["transaction"] == "9001");
        Assert.Equal(6, Quantity(committed));
        Assert.Equal("steam_77", (string)committed["victim"]["account"]);
        var pulled = Ledger(host, "BestAutoSort", "resource_consumption");
        Assert.Equal(2, Quantity(pulled));
        Assert.Equal("container", (string)pulled["ledger"]["from"]["kind"]);
        Assert.Equal("active", (string)host.StatusShows("bestLedger", "active")["bestLedger"]);
    }

    [Fact]
    public void VikingCraftingPullsAndTrashAreRecorded() {
        var mod = (BepInPlugin)System.Attribute.GetCustomAttribute(typeof(VikingCraftingQuickDeposit.Plugin), typeof(BepInPlugin));
        // Registers the plugin's metadata under its GUID in the chainloader's plugin table before
        // Load, so loading finds this mod listed.
        Chainloader.PluginInfos[mod.GUID] = new PluginInfo { Metadata = mod };
        using var host = new GameHost().Load();
        host.Run(1);
        var chest = host.Spawn<Container>("piece_chest_wood");
        Give(chest.GetInventory(), "Wood", 10);
        var bag = host.player.GetInventory();
        // Plans a pull of the first recipe's resources at quantity 1, with the chest as the other
        // inventory. The later assertion expects 6 to come from a container.
        var batch = VikingCraftingQuickDeposit.MaterialPull.Plan(bag, chest.GetInventory(), ObjectDB.instance.m_recipes[0].m_resources, false, 1);
        VikingCraftingQuickDeposit.NativeTransfer.Execute(batch, new[] { new VikingCraftingQuickDeposit.StorageSelection { Inventory = bag }, new VikingCraftingQuickDeposit.StorageSelection { Inventory = chest.GetInventory() } }, host.player, true);
        host.Run(1);
        // Trashing 2 from the bag's first stack must give a separate item_trash entry of 2.
        VikingCraftingQuickDeposit.Plugin.ExecuteTrash(bag, bag.GetAllItems()[0], 2);
        host.Run(3);
        var pull = Ledger(host, "VikingCraftingAndQuickDeposit", "crafting_pull");
        Assert.Equal(6, Quantity(pull));
        Assert.Equal("container", (string)pull["ledger"]["from"]["kind"]);
        Assert.Equal(2, Quantity(Ledger(host, "VikingCraftingAndQuickDeposit", "item_trash")));
        Assert.Equal("active", (string)host.StatusShows("craftingStorageLedger", "active")["craftingStorageLedger"]);
    }
}
