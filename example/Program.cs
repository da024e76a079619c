// Starts the plugin in a small stand-in world and plays the player through three situations,
// printing every game second what the game's own senses answered for each creature.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ShadowsOfMidgard.Example
{
    /// <summary>
    /// Plays three scenarios in order on one world and one player, so each setup resets crouch,
    /// position and weather itself rather than relying on a fresh start.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The plugin is loaded before Open builds the network, scene and HUD, and its settings
            // sit under BepInEx/config in the working directory.
            World world = World.Load(Directory.GetCurrentDirectory()).Open();
            Console.WriteLine("Settings: " + world.Plugin.Config.ConfigFilePath);
            Player player = world.SpawnPlayer(Vector3.zero, "ArmorLeatherLegs");

            Play(world, "Standing in the open at noon", w =>
            {
                // Ambient 2 is the top of the 0..2 range that EnvironmentUtils.GetAmbientLight
                // clamps to; the night scenario uses 0.2.
                w.Weather("Clear", 2f, 0.001f);
                player.SetCrouch(false);
                player.transform.position = Vector3.zero;
                return Creatures(w, Vector3.back);
            }, 4);

            Play(world, "Crouching still in a bush at night", w =>
            {
                w.Weather("Clear", 0.2f, 0.001f);
                w.Bush(Vector3.zero);
                player.SetCrouch(true);
                player.transform.position = Vector3.zero;
                return Creatures(w, Vector3.back);
            }, 4);

            Play(world, "Walking up behind a creature", w =>
            {
                w.Weather("Clear", 1f, 0.001f);
                player.SetCrouch(false);
                player.SetWalk(true);
                // The player starts 12 m behind the origin and the Greydwarf at z=6 faces away, so
                // the gap starts at 18 m and the walk closes it from behind.
                player.transform.position = new Vector3(0f, 0f, -12f);
                player.SetMoveDir(Vector3.forward);
                return new List<BaseAI> { w.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 6f), Vector3.forward) };
            }, 6);

            world.CloseWorld();
            world.Unload();
        }

        /// <summary>
        /// Every creature spawns at positive z, so facing Vector3.back points them toward the
        /// player at the origin.
        /// </summary>
        private static List<BaseAI> Creatures(World w, Vector3 facing)
        {
            return new List<BaseAI>
            {
                w.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), facing),
                w.SpawnMonster("Greydwarf_Elite", "$enemy_greydwarfbrute", new Vector3(4f, 0f, 14f), facing),
                w.SpawnMonster("Skeleton", "$enemy_skeleton", new Vector3(-5f, 0f, 18f), facing, Character.Faction.Undead),
                w.SpawnAnimal("Deer", "$enemy_deer", new Vector3(-8f, 0f, 12f), facing),
            };
        }

        /// <summary>
        /// Each printed second is one Step(1f), which World.Step runs as twenty 0.05 s frames.
        /// </summary>
        private static void Play(World world, string title, Func<World, List<BaseAI>> setUp, int seconds)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
            List<BaseAI> creatures = setUp(world);
            Player player = world.Player;
            long id = player.GetPlayerID();
            for (int s = 1; s <= seconds; s++)
            {
                world.Step(1f);
                foreach (BaseAI ai in creatures)
                {
                    // Unity's overloaded equality makes a destroyed creature compare equal to
                    // null, so it is skipped.
                    if (ai == null) continue;
                    Character c = ai.GetComponent<Character>();
                    // The cast assumes every non-monster is an AnimalAI, which holds for the lists
                    // built here.
                    Character target = ai is MonsterAI m ? m.GetTargetCreature() : ((AnimalAI)ai).m_target;
                    Console.WriteLine(string.Format(
                        "  t={0}s {1,-16} {2,5:F1} m  sees={3,-3} hears={4,-3} target={5,-7} track={6} detection={7:F2}",
                        s, ai.name, Vector3.Distance(ai.transform.position, player.transform.position),
                        ai.CanSeeTarget(player) ? "yes" : "no", ai.CanHearTarget(player) ? "yes" : "no",
                        target != null ? target.name : "none",
                        (VanillaAlertness)SoMInterop.GetTrackAlertness(c, id), SoMInterop.GetTrackDetection(c, id)));
                }
            }
            // Removes this scenario's creatures and bushes so the next one starts with only its
            // own; World.Bush names its objects Bush01, which the prefix test matches.
            foreach (BaseAI ai in creatures) if (ai != null) UnityEngine.Object.Destroy(ai.gameObject);
            foreach (Collider bush in UnityEngine.Object.FindObjectsOfType<BoxCollider>())
                if (bush.name.StartsWith("Bush")) UnityEngine.Object.Destroy(bush.gameObject);
            // Movement and walking are reset here; crouch is reset by each setup.
            player.SetMoveDir(Vector3.zero);
            player.SetWalk(false);
        }
    }
}
