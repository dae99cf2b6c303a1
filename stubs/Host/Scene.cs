// Host: a small stand-in world, set up as the game sets up its own when a world loads: the network,
// the object and prefab tables, the world's id, the profile and a local player. It plays the game's
// part only; the plug-in is loaded by the caller, as BepInEx does.
using System.Linq;
using UnityEngine;

public static class Scene {
    public static Player Start(bool server, long session, long worldUid = 4242) {
        Loop.Clear();
        var world = new World { m_uid = worldUid, m_name = "Midgard" };
        var net = new GameObject("_NetScene").AddComponent<ZNet>(); net.m_isServer = server; net.m_worldName = world.m_name;
        new ZDOMan(session); new ZNetScene(); new WorldGenerator(world);
        new Game(); new ObjectDB(); new ZInput();
        Player.m_localPlayer = null;
        var scene = ZNetScene.instance;
        Item("Wood", 50, 0); Item("Stone", 50, 0); Item("RawMeat", 20, 0); Item("CookedMeat", 20, 30); Item("LeatherScraps", 50, 0); Item("Club", 1, 0);
        scene.AddPrefab("Player", go => go.AddComponent<Player>());
        Creature("Boar", 10, false, "RawMeat", "LeatherScraps");
        Creature("Troll", 600, false);
        Creature("Eikthyr", 500, true);
        scene.AddPrefab("Boar_ragdoll", go => go.AddComponent<Ragdoll>());
        Piece("wood_wall", go => go.AddComponent<WearNTear>(), "Wood");
        Piece("piece_chest_wood", go => { go.AddComponent<Container>(); go.AddComponent<WearNTear>(); }, "Wood");
        Piece("sapling_birch", go => go.AddComponent<Plant>(), "Wood");
        scene.AddPrefab("Karve", go => { go.AddComponent<Piece>(); go.AddComponent<Ship>(); });
        var club = new Recipe { name = "Recipe_Club", m_item = scene.GetPrefab("Club").GetComponent<ItemDrop>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = scene.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 6 } } };
        ObjectDB.instance.m_recipes.Add(club);
        var player = scene.Spawn("Player", new Vector3(10, 30, 10)).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }
    static void Item(string name, int stack, float food) {
        ZNetScene.instance.AddPrefab(name, go => go.AddComponent<ItemDrop>().m_itemData.m_shared =
            new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = stack, m_food = food, m_foodBurnTime = food * 40 });
    }
    static void Creature(string name, float health, bool boss, params string[] drops) {
        ZNetScene.instance.AddPrefab(name, go => {
            var c = go.AddComponent<Character>(); c.m_health = c.m_maxHealth = health; c.m_boss = boss;
            if (drops.Length > 0) go.AddComponent<CharacterDrop>().m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(d), m_amount = 2 }).ToList();
        });
    }
    static void Piece(string name, System.Action<GameObject> parts, string material) {
        ZNetScene.instance.AddPrefab(name, go => {
            go.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab(material).GetComponent<ItemDrop>(), m_amount = 2 } };
            parts(go);
        });
    }
}
