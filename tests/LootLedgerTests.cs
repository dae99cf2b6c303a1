/*
 * End-to-end tests on the host for loot and the item ledger: creature drops that are picked up,
 * dropped again and picked up once more; moves into a chest; crafting, building, eating and
 * dropping; and equipment changes reported through EpicLoot. Each test acts on the player and
 * reads the item_ledger, loot or equipment events after a short run. Ledger expects exactly one
 * ledger event for the given operation.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LootLedgerTests {
    static ItemDrop.ItemData Give(Player player, string prefab, int amount) { return GameHost.Give(player.GetInventory(), prefab, amount); }
    static JObject Ledger(GameHost host, string operation) { return host.Kind("item_ledger").Single(e => (string)e["ledger"]["operation"] == operation); }
    static int Quantity(JObject e) { return GameHost.Quantity(e); }

    [Fact]
    public void CreatureDropsArePickedUpWithTheirOriginAndPlayerDropsToo() {
        using var host = new GameHost().Load();
        host.Run(1);
        // The 50-point hit kills the boar, which drops RawMeat.
        host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
        host.Run(1);
        var meat = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "RawMeat");
        host.player.Pickup(meat.gameObject, true, true);
        host.Run(1);
        // Drops one of the only stack in the inventory, which is then picked up again below.
        host.player.DropItem(host.player.GetInventory(), host.player.GetInventory().GetAllItems().Single(), 1);
        host.Run(1);
        host.player.Pickup(Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "RawMeat").gameObject, true, true);
        host.Run(3);
        var spawned = host.Kind("loot_spawned").Single(e => (string)e["loot"]["item"]["prefab"] == "RawMeat");
        Assert.Equal("observed_creature_drop", (string)spawned["loot"]["origin"]);
        Assert.Equal("Boar", (string)spawned["loot"]["source"]["prefab"]);
        var acquired = host.Kind("item_acquired");
        // The first pickup keeps the creature origin and the second is known to come from a player
        // drop.
        Assert.Equal(new[] { "observed_creature_drop", "observed_player_drop" }, acquired.Select(e => (string)e["loot"]["origin"]));
        // The first pickup points at the spawn event by its id.
        Assert.Equal((string)spawned["id"], (string)acquired[0]["loot"]["spawnEvent"]);
        Assert.Equal(2, (int)acquired[0]["loot"]["quantity"]);
    }

    [Fact]
    public void TransfersCraftingBuildingEatingAndDroppingWriteTheLedger() {
        using var host = new GameHost().Load();
        host.Run(1);
        var bag = host.player.GetInventory();
        var chest = host.Spawn<Container>("piece_chest_wood");
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.m_currentContainer = chest;
        // Selecting the stone while a chest is open moves all 7 into the chest.
        gui.OnSelectedItem(bag, Give(host.player, "Stone", 7));
        Give(host.player, "Wood", 20);
        // The first recipe produces a Club from the wood given before it.
        gui.m_craftRecipe = ObjectDB.instance.m_recipes[0];
        gui.DoCrafting(host.player);
        host.Run(1);
        host.player.Build(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>(), new Vector3(14, 30, 14));
        host.Run(1);
        host.player.ConsumeItem(bag, Give(host.player, "CookedMeat", 3));
        host.Run(1);
        host.player.DropItem(bag, bag.GetAllItems().First(i => i.m_shared.m_name == "Wood"), 4);
        host.Run(3);
        var transfer = Ledger(host, "manual_transfer");
        Assert.Equal(7, Quantity(transfer));
        Assert.Equal("player", (string)transfer["ledger"]["from"]["kind"]);
        Assert.Equal("container", (string)transfer["ledger"]["to"]["kind"]);
        var crafting = host.Kind("item_ledger").Where(e => (string)e["ledger"]["operation"] == "crafting").ToList();
        // Crafting writes two events: 6 items consumed and the Club produced.
        Assert.Equal(6, Quantity(crafting.Single(e => (string)e["ledger"]["to"]["kind"] == "consumed")));
        Assert.Equal("Club", (string)crafting.Single(e => (string)e["ledger"]["from"]["kind"] == "produced")["ledger"]["items"][0]["item"]["prefab"]);
        // Placing the wall uses 2 wood and names the wall as the target.
        Assert.Equal(2, Quantity(Ledger(host, "building")));
        Assert.Equal("wood_wall", (string)Ledger(host, "building")["ledger"]["to"]["name"]);
        // Eating takes one of the 3 meat.
        Assert.Equal(1, Quantity(Ledger(host, "food_or_mead")));
        var drop = Ledger(host, "player_drop");
        Assert.Equal(4, Quantity(drop));
        // The dropped wood is linked to a world object id.
        Assert.NotNull((string)drop["ledger"]["to"]["id"]);
    }

    [Fact]
    public void AnEquippedEpicLootItemIsReportedWithItsRarityAndEffects() {
        // Makes sure the EpicLoot types are loaded before the host starts.
        Assert.NotNull(typeof(EpicLoot.MagicItem));
        using var host = new GameHost().Load();
        var club = Give(host.player, "Club", 1); club.m_equipped = true;
        EpicLoot.ItemDataExtensions.SaveMagicItem(club, new EpicLoot.MagicItem { Rarity = EpicLoot.ItemRarity.Epic,
            Effects = { new EpicLoot.MagicItemEffect { EffectType = "ModifyDamage", EffectValue = 12.5f } } });
        // Saving magic data on an equipped item is reported as an equipment change with the
        // EpicLoot integration active.
        host.Run(3);
        EpicLoot.ItemDataExtensions.SaveMagicItem(club, new EpicLoot.MagicItem { Rarity = EpicLoot.ItemRarity.Legendary });
        // Changing the rarity to Legendary produces the second and last change within these 31
        // seconds.
        host.Run(31);
        var changes = host.Kind("equipment_changed").Select(e => e["equipment"]).ToList();
        Assert.Equal(2, changes.Count);
        Assert.Equal("active", (string)changes[0]["integration"]);
        Assert.Equal("Epic", (string)changes[0]["items"][0]["rarity"]);
        Assert.Equal("ModifyDamage", (string)changes[0]["items"][0]["effects"][0]["effect"]);
        Assert.Equal(12.5, (double)changes[0]["items"][0]["effects"][0]["value"]);
        Assert.Equal("Legendary", (string)changes[1]["items"][0]["rarity"]);
    }
}
