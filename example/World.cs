// The host's part: acts as the mod loader and lays out a small stand-in world around the plugin,
// the way the game would: the plugin first, then the network, scene, items, terrain, weather,
// the local player and the creatures. Step runs frames as the engine's player loop does.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ShadowsOfMidgard.Example
{
    public sealed class World
    {
        public GameObject Host { get; private set; }
        public ShadowsOfMidgard Plugin { get; private set; }
        public ZNet Net { get; private set; }
        public EnvMan Env { get; private set; }
        public Player Player { get; private set; }

        private static readonly int Character = LayerMask.NameToLayer("character");
        private static readonly int Vegetation = LayerMask.NameToLayer("Default_small");
        private static readonly int Solid = LayerMask.NameToLayer("static_solid");

        /// <summary>Loads the plugin as the mod loader does, with its settings under <paramref name="root"/>.</summary>
        public static World Load(string root)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            var w = new World { Host = new GameObject("BepInEx_Manager") };
            w.Plugin = Chainloader.Load<ShadowsOfMidgard>(w.Host);
            return w;
        }

        /// <summary>The world around the player: network, scene, items, one Meadows tile, clear noon weather, the game's HUD and its menu.</summary>
        public World Open()
        {
            Net = new GameObject("_NetworkRoot").AddComponent<ZNet>();
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.Add(Item("ArmorIronChest", "$item_chest_iron", ItemDrop.ItemData.ItemType.Chest, 23f));
            db.m_items.Add(Item("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 2f));
            db.m_items.Add(Item("CapeTrollHide", "$item_cape_trollhide", ItemDrop.ItemData.ItemType.Shoulder, 1f));
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            new GameObject("Heightmap").AddComponent<Heightmap>().m_width = 1000f;
            Env = new GameObject("_EnvMan").AddComponent<EnvMan>();
            Weather("Clear", 2f, 0.001f);
            new GameObject("IngameGui", typeof(RectTransform), typeof(Canvas)).AddComponent<Hud>();
            new GameObject("Menu").AddComponent<Menu>();
            return this;
        }

        public void Weather(string environment, float ambient, float fog)
        {
            Env.m_currentEnv = new EnvSetup { m_name = environment };
            RenderSettings.ambientIntensity = ambient;
            RenderSettings.fogDensity = fog;
        }

        /// <summary>The local player, spawned with the given armour equipped.</summary>
        public Player SpawnPlayer(Vector3 at, params string[] armour)
        {
            GameObject go = Body("Player", at, Vector3.forward, 0.4f);
            go.AddComponent<Animator>();
            go.AddComponent<Skills>();
            Player = go.AddComponent<Player>();
            foreach (string name in armour)
            {
                ItemDrop.ItemData item = ObjectDB.instance.m_items.Find(i => i.name == name).GetComponent<ItemDrop>().m_itemData;
                item.m_equipped = true;
                Player.GetInventory().AddItem(item);
            }
            Player.SetPlayerID(7001L, "Aslaug");
            Player.OnSpawned(false);
            return Player;
        }

        public MonsterAI SpawnMonster(string prefab, string name, Vector3 at, Vector3 facing, Character.Faction faction = global::Character.Faction.ForestMonsters)
        {
            GameObject go = Body(prefab, at, facing, 0.5f);
            Humanoid body = go.AddComponent<Humanoid>();
            body.m_name = name;
            body.m_faction = faction;
            return go.AddComponent<MonsterAI>();
        }

        public AnimalAI SpawnAnimal(string prefab, string name, Vector3 at, Vector3 facing)
        {
            GameObject go = Body(prefab, at, facing, 0.4f);
            Character body = go.AddComponent<Character>();
            body.m_name = name;
            body.m_faction = global::Character.Faction.AnimalsVeg;
            return go.AddComponent<AnimalAI>();
        }

        /// <summary>A bush: a leafy box the player can crouch inside.</summary>
        public GameObject Bush(Vector3 at)
        {
            var go = new GameObject("Bush01") { layer = Vegetation };
            go.transform.position = at;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.7f, 0f);
            box.size = new Vector3(2f, 1.4f, 2f);
            return go;
        }

        /// <summary>A roof overhead, for shade.</summary>
        public GameObject Roof(Vector3 at)
        {
            var go = new GameObject("Roof") { layer = Solid };
            go.transform.position = at + Vector3.up * 3f;
            go.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            return go;
        }

        /// <summary>Runs frames of <paramref name="dt"/> for <paramref name="seconds"/> of game time.</summary>
        public void Step(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) EngineLoop.Step(dt);
        }

        /// <summary>Unloads the scene, as leaving a world does; the plugin stays loaded.</summary>
        public void CloseWorld()
        {
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
                if (t != null && t.parent == null && t.gameObject != Host) Object.Destroy(t.gameObject);
            Player = null;
            EngineLoop.Step(0.05f);
        }

        /// <summary>Destroys the plugin, as quitting the game does.</summary>
        public void Unload()
        {
            Object.Destroy(Host);
            Chainloader.PluginInfos.Clear();
        }

        private static GameObject Body(string prefab, Vector3 at, Vector3 facing, float radius)
        {
            var go = new GameObject(prefab) { layer = Character };
            go.transform.position = at;
            go.transform.forward = facing;
            go.AddComponent<ZNetView>();
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            return go;
        }

        private static GameObject Item(string prefab, string name, ItemDrop.ItemData.ItemType type, float armour)
        {
            var go = new GameObject(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = name, m_itemType = type, m_armor = armour, m_weight = 10f, m_icons = new[] { new Sprite() },
            };
            return go;
        }
    }
}
