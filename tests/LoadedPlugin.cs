// The plugin as the loader starts it, once for the whole run: its config folder holds a settings
// file of an older schema, so the first start also upgrades it. Each test opens its own world.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using ShadowsOfMidgard.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShadowsOfMidgard.Tests
{
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<LoadedPlugin> { }

    public sealed class LoadedPlugin : IDisposable
    {
        public static readonly string OldConfig = string.Join("\n",
            "[2 - StealthBrain]", "VisionThreshold = 0.3", "",
            "[9 - Debug]", "ShowPatchSaga = true", "",
            "[UI]", "AllowDrag = false", "EyePosX = 500", "",
            "[Retired Section]", "OldKnob = 7", "");

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "som-tests-" + Guid.NewGuid().ToString("N"));
        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", PatchInstaller.HarmonyId + ".cfg");
        public List<string> StartLog { get; } = new List<string>();
        public World World { get; }

        public LoadedPlugin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, OldConfig);
            Action<string, string, string> log = (level, source, message) => StartLog.Add(message);
            ManualLogSource.Logged += log;
            World = World.Load(Root);
            ManualLogSource.Logged -= log;
        }

        public void Dispose()
        {
            World.Unload();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>A world opened around the loaded plugin for one test, closed after it.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly LoadedPlugin Plugin;
        protected readonly World W;
        protected readonly List<string> Log = new List<string>();
        private readonly Action<string, string, string> _log;
        private readonly List<Action> _restore = new List<Action>();

        protected WorldTest(LoadedPlugin plugin)
        {
            Plugin = plugin;
            W = plugin.World.Open();
            _log = (level, source, message) => Log.Add(message);
            ManualLogSource.Logged += _log;
        }

        /// <summary>Sets a setting for this test only.</summary>
        protected void Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        // Crouching still under a roof at night: the stealth model does not see this player, the game would.
        protected Player HiddenPlayer()
        {
            W.Weather("Clear", 0.2f, 0.001f);
            W.Roof(Vector3.zero);
            Player player = W.SpawnPlayer(Vector3.zero);
            player.SetCrouch(true);
            return player;
        }

        public void Dispose()
        {
            ManualLogSource.Logged -= _log;
            W.CloseWorld();
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
        }
    }
}
