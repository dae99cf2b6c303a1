/*
 * Rule tests for the item ledger and loot model: how stacks are merged, how a move is measured
 * between two sides, and how a pickup is linked to an earlier drop. A server-side test sends
 * ledger and loot reports for things the client does not own. Item makes a plain item of one
 * quality with no effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class LootLedgerRuleTests {
    static EquipmentItem Item(string prefab, string rarity = "Unknown") { return new EquipmentItem { prefab = prefab, rarity = rarity, quality = 1, effects = new EnchantmentInfo[0] }; }
    static Dictionary<string, LedgerStack> Stacks(params (string key, int n)[] stacks) {
        // Aggregate merges stacks that share a key, so 5 and 3 wood become 8.
        return LedgerRules.Aggregate(stacks.Select(s => new LedgerStack { key = s.key, item = Item(s.key), quantity = s.n }));
    }

    [Fact]
    public void AMoveCountsOnlyWhatLeftOneSideAndArrivedAtTheOther() {
        Assert.Equal(8, Stacks(("wood", 5), ("wood", 3))["wood"].quantity);
        // Arguments are the source before and after, then the target before and after. Wood left 5
        // and arrived 3, so 3 moved; stone did not change and resin arrived without leaving, so
        // neither counts.
        var moved = LedgerRules.Moved(Stacks(("wood", 5), ("stone", 2)), Stacks(("stone", 2)), Stacks(), Stacks(("wood", 3), ("resin", 4)));
        var change = Assert.Single(moved);
        Assert.Equal(("wood", 3), (change.fingerprint, change.quantity));
        // Wood rising from 1 to 4 is no loss.
        Assert.Empty(LedgerRules.Losses(Stacks(("wood", 1)), Stacks(("wood", 4))));
    }

    [Fact]
    public void APickupLinksToItsDropOnlyForTheSameItemAndWhatIsLeft() {
        new GameObject("ZNet").AddComponent<ZNet>(); // the server's clock, which trims the model
        var written = new List<StoryEvent>();
        // Events the model writes go through the callback into the list.
        var model = new LootModel("7", null, written.Add);
        var boar = new Entity { id = "5:1", prefab = "Boar" };
        var player = new Entity { id = "1:1", player = true, account = "a" };
        LootReport Report(string kind, string drop, EquipmentItem item, int quantity) => new LootReport { id = Guid.NewGuid().ToString(), kind = kind, drop = drop, source = "5:1", player = "1:1", item = item, quantity = quantity, integration = "absent", gameTime = 100 };
        // The boar's drop 9:1 holds 2 RawMeat.
        Assert.True(model.Spawn(Report("spawned", "9:1", Item("RawMeat"), 2), boar));
        // A Magic item differs from the dropped one, so it is not linked to the drop.
        Assert.True(model.Acquire(Report("acquired", "9:1", Item("RawMeat", "Magic"), 1), player, "a"));
        // These 2 are the same item and match the drop, which leaves nothing on it.
        Assert.True(model.Acquire(Report("acquired", "9:1", Item("RawMeat"), 2), player, "a"));
        // A further pickup from 9:1 finds nothing left, so it is not linked either.
        Assert.True(model.Acquire(Report("acquired", "9:1", Item("RawMeat"), 1), player, "a"));
        var duplicate = Report("acquired", "9:2", Item("RawMeat"), 1);
        Assert.True(model.Acquire(duplicate, player, "a"));
        // The same report id is accepted once only.
        Assert.False(model.Acquire(duplicate, player, "a"));
        model.Drain(200, true);
        // The spawn event comes first and keeps the creature origin; of the four pickups, only the
        // matching pickup of 2 has a known origin.
        Assert.Equal(new[] { "observed_creature_drop", "unknown", "observed_creature_drop", "unknown", "unknown" }, written.Select(e => e.loot.origin));
        Assert.Equal("loot_spawned", written[0].kind);
    }

    [Fact]
    public void TheServerRejectsLedgerAndLootReportsForWhatTheClientDoesNotOwn() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        host.Join(78, "steam_78", out var other);
        string token = GameHost.Token(peer);
        double now = ZNet.instance.GetTimeSeconds();
        // A manual report names the player it is for; an automated one has no player and names a
        // container as its source.
        LedgerReport Ledger(string player, bool automated) => new LedgerReport { id = Guid.NewGuid().ToString(), player = automated ? null : player, automated = automated, operation = automated ? "auto_feed_drop" : "player_drop",
            integration = automated ? "TidyChests" : "vanilla", gameTime = now, from = new LedgerPlace { kind = automated ? "container" : "player", id = player }, to = new LedgerPlace { kind = "world" },
            items = new[] { new LedgerChange { item = Item("Wood"), fingerprint = "f", quantity = 1 } } };
        long sequence = 0;
        // One counter numbers both ledger and loot envelopes, so the sequence keeps rising across
        // both RPCs.
        void Send(string rpc, object report) { peer.m_rpc.Deliver(rpc, JsonConvert.SerializeObject(rpc.Contains("Ledger") ? (object)new LedgerEnvelope { world = host.World, token = token, sequence = ++sequence, report = (LedgerReport)report } : new LootEnvelope { world = host.World, token = token, sequence = ++sequence, report = (LootReport)report })); }
        // Names a different player's character, so it is rejected.
        Send("VikingStory_Ledger_v1", Ledger(other.GetZDOID().ToString(), false));
        // An automated report whose container id is the guest's own character is rejected too.
        Send("VikingStory_Ledger_v1", Ledger(guest.GetZDOID().ToString(), true));
        // Loot picked up by another player is rejected, leaving no accepted loot.
        Send("VikingStory_Loot_v1", new LootReport { id = Guid.NewGuid().ToString(), kind = "acquired", drop = "77:5", player = other.GetZDOID().ToString(), item = Item("Wood"), quantity = 1, integration = "absent", gameTime = now });
        // Only this manual report for the guest's own character is accepted.
        Send("VikingStory_Ledger_v1", Ledger(guest.GetZDOID().ToString(), false));
        host.Run(16);
        var status = host.StatusShows("telemetryRejected", 3);
        Assert.Equal(1L, (long)status["ledgerAccepted"]);
        Assert.Equal(0L, (long)status["lootAccepted"]);
    }
}
