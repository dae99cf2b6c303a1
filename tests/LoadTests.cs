/*
 * Loads the plugin once and checks the loaded message, every hook-ready flag in the status file,
 * and the schema and README files written beside it.
 */
using Xunit;

public class LoadTests {
    [Fact]
    public void LoadsWithEveryHookGroupAndWritesStatusAfterTheFirstCheckpoint() {
        using var host = new GameHost().Load();
        var status = host.StatusShows("statsUiReady", true);
        Assert.Contains("[Info: Viking Storyteller] Viking Storyteller loaded.", host.Log);
        foreach (var flag in new[] { "hooksReady", "dotHooksReady", "lootHooksReady", "ledgerHooksReady", "nativeMetricHooksReady", "statsUiReady" })
            Assert.True((bool)status[flag], flag);
        Assert.True(System.IO.File.Exists(host.PathOf("schema-v5.json")));
        Assert.True(System.IO.File.Exists(host.PathOf("README-v5.md")));
    }
}
