/*
 * Tests for Leaderboards.Build, which turns a TelemetryState into ranked rows for one metric,
 * marks the viewer's row, leaves out players with no samples for that metric, caps the list and
 * cleans names before they reach clients. The State helper makes players a0 to aN-1 with
 * creatureKills equal to their index and deaths alternating 0 and 1.
 */
using System.Linq;
using VikingStoryteller;
using Xunit;

public class LeaderboardTests {
    static TelemetryState State(int players) {
        var state = new TelemetryState { sinceUtc = "2026-01-01" };
        for (int i = 0; i < players; i++) state.players["a" + i] = new PlayerStats { account = "a" + i, name = "P" + i, creatureKills = i, deaths = i % 2 };
        return state;
    }

    [Fact]
    public void RanksMostFirstWithSharedRanksForTies() {
        var state = State(0);
        state.players["x"] = new PlayerStats { name = "X", deaths = 5 };
        state.players["y"] = new PlayerStats { name = "Y", deaths = 5 };
        state.players["z"] = new PlayerStats { name = "Z", deaths = 2 };
        // The second argument is the viewer's player key, and the last one says whether the board
        // is enabled.
        var view = Leaderboards.Build(state, "z", "deaths", true);
        // Ties share a rank and the next rank skips ahead: two players tied at 5 are both first,
        // and 2 deaths is third.
        Assert.Equal(new[] { 1, 1, 3 }, view.rows.Select(r => r.rank));
        Assert.Equal(new[] { "X", "Y", "Z" }, view.rows.Select(r => r.name));
        Assert.True(view.rows[2].you);
        Assert.Equal("2026-01-01", view.sinceUtc);
    }

    [Fact]
    public void LeavesOutPlayersWithoutSamplesForTheMetric() {
        var state = State(0);
        // Each metric needs its own sample count: health samples for assists and damage, activity
        // samples for active time, action samples for placements.
        state.players["seen"] = new PlayerStats { name = "Seen", healthSamples = 1, damageToCreatures = 3, activitySamples = 1, activeSeconds = 7200, actionSamples = 1, piecesPlaced = 4 };
        state.players["seen"].gameMetrics.values["native/increment/MineHits"] = new MetricTotal { increases = 9 };
        state.players["unseen"] = new PlayerStats { name = "Unseen" };
        // Active time is shown in hours, so 7200 seconds becomes 2; mining reads the MineHits
        // increases, 9. Assists show 0 but still produce a row because samples exist.
        foreach (var (metric, value) in new[] { ("assists", 0.0), ("damage", 3), ("active", 2), ("placements", 4), ("mining", 9) }) {
            var view = Leaderboards.Build(state, null, metric, true);
            Assert.Equal(value, Assert.Single(view.rows).value);
        }
        // No one has a woodcutting metric, so that board is empty, while kills needs no samples
        // and lists both players.
        Assert.Empty(Leaderboards.Build(state, null, "woodcutting", true).rows);
        Assert.Equal(2, Leaderboards.Build(state, null, "kills", true).rows.Length);
    }

    [Fact]
    public void ShowsTheTopFiftyPlusYourOwnRowAndCountsTheRest() {
        // With 60 players, a0 ranks last at 60: the top 50 plus the viewer's own row make 51 rows,
        // and the other 9 are counted as omitted.
        var view = Leaderboards.Build(State(60), "a0", "kills", true);
        Assert.Equal(51, view.rows.Length);
        Assert.Equal(9, view.omitted);
        Assert.Equal(60, view.rows.Last().rank);
        Assert.True(view.rows.Last().you);
        // When the viewer is already in the top 50, no extra row is added.
        Assert.Equal(50, Leaderboards.Build(State(60), "a59", "kills", true).rows.Length);
        // A viewer ranked 600 gets no own row, and no row past rank 500 appears.
        var far = Leaderboards.Build(State(600), "a0", "kills", true);
        Assert.Equal(50, far.rows.Length);
        Assert.DoesNotContain(far.rows, r => r.rank > 500);
    }

    [Fact]
    public void NamesAreSafeForTheClientAndADisabledBoardHasNoRows() {
        var state = State(1);
        state.players["a0"].name = "<b>Bold</b>\n" + new string('n', 100);
        var row = Leaderboards.Build(state, null, "kills", true).rows.Single();
        Assert.True(EquipmentRules.SafeText(row.name, 80));
        // Markup and the line break are removed, and the long name is cut so that it passes
        // SafeText at 80 characters.
        Assert.StartsWith("bBold/b", row.name);
        var off = Leaderboards.Build(state, "a0", "kills", false);
        Assert.False(off.enabled);
        Assert.Empty(off.rows);
        // A disabled board and a missing state both give no rows.
        Assert.Empty(Leaderboards.Build(null, "a0", "kills", true).rows);
    }
}
