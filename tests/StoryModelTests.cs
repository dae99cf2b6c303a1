/*
 * Tests StoryModel without a game host. Valid screens a death report against a world id and the
 * current game time. Record turns accepted reports into StoryEvents passed to the callback given
 * to the constructor. Report builds a valid base that each case changes in one field.
 */
using System;
using System.Collections.Generic;
using VikingStoryteller;
using Xunit;

public class StoryModelTests {
    static DeathReport Report(Action<DeathReport> change = null) {
        var r = new DeathReport { id = Guid.NewGuid().ToString(), world = "7", victim = "5:10", attacker = "1:2", cause = "PlayerHit", player = false, gameTime = 500, x = 100, y = 20, z = -300 };
        change?.Invoke(r);
        return r;
    }

    [Fact]
    public void ValidChecksIdsTextTimeAndBounds() {
        // The report time is 500: current times of 560 and 500 pass and 620.5 fails, so the
        // allowed age lies between 60 and 120.5.
        Assert.True(StoryModel.Valid(Report(), "7", 560));
        Assert.True(StoryModel.Valid(Report(r => r.attacker = null), "7", 500));
        Assert.False(StoryModel.Valid(null, "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.id = "not-a-guid"), "7", 500));
        Assert.False(StoryModel.Valid(Report(), "8", 500));
        // Ids must have exactly two parts with no negative number. A null attacker is allowed, and
        // cause must be 1 to 64 characters.
        Assert.False(StoryModel.Valid(Report(r => r.victim = "5:-1"), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.attacker = "1:2:3"), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.cause = ""), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.cause = new string('x', 65)), "7", 500));
        Assert.True(StoryModel.Valid(Report(r => r.cause = new string('x', 64)), "7", 500));
        // Non-finite times and coordinates are refused, as are x of 12000.5 and y of -201 or
        // 10001.
        Assert.False(StoryModel.Valid(Report(), "7", 620.5));
        Assert.False(StoryModel.Valid(Report(r => r.gameTime = double.NaN), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.x = 12000.5f), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.y = -201), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.y = 10001), "7", 500));
        Assert.False(StoryModel.Valid(Report(r => r.z = float.PositiveInfinity), "7", 500));
    }

    [Fact]
    public void RecordNeedsTheReportedOwnedVictimAndRecordsItOnce() {
        var written = new List<StoryEvent>();
        var model = new StoryModel("7", null, written.Add);
        var boar = new Entity { id = "5:10", prefab = "Boar", owner = 5 };
        var killer = new Entity { id = "1:2", player = true, account = "a", owner = 1 };
        // Sender 6 does not own the boar, whose owner is 5, so the report is refused.
        Assert.False(model.Record(Report(), 6, "r", boar, killer, "e", DateTime.UtcNow));
        // A report flagged as a player death is refused when the victim entity is not a player.
        Assert.False(model.Record(Report(r => r.player = true), 5, "r", boar, killer, "e", DateTime.UtcNow));
        Assert.False(model.Record(Report(r => r.victim = "5:11"), 5, "r", boar, killer, "e", DateTime.UtcNow));
        var accountless = new Entity { id = "5:10", player = true, owner = 5 };
        // A player victim with no account cannot be recorded.
        Assert.False(model.Record(Report(r => r.player = true), 5, "r", accountless, null, "e", DateTime.UtcNow));
        // An attacker id that differs from the killer entity's id still records the death, but the
        // event carries no attacker.
        Assert.True(model.Record(Report(r => r.attacker = "1:3"), 5, "r", boar, killer, "e", DateTime.UtcNow));
        // A second report for victim 5:10 is refused because that id is already in deathIds.
        Assert.False(model.Record(Report(), 5, "r", boar, killer, "e", DateTime.UtcNow));
        var death = Assert.Single(written);
        Assert.Equal("creature_death", death.kind);
        Assert.Null(death.attacker);
        Assert.True(model.state.deathIds.ContainsKey("5:10"));
    }

    [Fact]
    public void RevengeIsTheVictimsOwnAccountAndEachLinkIsUsedOnce() {
        var written = new List<StoryEvent>();
        var model = new StoryModel("7", null, written.Add);
        var troll = new Entity { id = "5:10", prefab = "Troll", owner = 5 };
        var first = new Entity { id = "1:2", player = true, account = "a", owner = 1 };
        var second = new Entity { id = "3:4", player = true, account = "b", owner = 3 };
        var firstAgain = new Entity { id = "1:9", player = true, account = "a", owner = 1 };
        model.Record(Report(r => { r.victim = "1:2"; r.attacker = "5:10"; r.player = true; }), 1, "r", first, troll, "e", DateTime.UtcNow);
        model.Record(Report(r => { r.victim = "3:4"; r.attacker = "5:10"; r.player = true; }), 3, "r", second, troll, "e", DateTime.UtcNow);
        // Account a kills the troll on another character, 1:9. Revenge links to the first death by
        // account. The second death, of account b, becomes avenged_by_teammate with the troll's
        // death as its source.
        model.Record(Report(r => r.attacker = "1:9"), 5, "r", troll, firstAgain, "e", DateTime.UtcNow);
        Assert.Equal(new[] { "player_death", "player_death", "creature_death", "revenge", "avenged_by_teammate" }, written.ConvertAll(e => e.kind));
        Assert.Equal(written[0].id, written[3].relatedEvent);
        Assert.Equal(written[1].id, written[4].relatedEvent);
        Assert.Equal(written[2].id, written[4].sourceEvent);
        // Both links and both pending deaths are consumed, so neither can be used again.
        Assert.Empty(model.state.links);
        Assert.Empty(model.state.deaths);
    }
}
