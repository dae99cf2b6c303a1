/*
 * Unit tests for three rule types with no game host: how ActivityClock splits elapsed time into
 * active, idle and unobserved seconds, how WorkModel names a session's main activity from sampled
 * work, and when SnapshotRules.Compare diffs two player snapshots and when it falls back to a
 * baseline. Each test builds its inputs by hand and checks the returned values directly.
 */
using System;
using VikingStoryteller;
using Xunit;

public class GameplayRuleTests {
    [Fact]
    public void ActivityClockSplitsIdleTimeAtTheThresholdAndCountsStallsAsUnobserved() {
        // Sample takes a time in seconds, whether there was input, and the idle threshold, here 60
        // seconds.
        var clock = new ActivityClock();
        clock.Sample(10, true, 60);
        // Thirty-one samples without input, two seconds apart, from 12 to 72. Time up to 70 is
        // still within 60 seconds of the input at 10, so it counts as active; only 70 to 72 counts
        // as idle, and the threshold has been crossed, so afk is set.
        for (double t = 12; t <= 72; t += 2) clock.Sample(t, false, 60);
        Assert.Equal(60, clock.active, 3);
        Assert.Equal(2, clock.idle, 3);
        Assert.True(clock.afk);
        // The 18 seconds from 72 to 90 are far longer than the two-second cadence, so they are
        // booked as unknown rather than idle; the fresh input clears afk.
        clock.Sample(90, true, 60);
        Assert.Equal(18, clock.unknown, 3);
        Assert.False(clock.afk);
        // Drain returns the totals for the given player id and zeroes the clock's counters, so the
        // next report starts from nothing.
        var report = clock.Drain("1:1");
        Assert.Equal(60, report.activeSeconds, 3);
        Assert.Equal(0, clock.active);
    }

    [Fact]
    public void AWorkSummaryNamesTheActivityWithMostDistinctBins() {
        var model = new WorkModel("7");
        var player = new Entity { id = "1:1", player = true, account = "a" };
        // Each sample is a single hit at one time, so only the category and the time decide which
        // bins it lands in.
        WorkSample Sample(string category, string name, double time) => new WorkSample { category = category, unit = "hits", name = name, count = 1, observations = 1, firstTime = time, lastTime = time };
        var window = model.Ready(player, 5, "s", DateTime.UtcNow.AddMinutes(-10));
        // Mining at 0 and 31 and woodcutting at 62 give mining two distinct bins against one for
        // woodcutting, so mining wins.
        model.Add(window, Sample("mining", "MineHits", 0), "e1", "at");
        model.Add(window, Sample("mining", "MineHits", 31), "e2", "at");
        model.Add(window, Sample("woodcutting", "TreeChops", 62), "e3", "at");
        // The window opened ten minutes earlier and closes with reason ten_minutes, so the summary
        // is not partial; both MineHits samples merge into one site with count 2.
        var summary = model.Close("a", DateTime.UtcNow, "ten_minutes");
        Assert.Equal("mining", summary.mainActivity);
        Assert.False(summary.partial);
        Assert.Single(summary.sites, s => s.name == "MineHits" && s.count == 2);
        window = model.Ready(player, 5, "s", DateTime.UtcNow);
        model.Add(window, Sample("mining", "MineHits", 0), "e1", "at");
        // One bin each at the same time is a tie, which is reported as mixed.
        model.Add(window, Sample("woodcutting", "TreeChops", 0), "e2", "at");
        Assert.Equal("mixed", model.Close("a", DateTime.UtcNow, "connection_removed").mainActivity);
        model.Ready(player, 5, "s", DateTime.UtcNow);
        // A window closed with no samples soon after it opened is reported as no_work_observed and
        // marked partial.
        var empty = model.Close("a", DateTime.UtcNow, "connection_removed");
        Assert.Equal("no_work_observed", empty.mainActivity);
        Assert.True(empty.partial);
    }

    [Fact]
    public void SnapshotsCompareOnlyNearbySamplesOfTheSameCharacter() {
        PlayerSnapshot Snap(double time, double level) => new PlayerSnapshot { gameTime = time, skills = new[] { new SkillSnapshot { name = "Run", level = level } } };
        // The third argument says whether both snapshots belong to the same character; these two
        // are 30 seconds apart, so they are diffed and the Run skill shows a change of 0.5.
        var change = SnapshotRules.Compare(Snap(100, 10), Snap(130, 10.5), true);
        Assert.False(change.baseline);
        Assert.Equal(0.5, Assert.Single(change.skillChanges).after - 10, 3);
        // With no previous snapshot, or with a different character, the result is a baseline and
        // not a diff.
        Assert.True(SnapshotRules.Compare(null, Snap(130, 10), true).baseline);
        Assert.True(SnapshotRules.Compare(Snap(100, 10), Snap(130, 11), false).baseline);
        // A 121-second gap is too far apart to compare, so this is a baseline as well.
        Assert.True(SnapshotRules.Compare(Snap(100, 10), Snap(221, 11), true).baseline);
        // A skill rise of 0.005 is too small to be reported as a change.
        Assert.Empty(SnapshotRules.Compare(Snap(100, 10), Snap(110, 10.005), true).skillChanges);
    }
}
