/*
 * Tests the F8 stats window through GameHost key presses and tab clicks, both on a host reading
 * its own record and on a client that asks the server. Click returns the rendered text of a tab,
 * and Row picks one labelled value out of that text. The last test checks the answer a joined peer
 * gets to a stats request.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class StatsWindowTests {
    [Fact]
    public void F8OnAHostShowsTheLocalRecordAndEscClosesIt() {
        using var host = new GameHost().Load();
        host.Run(1);
        // One boar killed by the player and 20 damage dealt to the player by a troll must show as
        // 1 killing blow and 20.0 HP taken.
        host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
        host.player.Damage(host.Hit(host.Spawn<Character>("Troll"), 20));
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.TreeChops);
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.MineHits);
        host.Run(16);
        var combat = host.Press(KeyCode.F8);
        Assert.Equal("1", GameHost.Row(combat, "Creature killing blows"));
        Assert.Equal("20.0 HP", GameHost.Row(combat, "Damage taken"));
        // Opening the window unlocks the cursor. Escape must close every shown GUI and lock the
        // cursor again.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        var adventure = host.Click("Adventure");
        Assert.Contains("Tree Chops (native, increment)", adventure);
        Assert.Contains("Mine Hits (native, increment)", adventure);
        // Typing "mine" filters the Adventure list after one 0.1 step, keeping Mine Hits and
        // dropping Tree Chops.
        GUI.Type("mine");
        Loop.Step(0.1f);
        var searched = host.Click("Adventure");
        Assert.Contains("Mine Hits (native, increment)", searched);
        Assert.DoesNotContain("Tree Chops (native, increment)", searched);
        var skills = host.Click("Skills & condition");
        Assert.Contains("Biome", skills);
        host.Press(KeyCode.Escape);
        Assert.Empty(GUI.Shown);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void TheLeaderboardRanksCollectedPlayersForEachPeriodAndMetric() {
        using var host = new GameHost().Load();
        host.Join(77, "steam_77", out var guest);
        // The host kills one boar and the guest two, so the guest leads in every period, 2.0 to
        // 1.0.
        host.Spawn<Character>("Boar").Damage(host.Hit(host.player, 50));
        host.Spawn<Character>("Boar").Damage(host.Hit(guest, 50));
        host.Spawn<Character>("Boar").Damage(host.Hit(guest, 50));
        host.Run(1);
        host.Press(KeyCode.F8);
        var board = host.Click("Leaderboard");
        foreach (string period in new[] { "Today", "Last 7 days", "All time" }) {
            board = host.Click(period);
            Assert.Equal("2.0", GameHost.Row(board, "#1  Guest 77"));
            Assert.Equal("1.0", GameHost.Row(board, "#2  Viking (you)"));
        }
        board = host.Click("Deaths");
        // With no deaths both players tie at 0.0 and both show rank #1, so tied players share a
        // rank.
        Assert.Equal("0.0", GameHost.Row(board, "#1  Guest 77"));
        Assert.Equal("0.0", GameHost.Row(board, "#1  Viking (you)"));
        board = host.Click("Damage");
        // The expected damage totals come to 10.0 per boar, below the 50 passed to Hit.
        Assert.Equal("20.0", GameHost.Row(board, "#1  Guest 77"));
        Assert.Equal("10.0", GameHost.Row(board, "#2  Viking (you)"));
    }

    [Fact]
    public void AClientAsksTheServerAndFillsTheWindowFromItsResponse() {
        using var host = new GameHost(server: false, session: 50).Load();
        var server = host.Connect();
        host.Press(KeyCode.F8);
        // The first F8 on a client sends exactly one request, which defaults to kills over all
        // time.
        var request = JsonConvert.DeserializeObject<StatsRequest>(server.m_rpc.Sent<string>("ZenleTia_StatsRequest_v3").Single());
        Assert.Equal("kills", request.leaderboardMetric);
        Assert.Equal("all", request.leaderboardPeriod);
        var response = new StatsResponse { world = host.World, id = request.id,
            view = StatsView.From(new PlayerStats { name = "Viking", creatureKills = 3, deaths = 2 }, "2026-01-01"),
            leaderboard = Leaderboards.Build(new TelemetryState { players = { ["steam_50"] = new PlayerStats { name = "Viking", creatureKills = 3 } } }, "steam_50", "kills", true) };
        // Sets the period by hand to all, matching the request.
        response.leaderboard.period = "all";
        server.m_rpc.Deliver("ZenleTia_StatsResponse_v3", JsonConvert.SerializeObject(response));
        var shown = host.Click("Combat");
        Assert.Equal("3", GameHost.Row(shown, "Creature killing blows"));
        Assert.Equal("2", GameHost.Row(shown, "Player deaths"));
        Assert.Equal("3.0", GameHost.Row(host.Click("Leaderboard"), "#1  Viking (you)"));
        host.Run(3);
        // After three steps, Refresh sends a second request, so the count reaches 2.
        host.Click("Refresh");
        Assert.Equal(2, server.m_rpc.Sent<string>("ZenleTia_StatsRequest_v3").Count);
    }

    [Fact]
    public void TheServerAnswersAStatsRequestWithTheAskersOwnRecord() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        host.Spawn<Character>("Boar").Damage(host.Hit(guest, 50));
        host.Run(1);
        var request = new StatsRequest { world = host.World, token = GameHost.Token(peer), id = Guid.NewGuid().ToString("N"), leaderboardMetric = "kills", leaderboardPeriod = "today" };
        peer.m_rpc.Deliver("ZenleTia_StatsRequest_v3", JsonConvert.SerializeObject(request));
        // The response is read straight after Deliver with no Run. It must echo the id and the
        // today period, show the peer's own name and one kill, and mark that peer's row as rank 1.
        var response = JsonConvert.DeserializeObject<StatsResponse>(peer.m_rpc.Sent<string>("ZenleTia_StatsResponse_v3").Single());
        Assert.Equal(request.id, response.id);
        Assert.Equal("Guest 77", response.view.playerName);
        Assert.Equal(1, response.view.kills);
        Assert.Equal("today", response.leaderboard.period);
        Assert.Equal(1, response.leaderboard.rows.Single(r => r.you).rank);
    }
}
