using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using VikingStoryteller;
using Xunit;

public class DeathTests {
    [Fact]
    public void ServerRecordsCreatureAndPlayerDeathsAndRevenge() {
        using var host = new GameHost().Load();
        host.Run(1);
        var boar = host.Spawn<Character>("Boar");
        // The two hits sum to 12, yet the asserts further down expect the recorded totalDamage to
        // be 10.0.
        boar.Damage(host.Hit(host.player, 4));
        boar.Damage(host.Hit(host.player, 8));
        var troll = host.Spawn<Character>("Troll");
        host.player.Damage(host.Hit(troll, 150));
        // OnDeath is non-public, so reflection is the only way to make the dying player finish its
        // death before a new character spawns.
        typeof(Player).GetMethod("OnDeath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.player, null);
        // The respawned character becomes the local player, so the troll's death is credited to
        // the same account that the troll killed.
        var respawned = host.Spawn<Player>("Player"); Player.m_localPlayer = respawned;
        troll.Damage(host.Hit(respawned, 700));
        host.Run(3);

        var creature = host.Kind("creature_death");
        Assert.Equal(2, creature.Count);
        var boarDeath = creature.Single(e => (string)e["victim"]["prefab"] == "Boar");
        Assert.Equal("local-host", (string)boarDeath["attacker"]["account"]);
        Assert.Equal("PlayerHit", (string)boarDeath["cause"]);
        Assert.Equal(10.0, (double)boarDeath["damage"]["totalDamage"]);
        var playerDeath = host.Kind("player_death").Single();
        Assert.Equal("Troll", (string)playerDeath["attacker"]["prefab"]);
        var trollDeath = creature.Single(e => (string)e["victim"]["prefab"] == "Troll");
        // Revenge links the killer's death as sourceEvent to the earlier player_death as
        // relatedEvent.
        var revenge = host.Kind("revenge").Single();
        Assert.Equal((string)trollDeath["id"], (string)revenge["sourceEvent"]);
        Assert.Equal((string)playerDeath["id"], (string)revenge["relatedEvent"]);
        Assert.Empty(host.Kind("avenged_by_teammate"));
    }

    [Fact]
    public void ATeammateKillingTheCreatureAvengesInstead() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        var troll = host.Spawn<Character>("Troll");
        // OnDeath is never called here, yet exactly one player_death is still expected from this
        // hit alone.
        host.player.Damage(host.Hit(troll, 150));
        troll.Damage(host.Hit(guest, 700));
        host.Run(3);
        var avenged = host.Kind("avenged_by_teammate").Single();
        Assert.Equal("steam_77", (string)avenged["attacker"]["account"]);
        Assert.Equal((string)host.Kind("player_death").Single()["id"], (string)avenged["relatedEvent"]);
        Assert.Empty(host.Kind("revenge"));
    }

    [Fact]
    public void PoisonAndBurningDeathsNameThePlayerWhoseHitAppliedThem() {
        using var host = new GameHost().Load();
        host.Run(1);
        var poisoned = host.Spawn<Character>("Boar");
        var burned = host.Spawn<Character>("Boar");
        // Each hit carries only 1 direct damage, so any death must come from the 30 points of
        // poison or fire it applies.
        var hit = host.Hit(host.player, 1); hit.m_poison = 30;
        poisoned.Damage(hit);
        hit = host.Hit(host.player, 1); hit.m_fire = 30;
        burned.Damage(hit);
        for (int i = 0; i < 5; i++) { poisoned.UpdateStatusEffects(1); burned.UpdateStatusEffects(1); }
        host.Run(3);
        var deaths = host.Kind("creature_death");
        // The expected order matches the spawn order and the alternating updates, with the
        // poisoned boar always stepped first.
        Assert.Equal(new[] { "Poisoned", "Burning" }, deaths.Select(d => (string)d["cause"]));
        Assert.All(deaths, d => Assert.Equal("local-host", (string)d["attacker"]["account"]));
    }

    [Fact]
    public void AClientReportIsRecordedOnlyWithItsTokenForWhatItOwns() {
        using var host = new GameHost().Load();
        var peer = host.Join(77, "steam_77", out var guest);
        var other = host.Join(78, "steam_78", out _);
        // Each report carries the guest as attacker and, by default, the token that was sent to
        // peer 77.
        DeathReport Report(Character victim) {
            var p = victim.transform.position;
            return new DeathReport { id = Guid.NewGuid().ToString(), world = host.World, victim = victim.GetComponent<ZNetView>().GetZDO().m_uid.ToString(),
                attacker = guest.GetZDOID().ToString(), cause = "PlayerHit", gameTime = ZNet.instance.GetTimeSeconds(), x = p.x, y = p.y, z = p.z, token = GameHost.Token(peer) };
        }
        var owned = host.Spawn<Character>("Boar"); owned.GetComponent<ZNetView>().GetZDO().SetOwner(77);
        var foreign = host.Spawn<Character>("Boar");
        // The first report names a boar owned by peer 77 but uses peer 78's token. The second uses
        // the right token but names a boar peer 77 doesn't own. Only the third should be accepted.
        var stolen = Report(owned); stolen.token = GameHost.Token(other);
        peer.m_rpc.Deliver("ZenleTia_Death_v1", JsonConvert.SerializeObject(stolen));
        peer.m_rpc.Deliver("ZenleTia_Death_v1", JsonConvert.SerializeObject(Report(foreign)));
        peer.m_rpc.Deliver("ZenleTia_Death_v1", JsonConvert.SerializeObject(Report(owned)));
        // The test waits for the accepted count and then reads status.json directly, so the
        // expected rejected count of 2 must already be in that same file.
        Assert.Equal(1L, (long)host.StatusShows("telemetryAccepted", 1)["telemetryAccepted"]);
        Assert.Equal(2L, (long)host.Json("status.json")["telemetryRejected"]);
        var death = host.Kind("creature_death").Single();
        Assert.Equal("steam_77", (string)death["reporter"]);
        Assert.Equal("steam_77", (string)death["attacker"]["account"]);
    }
}
