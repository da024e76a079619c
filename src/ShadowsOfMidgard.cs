/*
 * Declares the mod's settings and binds them to a BepInEx config file in one pass, started by
 * Init. Init runs migration steps around three binding phases: the admin lock first, then the
 * gameplay settings registered with the shared ConfigSync, then the per-machine UI and debug
 * switches. Gameplay values go through setter lambdas into the single shared StealthConfigModel,
 * Active, whose plain fields the simulation reads. Settings with no field in that model are kept
 * as ConfigEntry statics and read from the entry directly. Sync and Active are static readonly
 * field initializers, so they exist before any static member of SOMConfig is used.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using ShadowsOfMidgard;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Static holder for every bound entry and the shared model; nothing in it is usable until Init
    /// has been called with a non-null file.
    /// </summary>
    public static class SOMConfig
    {
        // The client gate matches the version the server reports, so this must
        // be >= every shipped version.
        public const string MinimumRequiredVersion = "2.1.1";

        /// <summary>
        /// Bound first, in BindLock, and handed to ServerSync as the locking entry; null until Init
        /// runs.
        /// </summary>
        public static ConfigEntry<bool> ServerConfigLocked;

        // Behaviour switches and local settings.
        public static ConfigEntry<bool> DriveAnimals;
        /// <summary>
        /// Like the other ConfigEntry statics here, it stays null until Init, so reading .Value
        /// earlier throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> TelemetryExport;
        /// <summary>
        /// The fields from here to LogPerformance are bound in BindLocal and never given to Sync,
        /// so each player keeps their own values.
        /// </summary>
        public static ConfigEntry<bool> EnableStealthUI;
        /// <summary>
        /// The four position fields are not read here; the descriptions say they are saved
        /// positions that change when a widget is dragged.
        /// </summary>
        public static ConfigEntry<float> UI_EyePosX;
        public static ConfigEntry<float> UI_EyePosY;
        public static ConfigEntry<float> UI_NoisePosX;
        public static ConfigEntry<float> UI_NoisePosY;
        public static ConfigEntry<bool> UI_AllowDrag;
        /// <summary>
        /// The config key is EnableVisionDebug, not DebugVision, and the AI switch's key is
        /// EnableAIDebug; search the cfg by key, not by field name.
        /// </summary>
        public static ConfigEntry<bool> DebugVision;
        public static ConfigEntry<bool> DebugAI;
        public static ConfigEntry<bool> ShowPatchSaga;
        /// <summary>
        /// A float in seconds that throttles repeated debug lines, bounded by 0 and 60 at binding.
        /// </summary>
        public static ConfigEntry<float> DebugLogInterval;
        /// <summary>
        /// Defaults to false; the description calls it a one-shot switch that turns itself back
        /// off.
        /// </summary>
        public static ConfigEntry<bool> RebuildArmorData;
        public static ConfigEntry<bool> LogPerformance;

        /// <summary>
        /// Guards Init against a second run; it is never cleared.
        /// </summary>
        private static bool _initialised;

        /// <summary>
        /// Reads the shared model, not a ConfigEntry, so it returns the model's initial true even
        /// before Init has bound anything.
        /// </summary>
        public static bool StealthOverrideEnabled =>
            Active.EnableStealthOverride;

        /// <summary>
        /// Must run once, after the plugin has its ConfigFile; Sync and Active are already built by
        /// the type's static initialization when this body reads them.
        /// </summary>
        public static void Init(ConfigFile file)
        {
            // A null file returns without setting the flag, so a later call with a real file still
            // binds; any second call after that is ignored.
            if (file == null || _initialised) return;
            // Set before any binding, so a second call returns at once even when the first one
            // threw partway through.
            _initialised = true;

            // Repair BEFORE the first Bind, so an existing cfg file is re-keyed
            // before any entry is written back and no value the player had changed
            // is discarded. See ConfigMigration.cs.
            ConfigMigration.Begin(file);

            // Binding order is lock, synced, local; BindSynced is handed Active so its setters
            // write into the same model that StealthOverrideEnabled and the simulation read.
            BindLock(file);
            BindSynced(file, Active);
            BindLocal(file);

            // Runs only after every entry has been bound, closing the migration that Begin opened
            // before the first Bind.
            ConfigMigration.Complete(file);
            // Comes after Complete, so orphan purging sees the full set of keys that the three
            // Bind phases registered.
            ConfigMigration.PurgeOrphans(file);
        }

        /// <summary>
        /// Binds the lock entry and registers it with Sync, in that order, since
        /// AddLockingConfigEntry takes the bound entry.
        /// </summary>
        private static void BindLock(ConfigFile file)
        {
            // Defaults to true, so a fresh install starts with server values enforced.
            ServerConfigLocked = file.Bind(
                "0 - General", "Lock Configuration", true,
                new ConfigDescription(
                    "ON = the server's values overwrite every client's, and only server admins may change them. " +
                    "OFF = any player may edit any synced setting and have it broadcast to everyone on the server. " +
                    "Leave this on unless you know exactly why you are turning it off."));

            // Installing the lock is the whole of SoM's defence against a rogue
            // client. A failure must NOT be swallowed: that leaves every client free
            // to broadcast its own config to the server. It is logged and rethrown, so Init stops
            // before any synced setting is bound.
            try { Sync.AddLockingConfigEntry(ServerConfigLocked); }
            catch (Exception e) { ShadowsOfMidgard.Log?.LogError("[SoM] Could not install the config lock, so Shadows of Midgard does not start: without it any connected client could broadcast its own gameplay settings to " + $"every other player. Reason: {e}"); throw; }
        }

        // ------------------------------------------------------------------
        // Every setting that has to agree between every player who shares a world.
        // Bound through ServerSync so a server-owned copy overrides each client on
        // connect; ConfigMigration re-keys an existing cfg file first so the cutover
        // does not wipe anyone's tuning.
        // ------------------------------------------------------------------
        private static void BindSynced(ConfigFile file, StealthConfigModel cfg)
        {
            // The whole mod on or off. Synced so that a server owner toggling it off
            // turns it off for everyone.
            Binder.B(file, Sync, "1 - Systems", "EnableStealthOverride", true,
                "The master switch. ON = Shadows of Midgard computes perception for creatures. OFF = the mod is completely inert: no patch holds an opinion, nothing is written to any creature, and the game behaves exactly as vanilla. Turn this off to check whether a problem is SoM without uninstalling anything.",
                v => cfg.EnableStealthOverride = v);
            // The four per-system switches are written into model fields kept together at the end
            // of StealthConfigModel, not beside EnableStealthOverride.
            Binder.B(file, Sync, "1 - Systems", "EnableVisibilitySystem", true,
                "Enable visibility calculations. OFF = light, shadow, movement, armour and weather stop affecting how visible you are; only the other enabled senses contribute.",
                v => cfg.EnableVisibilitySystem = v);
            Binder.B(file, Sync, "1 - Systems", "EnableNoiseSystem", true,
                "Enable noise calculations. OFF = movement and armour stop generating noise, so creatures can no longer hear you at all.",
                v => cfg.EnableNoiseSystem = v);
            Binder.B(file, Sync, "1 - Systems", "EnableHidingSystem", true,
                "Enable hiding calculations. OFF = bushes, tall grass and crouching stop granting cover.",
                v => cfg.EnableHidingSystem = v);
            Binder.B(file, Sync, "1 - Systems", "EnableCamoSystem", true,
                "Enable camouflage calculations. OFF = matching your armour to the biome stops helping.",
                v => cfg.EnableCamoSystem = v);
            Binder.B(file, Sync, "1 - Systems", "EnableCallForHelp", true,
                "Alerted creatures call their own kind for help. A Neck calls Necks; a Greydwarf calls Greydwarfs, Brutes and Shamans. OFF = no creature ever calls for help.",
                v => cfg.EnableCallForHelp = v);
            // The setter is null and the returned entry is stored instead; StealthConfigModel has
            // no matching field, so callers read DriveAnimals.Value.
            DriveAnimals = Binder.B(file, Sync, "1 - Systems", "DriveAnimals", true,
                "Apply the stealth model to AnimalAI creatures - deer, hares, chickens, boar piglets, wolf cubs, lox calves and the greydwarf gem. These flee rather than fight, and until 2.0.1 they were exempt from the mod entirely, so a deer bolted from a fully hidden player. OFF restores that older behaviour: animals get pure vanilla perception.", null);
            // Also synced with a null setter and kept as an entry, so the server's value decides
            // whether statistics are counted.
            TelemetryExport = Binder.B(file, Sync, "1 - Systems", "TelemetryExport", true,
                "Count per-player stealth statistics (sneak time and distance, times seen and heard, alerts caused, engagements, undetected kills) and, on the server, write them to config/ShadowsOfMidgard/altetec_stealth.json for the AlteTec Discord bot once a minute. Counters reset when the server restarts. OFF stops both the counting and the file writes; an already-written file is left in place, so delete it by hand if you turn this off for good (a stale file that still parses reads as live data).", null);

            // ---- The detection model --------------------------------------
            Binder.F(file, Sync, "2 - StealthBrain", "VisionThreshold", 0.25f, 0, 1,
                "Minimum visibility to be seen (0-1). Your computed visibility must EXCEED this before a creature counts you as seen. Higher = harder to see.",
                v => cfg.VisionThreshold = v);
            // Hearing defaults lower than vision (0.15 against 0.25), so by default noise crosses
            // its threshold sooner than visibility does.
            Binder.F(file, Sync, "2 - StealthBrain", "HearingThreshold", 0.15f, 0, 1,
                "Minimum noise to be heard (0-1). Your computed noise must EXCEED this before a creature counts you as heard. Higher = harder to hear.",
                v => cfg.HearingThreshold = v);
            // Taking the descriptions' per-second rates at their defaults, sight at 3/s lifts
            // detection from 0 to the 0.75 Engaged level in 0.25 s, and the 0.5/s decay brings it
            // back down in 1.5 s.
            Binder.F(file, Sync, "2 - StealthBrain", "SuspicionGain", 2.5f, 0, 5,
                "Detection gained per second while a creature can hear you but not see you clearly. Higher = escalates to Suspicious faster.",
                v => cfg.SuspicionGain = v);
            Binder.F(file, Sync, "2 - StealthBrain", "AlertGain", 3f, 0, 5,
                "Detection gained per second while a creature sees you clearly. Higher = escalates to Alerted and Engaged faster.",
                v => cfg.AlertGain = v);
            Binder.F(file, Sync, "2 - StealthBrain", "DetectionDecay", 0.5f, 0, 5,
                "Detection lost per second while a creature can neither see nor hear you. Deliberately slower than the gains, so a momentary break in line of sight does not reset a chase.",
                v => cfg.DetectionDecay = v);
            Binder.F(file, Sync, "2 - StealthBrain", "SearchDuration", 5f, 1, 30,
                "Seconds a creature spends searching your last known position after losing you.",
                v => cfg.SearchDuration = v);
            Binder.F(file, Sync, "2 - StealthBrain", "GiveUpTime", 8f, 1, 60,
                "Seconds before a creature gives up entirely and returns to being unaware.",
                v => cfg.GiveUpTime = v);
            // Unlike the 0-1 fractions around it, this is a percentage with bounds 0 and 100, so
            // 10 means a one-in-ten chance, not 0.1.
            Binder.F(file, Sync, "2 - StealthBrain", "OtherSpeciesCallChance", 10f, 0, 100,
                "Percent chance that a creature of ANOTHER species within 30 m of a call for help hears the commotion and comes too. The caller's own kind always answers. Rolled once per bystander per minute of fighting, not once per shout. 0 = own kind only. 100 = every creature friendly to the caller answers (how 2.1.0 behaved).",
                v => cfg.OtherSpeciesCallChance = v);
            // Both speed factors scale the creature's own speed; a creature whose run speed is 8
            // searches at 4 with the default 0.5 and flees at 4.8 with 0.6.
            Binder.F(file, Sync, "2 - StealthBrain", "SearchSpeedFactor", 0.5f, 0.1f, 1,
                "Search/investigate movement speed as a fraction of the creature's own chase speed. 0.5 = half chase speed. Relative, so fast creatures still search fast.",
                v => cfg.SearchSpeedFactor = v);
            Binder.F(file, Sync, "2 - StealthBrain", "FleeSpeedFactor", 0.6f, 0.1f, 1,
                "Movement speed of a fleeing/retreating creature as a fraction of its own run speed. 0.6 = a wounded creature runs away at 60% of its chase speed, so it can be caught. Relative, so fast creatures still flee faster than slow ones. Bosses and boss-fight sub-bosses never flee and are unaffected.",
                v => cfg.FleeSpeedFactor = v);
            // The lower bound of 0.1 s caps re-checks at ten per second for each alerted creature;
            // the 0.5 default gives two.
            Binder.F(file, Sync, "2 - StealthBrain", "AlertedLosRecheckInterval", 0.5f, 0.1f, 5,
                "Seconds between line-of-sight re-checks for a creature that is ALREADY alerted. This is a rate limit, NEVER a skip: vanilla's alerted flag suppresses only the vision cone, and the wall-blocking check runs regardless, so an alerted creature must still lose you when you shut a door. Raising this makes it slower to notice, never blind to it. Lower = more responsive and more raycasts per second.",
                v => cfg.AlertedLosRecheckInterval = v);

            // ---- What affects how visible you are -------------------------
            Binder.F(file, Sync, "3 - Visibility", "LightPenalty", 0.35f, 0, 2,
                "How much the sun or moon adds to your visibility. Full daylight adds all of it, a moonlit night far less and pitch dark none; torches and fires are not counted. 0 = light does not matter.",
                v => cfg.LightPenalty = v);
            Binder.F(file, Sync, "3 - Visibility", "ShadowBonus", 0.25f, 0, 1,
                "How much standing in shadow subtracts from your visibility.",
                v => cfg.ShadowBonus = v);
            // This key, GrassBonus, appears again in section 5; BepInEx identifies an entry by
            // section and key together, so the two stay distinct and feed GrassBonus and
            // GrassBonus_Hiding respectively.
            Binder.F(file, Sync, "3 - Visibility", "GrassBonus", 0.2f, 0, 1,
                "How much crouching in grass subtracts from your visibility. (The separate hiding bonus for grass is in section 5 - this one is the visibility term.)",
                v => cfg.GrassBonus = v);
            Binder.F(file, Sync, "3 - Visibility", "MovementPenalty", 0.8f, 0, 3,
                "How much moving adds to your visibility, scaled by speed. 0 = running is as invisible as standing still.",
                v => cfg.MovementPenalty = v);
            Binder.F(file, Sync, "3 - Visibility", "ArmorVisibility", 0.6f, 0, 3,
                "How much heavy armour adds to your visibility. 0 = plate is as stealthy as rags.",
                v => cfg.ArmorVisibility = v);
            Binder.F(file, Sync, "3 - Visibility", "WeatherVisReduction", 0.2f, 0, 1,
                "How much rain or snow subtracts from your visibility.",
                v => cfg.WeatherVisReduction = v);
            Binder.F(file, Sync, "3 - Visibility", "FogVisReduction", 0.3f, 0, 1,
                "How much fog subtracts from your visibility.",
                v => cfg.FogVisReduction = v);
            Binder.F(file, Sync, "4 - Noise", "MovementNoise", 0.7f, 0, 3,
                "How much noise moving generates, scaled by speed.",
                v => cfg.MovementNoise = v);
            Binder.F(file, Sync, "4 - Noise", "ArmorNoise", 0.6f, 0, 3,
                "How much noise heavy armour generates.",
                v => cfg.ArmorNoise = v);
            // The two noise reductions have bounds 0 and 1, keeping them fractions; the
            // description treats 1.0 as full silence while crouching.
            Binder.F(file, Sync, "4 - Noise", "CrouchNoiseReduction", 0.6f, 0, 1,
                "Fraction of your noise removed while crouching. 1.0 = crouching is silent.",
                v => cfg.CrouchNoiseReduction = v);
            Binder.F(file, Sync, "4 - Noise", "WeatherNoiseReduction", 0.4f, 0, 1,
                "Fraction of your noise masked by rain, snow or mist.",
                v => cfg.WeatherNoiseReduction = v);

            // ---- Cover and camouflage -------------------------------------
            Binder.F(file, Sync, "5 - Hiding", "BushBonus", 0.4f, 0, 1,
                "Cover granted by standing inside a bush.",
                v => cfg.BushBonus = v);
            // Same key name as the visibility term in section 3; moving either entry into the
            // other's section would make them one entry.
            Binder.F(file, Sync, "5 - Hiding", "GrassBonus", 0.25f, 0, 1,
                "Cover granted by crouching in tall grass.",
                v => cfg.GrassBonus_Hiding = v);
            Binder.F(file, Sync, "5 - Hiding", "CrouchBonus", 0.15f, 0, 1,
                "Cover granted by crouching, anywhere.",
                v => cfg.CrouchBonus = v);
            Binder.F(file, Sync, "6 - Camo", "BiomeCamo", 0.15f, 0, 1,
                "Concealment granted while your gear matches the biome you are standing in.",
                v => cfg.BiomeCamo = v);
            Binder.F(file, Sync, "6 - Camo", "ArmorCamo", 0.1f, 0, 1,
                "Concealment granted by camouflaging armour (ghillie, forest, swamp and similar).",
                v => cfg.ArmorCamo = v);

            // ---- Detection thresholds -------------------------------------
            Binder.F(file, Sync, "7 - Awareness", "SuspiciousThreshold", 0.15f, 0, 1,
                "Detection level at which a creature becomes Suspicious - it knows something is there.",
                v => cfg.SuspiciousThreshold = v);
            // Nothing here enforces the order the descriptions ask for; each of the three
            // thresholds accepts 0 to 1 independently, and only the defaults keep 0.15 < 0.4 <
            // 0.75.
            Binder.F(file, Sync, "7 - Awareness", "AlertedThreshold", 0.4f, 0, 1,
                "Detection level at which a creature becomes Alerted - it is actively looking for you. Should sit above SuspiciousThreshold.",
                v => cfg.AlertedThreshold = v);
            Binder.F(file, Sync, "7 - Awareness", "EngagedThreshold", 0.75f, 0, 1,
                "Detection level at which a creature becomes Engaged - it has you and is committing. Should sit above AlertedThreshold.",
                v => cfg.EngagedThreshold = v);

            // ---- Ranges and limits ----------------------------------------
            Binder.F(file, Sync, "8 - Detection Ranges", "MaxVisualRange", 40f, 5, 100,
                "Maximum distance in metres at which a creature can see you at all.",
                v => cfg.MaxVisualRange = v);
            Binder.F(file, Sync, "8 - Detection Ranges", "MaxHearingRange", 25f, 5, 80,
                "Maximum distance in metres at which a creature can hear you at all.",
                v => cfg.MaxHearingRange = v);
            // Bounds 15 to 180: 15 gives a 30-degree cone, the default 60 gives 120, and 90 covers
            // the whole front half.
            Binder.F(file, Sync, "8 - Detection Ranges", "VisionConeHalfAngle", 60f, 15, 180,
                "HALF the creature's field of view, in degrees, until it has been alerted to you. 60 = a 120 degree cone. Once a creature is alerted to you it sees all round, as vanilla creatures do. Only affects sight; hearing is omnidirectional. 180 = no blind spot behind it at all.",
                v => cfg.VisionConeHalfAngle = v);
            // Bounds 0 to 10 metres; the description gives 0 as the value that switches
            // close-quarters sight off.
            Binder.F(file, Sync, "8 - Detection Ranges", "CloseQuartersRange", 4f, 0, 10,
                "Once a creature is fighting you, it sees you within this many metres of its body whatever the light, cover or camouflage, so fights in the dark do not go quiet. Walls, doors and mist still block it, and it never sees you where a vanilla creature could not. Get further away than this, or out of its sight, to break off. 0 = off.",
                v => cfg.CloseQuartersRange = v);
            // Bound through Binder.I because the model field is an int; the range runs from 1 to
            // 64 players.
            Binder.I(file, Sync, "8 - Detection Ranges", "MaxTrackedPlayersPerCreature", 10, 1, 64,
                "How many players one creature remembers at once. Each tracked player costs a little CPU and a little network per creature, so this is the main cost lever on a busy server - but it is synced, not local, because dropping a track changes what the creature perceives and the owning client simulates.",
                v => { cfg.MaxTrackedPlayersPerCreature = v; TrackTable.SetConfiguredCapacity(v); });

            // ---- Sneak speed (ported from SNEAKer) ------------------------
            Binder.B(file, Sync, "10 - Sneak Speed", "SkillScaledSneakSpeed", true,
                "Sneak faster as your Sneak skill rises, like the SNEAKer mod: at level 0 you sneak at the normal speed, at level 100 you sneak MaxSneakSpeedBonus faster, and in between it rises evenly. No bonus while over-encumbered. OFF = vanilla sneak speed.",
                v => cfg.SkillSneakSpeed = v);
            // Key and field names differ: SkillScaledSneakSpeed sets SkillSneakSpeed and
            // MaxSneakSpeedBonus sets SneakSpeedBonusAtMax. Going by the description's even rise,
            // the default 3 m/s at level 100 gives 1.5 m/s at level 50.
            Binder.F(file, Sync, "10 - Sneak Speed", "MaxSneakSpeedBonus", 3f, 0, 5,
                "Extra sneak speed at Sneak level 100, in metres per second, added to the game's own sneak speed. 3 is SNEAKer's default. Moving faster also makes more noise, so a quick sneak is a louder one.",
                v => cfg.SneakSpeedBonusAtMax = v);
            // Key StepAsideForSNEAKer sets model field StepAsideForSneaker; defaults to true, so
            // the bonus here is skipped when the other sneak-speed mod is present.
            Binder.B(file, Sync, "10 - Sneak Speed", "StepAsideForSNEAKer", true,
                "When the SNEAKer mod is also installed, let SNEAKer handle sneak speed and add nothing here, so the bonus is never counted twice. OFF = both bonuses add up.",
                v => cfg.StepAsideForSneaker = v);
        }

        /// <summary>
        /// Every call here passes null where BindSynced passes Sync and a null setter, so these
        /// values live only in the returned entries stored in the static fields.
        /// </summary>
        private static void BindLocal(ConfigFile file)
        {
            // UI placement and debug switches are about the player's own machine, so
            // they are never synced.
            EnableStealthUI = Binder.B(file, null, "UI", "EnableStealthUI", true,
                "Show the stealth gem and noise meter.", null);
            // Positions accept -4000 to 4000 on each axis; the gem defaults to (80, 80) and the
            // noise meter to (80, 40), placing the meter 40 units below the gem on the Y axis by
            // default.
            UI_EyePosX = Binder.F(file, null, "UI", "EyePosX", 80f, -4000, 4000,
                "Saved horizontal position of the stealth gem. Updated automatically when you drag it.", null);
            UI_EyePosY = Binder.F(file, null, "UI", "EyePosY", 80f, -4000, 4000,
                "Saved vertical position of the stealth gem. Updated automatically when you drag it.", null);
            UI_NoisePosX = Binder.F(file, null, "UI", "NoisePosX", 80f, -4000, 4000,
                "Saved horizontal position of the noise meter. Updated automatically when you drag it.", null);
            UI_NoisePosY = Binder.F(file, null, "UI", "NoisePosY", 40f, -4000, 4000,
                "Saved vertical position of the noise meter. Updated automatically when you drag it.", null);
            // Defaults to true; turning it off leaves the four position entries as the only way to
            // move the widgets.
            UI_AllowDrag = Binder.B(file, null, "UI", "AllowDrag", true,
                "Let the gem and the meter be dragged with the mouse while a menu is open (the only time the game frees the cursor). Turn off to lock them in place. The widgets never block or swallow mouse clicks either way, and the four position values above can always be edited by hand.", null);

            DebugVision = Binder.B(file, null, "9 - Debug", "EnableVisionDebug", false,
                "Verbose logging of the visibility and noise terms computed for your own character.", null);
            DebugAI = Binder.B(file, null, "9 - Debug", "EnableAIDebug", false,
                "Verbose logging of creature state transitions and the decisions behind them.", null);
            // Local and off by default; the description says failures are reported in full
            // regardless.
            ShowPatchSaga = Binder.B(file, null, "9 - Debug", "ShowPatchSaga", false,
                "Print the full startup tables even when everything worked: every vanilla member the mod resolved, and every Harmony patch it applied. Off by default because a healthy launch reports both in one line each. Turn it on when a game update might have moved a method out from under the mod and you want to see the whole set. FAILURES ARE ALWAYS REPORTED IN FULL whatever this is set to.", null);
            // At 0 the throttle is off; at the 20 Hz the description cites, 20 creatures would
            // produce about 400 lines per second.
            DebugLogInterval = Binder.F(file, null, "9 - Debug", "DebugLogInterval", 1f, 0, 60,
                "Minimum seconds between repeated debug lines about the same creature. State changes are always logged regardless. 0 = unthrottled, which at 20 Hz per creature will bury the log.", null);
            // Defaults to false; the description says the armour data file is backed up with a
            // .bak extension before being rebuilt.
            RebuildArmorData = Binder.B(file, null, "9 - Debug", "RebuildArmorData", false,
                "One-shot repair switch. ON = re-derive every armour entry from scratch on the next launch, then turn itself back off. Your existing armour data file is backed up alongside itself with a .bak extension first, and ANY hand edits in it are overwritten. Use this when a piece of armour is scored wrongly, or after installing an armour mod.", null);
            // Off by default and local, so turning it on affects only this player's log.
            LogPerformance = Binder.B(file, null, "9 - Debug", "LogPerformance", false,
                "Periodically log how long the evaluation sweep took, how many creatures it covered and whether the frame budget was exhausted. Leave off unless you are chasing a stutter.", null);
        }

        // The single synchroniser. Every synced key is bound through it; see Binder.
        public static readonly ConfigSync Sync =
            new ConfigSync("weldevex.shadowsofmidgard") {
                DisplayName = "Shadows of Midgard",
                CurrentVersion = ShadowsOfMidgard.Version,
                MinimumRequiredVersion = MinimumRequiredVersion,
                ModRequired = true,
            };

        // The live values.
        public static readonly StealthConfigModel Active = new StealthConfigModel();
    }

    // Plain values the sim reads, with the same defaults as the config entries.
    public class StealthConfigModel
    {
        // ---- things that should be server-authoritative -------------------
        public bool EnableStealthOverride   = true;
        /// <summary>
        /// Every initializer in this class repeats the default passed in BindSynced; change both
        /// together, because the simulation starts from these values.
        /// </summary>
        public bool EnableCallForHelp       = true;
        /// <summary>
        /// A percentage from 0 to 100, matching its config entry, not a 0-1 fraction.
        /// </summary>
        public float OtherSpeciesCallChance = 10f;

        // ---- detection -----------------------------------------------------
        public float VisionThreshold  = 0.25f;
        /// <summary>
        /// The descriptions require the value to exceed the threshold, so visibility of exactly
        /// 0.25 does not count as seen at this default.
        /// </summary>
        public float HearingThreshold = 0.15f;
        public float SuspicionGain    = 2.5f;
        public float AlertGain        = 3.0f;
        public float DetectionDecay   = 0.5f;
        public float SearchDuration   = 5f;
        public float GiveUpTime       = 8f;
        // Investigation pace as a fraction of the creature's own run speed, so fast
        // creatures still search fast.
        public float SearchSpeedFactor = 0.5f;
        // Fleeing pace as a fraction of the creature's own run speed, so a fleeing
        // creature can be caught. Bosses are unaffected.
        public float FleeSpeedFactor    = 0.6f;
        // Seconds between line-of-sight re-checks for an already-alerted creature.
        public float AlertedLosRecheckInterval = 0.5f;

        // ---- what makes you easier to see ---------------------------------
        public float LightPenalty           = 0.35f;
        public float ShadowBonus            = 0.25f;
        public float GrassBonus             = 0.20f;
        public float MovementPenalty        = 0.8f;
        public float ArmorVisibility        = 0.6f;
        public float WeatherVisReduction    = 0.2f;
        public float FogVisReduction        = 0.3f;

        // ---- what makes you easier to hear --------------------------------
        public float MovementNoise          = 0.7f;
        public float ArmorNoise             = 0.6f;
        public float CrouchNoiseReduction   = 0.6f;
        public float WeatherNoiseReduction  = 0.4f;

        // ---- cover --------------------------------------------------------
        public float BushBonus        = 0.4f;
        /// <summary>
        /// The hiding-cover grass term, bound from the section 5 GrassBonus key; GrassBonus above
        /// is the separate visibility term from section 3.
        /// </summary>
        public float GrassBonus_Hiding = 0.25f;
        public float CrouchBonus      = 0.15f;

        // ---- camouflage ---------------------------------------------------
        public float BiomeCamo = 0.15f;
        public float ArmorCamo = 0.1f;

        // ---- awareness thresholds and ranges ------------------------------
        public float SuspiciousThreshold = 0.15f;
        /// <summary>
        /// The defaults keep Suspicious &lt; Alerted &lt; Engaged (0.15, 0.4, 0.75), an order the
        /// binding code does not check.
        /// </summary>
        public float AlertedThreshold    = 0.4f;
        public float EngagedThreshold    = 0.75f;
        /// <summary>
        /// Both ranges are in metres; sight reaches farther than hearing by default (40 against
        /// 25), with config bounds of 5 to 100 and 5 to 80.
        /// </summary>
        public float MaxVisualRange      = 40f;
        public float MaxHearingRange     = 25f;
        // Synced, so the client that owns a creature and the server agree on what
        // it can perceive.
        public float VisionConeHalfAngle     = 60f;
        // Close quarters: once fighting, a creature perceives the player within this
        // many metres of its body regardless of light, cover or camouflage. Walls,
        // doors and mist still block it. Synced: range is gameplay.
        public float CloseQuartersRange      = 4f;
        // How many players one creature remembers at once. Synced: a mismatch would
        // leave one side "seeing" a different set of players.
        public int   MaxTrackedPlayersPerCreature = 10;

        // ---- stealth sneak speed (ported from SNEAKer) --------------------
        public bool  SkillSneakSpeed    = true;
        /// <summary>
        /// Metres per second added at Sneak level 100, not a multiplier.
        /// </summary>
        public float SneakSpeedBonusAtMax = 3f;
        public bool  StepAsideForSneaker = true;

        /// <summary>
        /// Bound in section 1 alongside the master switch, although they are declared last here.
        /// </summary>
        public bool EnableVisibilitySystem  = true;
        public bool EnableNoiseSystem       = true;
        public bool EnableHidingSystem      = true;
        public bool EnableCamoSystem        = true;
    }
}
