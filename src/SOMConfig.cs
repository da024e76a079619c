/*
 * Builds the mod's configuration on a BepInEx ConfigFile in three groups: one server lock entry,
 * server-synced gameplay settings registered with a ServerSync ConfigSync, and local UI and debug
 * settings registered without it. Most synced bindings pass a lambda that writes the value into
 * the matching field of the shared StealthConfigModel in Active, so gameplay code reads plain
 * fields rather than ConfigEntry objects. DriveAnimals, TelemetryExport and every local setting
 * pass no lambda and are kept as static ConfigEntry fields instead. Init runs the binding once per
 * process, between ConfigMigration.Begin and Complete, then purges orphans.
 */
using BepInEx.Configuration;
using ServerSync;

namespace ShadowsOfMidgard;

public static class SOMConfig {
    /// <summary>
    /// The ConfigSync initializer below sets its own MinimumRequiredVersion from a separate literal
    /// with the same value; this constant does not feed it.
    /// </summary>
    public const string MinimumRequiredVersion = "1.9.9";
    /// <summary>
    /// Assigned in BindLock and handed to Sync as its locking entry; null until Init has run.
    /// </summary>
    public static ConfigEntry<bool> ServerConfigLocked;
    /// <summary>
    /// Synced, but it has no field in StealthConfigModel because its binding passes no lambda, so
    /// readers use this entry directly.
    /// </summary>
    public static ConfigEntry<bool> DriveAnimals;
    public static ConfigEntry<bool> TelemetryExport;
    /// <summary>
    /// This field and the ones after it stay null until Init runs BindLocal; reading them earlier
    /// throws.
    /// </summary>
    public static ConfigEntry<bool> EnableStealthUI;
    public static ConfigEntry<float> UI_EyePosX;
    public static ConfigEntry<float> UI_EyePosY;
    public static ConfigEntry<float> UI_NoisePosX;
    public static ConfigEntry<float> UI_NoisePosY;
    public static ConfigEntry<bool> UI_AllowDrag;
    public static ConfigEntry<bool> DebugVision;
    public static ConfigEntry<bool> DebugAI;
    public static ConfigEntry<bool> ShowPatchSaga;
    public static ConfigEntry<float> DebugLogInterval;
    public static ConfigEntry<bool> RebuildArmorData;
    public static ConfigEntry<bool> LogPerformance;

    /// <summary>
    /// ServerSync matches server and client entries by this identifier string, so it has to stay
    /// identical on both sides for the synced values to reach clients.
    /// </summary>
    public static readonly ConfigSync Sync = new ConfigSync("weldevex.shadowsofmidgard") {
        DisplayName = "Shadows of Midgard",
        CurrentVersion = "2.0.9",
        MinimumRequiredVersion = "1.9.9",
        ModRequired = true,
    };

    // The live gameplay model. Every synced binding writes straight into it.
    public static readonly StealthConfigModel Active = new StealthConfigModel();

    /// <summary>
    /// Reads the model field rather than a ConfigEntry. Before Init it returns the field's
    /// initializer, true; afterwards it holds whatever the EnableStealthOverride lambda last wrote.
    /// </summary>
    public static bool StealthOverrideEnabled => Active.EnableStealthOverride;

    /// <summary>
    /// Static guard that makes Init a one-shot for the whole process.
    /// </summary>
    static bool _initialised;

    /// <summary>
    /// A null file returns before the flag is set, so a later call with a real file still binds
    /// everything. A second call with any file does nothing, even if it is a different ConfigFile.
    /// </summary>
    public static void Init(ConfigFile file) {
        if (file == null || _initialised)
            return;
        // Set before any binding step, so if a later step throws, later calls return early and
        // never retry the binding.
        _initialised = true;

        // Migration has to run BEFORE any Bind, because binding a name the file
        // does not yet have writes the default in and makes an upgrade look like
        // a first run.
        ConfigMigration.Begin(file);

        // The lock is bound first, and the synced values after it, so the locking entry is already
        // registered with Sync when the gameplay entries join it.
        BindLock(file);
        BindSynced(file, Active);
        BindLocal(file);

        // Completion and the orphan purge run only after all three binding steps, so every key
        // this mod uses has been bound by the time they look at the file.
        ConfigMigration.Complete(file);
        ConfigMigration.PurgeOrphans(file);
    }

    /// <summary>
    /// Defaults to true, so a fresh file starts locked and only server admins can change the synced
    /// values.
    /// </summary>
    static void BindLock(ConfigFile file) {
        // Exactly one admin toggle decides who may edit, the standard ServerSync pattern.
        ServerConfigLocked = file.Bind("0 - General", "Lock Configuration", true,
            new ConfigDescription("ON = the server's values overwrite every client's, and only server " +
                "admins may change them. OFF = any player may edit any synced setting and have it " +
                "broadcast to everyone on the server. Leave this on unless you know exactly why you " +
                "are turning it off."));
        // The lock keeps connected clients from publishing their own gameplay
        // values over the server's, so a failure to install it is reported
        // loudly rather than swallowed.
        try {
            // If this throws, the bound entry is kept and Init carries on with the remaining
            // bindings. The session then runs without the lock, and only the log records that.
            Sync.AddLockingConfigEntry(ServerConfigLocked); // from ServerSync
        } catch (System.Exception ex) {
            // The null-conditional call means that, if no logger has been set yet, the failure to
            // install the lock passes without any report at all.
            ShadowsOfMidgard.Log?.LogError(
                "[SoM] Could not install the config lock. Server admin protection is DISABLED for " +
                "this session: any connected client is now able to broadcast its own gameplay " +
                "settings to " + $"every other player. Reason: {ex}");
        }
    }

    // Server-authoritative gameplay values. Each one sets the live model directly.
    static void BindSynced(ConfigFile file, StealthConfigModel cfg) {
        // The numeric prefixes on section names such as "1 - Systems" make BepInEx, which orders
        // sections by name, write them to the file in this order.
        Binder.B(file, Sync, "1 - Systems", "EnableStealthOverride", true,
            "The master switch. ON = Shadows of Midgard computes perception for creatures. OFF = the mod " +
            "is completely inert: no patch holds an opinion, nothing is written to any creature, and the " +
            "game behaves exactly as vanilla. Turn this off to check whether a problem is SoM without " +
            "uninstalling anything.", v => { cfg.EnableStealthOverride = v; });
        // Each of these four switches writes to a bool that sits at the end of StealthConfigModel,
        // apart from the other fields.
        Binder.B(file, Sync, "1 - Systems", "EnableVisibilitySystem", true,
            "Enable visibility calculations. OFF = light, shadow, movement, armour and weather stop " +
            "affecting how visible you are; only the other enabled senses contribute.",
            v => { cfg.EnableVisibilitySystem = v; });
        Binder.B(file, Sync, "1 - Systems", "EnableNoiseSystem", true,
            "Enable noise calculations. OFF = movement and armour stop generating noise, so creatures can " +
            "no longer hear you at all.",
            v => { cfg.EnableNoiseSystem = v; });
        Binder.B(file, Sync, "1 - Systems", "EnableHidingSystem", true,
            "Enable hiding calculations. OFF = bushes, tall grass and crouching stop granting cover.",
            v => { cfg.EnableHidingSystem = v; });
        Binder.B(file, Sync, "1 - Systems", "EnableCamoSystem", true,
            "Enable camouflage calculations. OFF = matching your armour to the biome stops helping.",
            v => { cfg.EnableCamoSystem = v; });
        // The lambda argument is null here, so nothing is copied into Active. The returned entry
        // is the only place the value lives, and it is still passed to Sync with the other
        // gameplay settings.
        DriveAnimals = Binder.B(file, Sync, "1 - Systems", "DriveAnimals", true,
            "Apply the stealth model to AnimalAI creatures - deer, hares, chickens, boar piglets, wolf cubs, lox " +
            "calves and the greydwarf gem. These flee rather than fight, and until 2.0.1 they were exempt from the " +
            "mod entirely, so a deer bolted from a fully hidden player. OFF restores that older behaviour: animals " +
            "get pure vanilla perception.", null);
        // Bound the same way as DriveAnimals: synced, kept only in its static entry, with no model
        // field.
        TelemetryExport = Binder.B(file, Sync, "1 - Systems", "TelemetryExport", true,
            "Count per-player stealth statistics (sneak time and distance, times seen and heard, alerts caused, " +
            "engagements, undetected kills) and, on the server, write them to " +
            "config/ShadowsOfMidgard/altetec_stealth.json for the AlteTec Discord bot once a minute. Counters reset " +
            "when the server restarts. OFF stops both the counting and the file writes; an already-written file is " +
            "left in place, so delete it by hand if you turn this off for good (a stale file that still parses reads " +
            "as live data).", null);

        // From here on, each binding supplies a default followed by a lower and an upper bound.
        // The model field's initializer repeats the same default as a separate literal, so a
        // changed default has to be edited in both places.
        Binder.F(file, Sync, "2 - StealthBrain", "VisionThreshold", 0.25f, 0f, 1f,
            "Minimum visibility to be seen (0-1). Your computed visibility must EXCEED this before a " +
            "creature counts you as seen. Higher = harder to see.", v => { cfg.VisionThreshold = v; });
        Binder.F(file, Sync, "2 - StealthBrain", "HearingThreshold", 0.15f, 0f, 1f,
            "Minimum noise to be heard (0-1). Your computed noise must EXCEED this before a creature " +
            "counts you as heard. Higher = harder to hear.", v => { cfg.HearingThreshold = v; });
        // A gain of 2.5 with a decay of 0.5 means a second of being heard adds five times what a
        // second of silence removes.
        Binder.F(file, Sync, "2 - StealthBrain", "SuspicionGain", 2.5f, 0f, 5f,
            "Detection gained per second while a creature can hear you but not see you clearly. Higher = " +
            "escalates to Suspicious faster.", v => { cfg.SuspicionGain = v; });
        Binder.F(file, Sync, "2 - StealthBrain", "AlertGain", 3f, 0f, 5f,
            "Detection gained per second while a creature sees you clearly. Higher = escalates to " +
            "Alerted and Engaged faster.", v => { cfg.AlertGain = v; });
        Binder.F(file, Sync, "2 - StealthBrain", "DetectionDecay", 0.5f, 0f, 5f,
            "Detection lost per second while a creature can neither see nor hear you. Deliberately slower " +
            "than the gains, so a momentary break in line of sight does not reset a chase.",
            v => { cfg.DetectionDecay = v; });
        // Paired with GiveUpTime below. With the defaults of 4 and 8, the search period is half of
        // the give-up time.
        Binder.F(file, Sync, "2 - StealthBrain", "SearchDuration", 4f, 1f, 30f,
            "Seconds a creature spends searching your last known position after losing you.",
            v => { cfg.SearchDuration = v; });
        Binder.F(file, Sync, "2 - StealthBrain", "GiveUpTime", 8f, 1f, 60f,
            "Seconds before a creature gives up entirely and returns to being unaware.",
            v => { cfg.GiveUpTime = v; });
        Binder.F(file, Sync, "2 - StealthBrain", "SearchSpeedFactor", 0.5f, 0.1f, 1f,
            "Search/investigate movement speed as a fraction of the creature's own chase speed. 0.5 = " +
            "half chase speed. Relative, so fast creatures still search fast.",
            v => { cfg.SearchSpeedFactor = v; });
        // Written into cfg.FleeSpeedFactor. With the default of 0.6, a creature with a chase speed
        // of 10 flees at 6.
        Binder.F(file, Sync, "2 - StealthBrain", "FleeSpeedFactor", 0.6f, 0.1f, 1f,
            "Movement speed of a fleeing/retreating creature as a fraction of its own run speed. 0.6 = a " +
            "wounded creature runs away at 60% of its chase speed, so it can be caught. Relative, so fast " +
            "creatures still flee faster than slow ones. Bosses and boss-fight sub-bosses never flee and " +
            "are unaffected.",
            v => { cfg.FleeSpeedFactor = v; });
        // With the default of 0.5 s, an alerted creature re-checks line of sight twice a second;
        // at the upper bound of 5 s it is once every five seconds.
        Binder.F(file, Sync, "2 - StealthBrain", "AlertedLosRecheckInterval", 0.5f, 0.1f, 5f,
            "Seconds between line-of-sight re-checks for a creature that is ALREADY alerted. This is a " +
            "rate limit, NEVER a skip: vanilla's alerted flag suppresses only the vision cone, and the " +
            "wall-blocking check runs regardless, so an alerted creature must still lose you when you shut a " +
            "door. Raising this makes it slower to notice, never blind to it. Lower = more responsive and " +
            "more raycasts per second.",
            v => { cfg.AlertedLosRecheckInterval = v; });

        Binder.F(file, Sync, "3 - Visibility", "LightPenalty", 0.35f, 0f, 2f,
            "How much the sun or moon adds to your visibility. Full daylight adds all of it, a moonlit night far " +
            "less and pitch dark none; torches and fires are not counted. 0 = light does not matter.",
            v => { cfg.LightPenalty = v; });
        Binder.F(file, Sync, "3 - Visibility", "ShadowBonus", 0.25f, 0f, 1f,
            "How much standing in shadow subtracts from your visibility.",
            v => { cfg.ShadowBonus = v; });
        // The key "GrassBonus" is bound again under "5 - Hiding". BepInEx identifies an entry by
        // section and key together, so the two are separate settings, written to GrassBonus and
        // GrassBonus_Hiding.
        Binder.F(file, Sync, "3 - Visibility", "GrassBonus", 0.2f, 0f, 1f,
            "How much crouching in grass subtracts from your visibility. (The separate hiding bonus for " +
            "grass is in section 5 - this one is the visibility term.)",
            v => { cfg.GrassBonus = v; });
        Binder.F(file, Sync, "3 - Visibility", "MovementPenalty", 0.8f, 0f, 3f,
            "How much moving adds to your visibility, scaled by speed. 0 = running is as invisible as " +
            "standing still.",
            v => { cfg.MovementPenalty = v; });
        Binder.F(file, Sync, "3 - Visibility", "ArmorVisibility", 0.6f, 0f, 3f,
            "How much heavy armour adds to your visibility. 0 = plate is as stealthy as rags.",
            v => { cfg.ArmorVisibility = v; });
        Binder.F(file, Sync, "3 - Visibility", "WeatherVisReduction", 0.2f, 0f, 1f,
            "How much rain or snow subtracts from your visibility.",
            v => { cfg.WeatherVisReduction = v; });
        Binder.F(file, Sync, "3 - Visibility", "FogVisReduction", 0.3f, 0f, 1f,
            "How much fog subtracts from your visibility.",
            v => { cfg.FogVisReduction = v; });

        Binder.F(file, Sync, "4 - Noise", "MovementNoise", 0.7f, 0f, 3f,
            "How much noise moving generates, scaled by speed.",
            v => { cfg.MovementNoise = v; });
        Binder.F(file, Sync, "4 - Noise", "ArmorNoise", 0.6f, 0f, 3f,
            "How much noise heavy armour generates.",
            v => { cfg.ArmorNoise = v; });
        Binder.F(file, Sync, "4 - Noise", "CrouchNoiseReduction", 0.6f, 0f, 1f,
            "Fraction of your noise removed while crouching. 1.0 = crouching is silent.",
            v => { cfg.CrouchNoiseReduction = v; });
        Binder.F(file, Sync, "4 - Noise", "WeatherNoiseReduction", 0.4f, 0f, 1f,
            "Fraction of your noise masked by rain, snow or mist.",
            v => { cfg.WeatherNoiseReduction = v; });

        Binder.F(file, Sync, "5 - Hiding", "BushBonus", 0.4f, 0f, 1f,
            "Cover granted by standing inside a bush.",
            v => { cfg.BushBonus = v; });
        // This is the second "GrassBonus" key. Its lambda targets GrassBonus_Hiding, so it never
        // touches the visibility term bound in section 3.
        Binder.F(file, Sync, "5 - Hiding", "GrassBonus", 0.25f, 0f, 1f,
            "Cover granted by crouching in tall grass.",
            v => { cfg.GrassBonus_Hiding = v; });
        Binder.F(file, Sync, "5 - Hiding", "CrouchBonus", 0.15f, 0f, 1f,
            "Cover granted by crouching, anywhere.",
            v => { cfg.CrouchBonus = v; });

        Binder.F(file, Sync, "6 - Camo", "BiomeCamo", 0.15f, 0f, 1f,
            "Concealment granted while your gear matches the biome you are standing in.",
            v => { cfg.BiomeCamo = v; });
        Binder.F(file, Sync, "6 - Camo", "ArmorCamo", 0.1f, 0f, 1f,
            "Concealment granted by camouflaging armour (ghillie, forest, swamp and similar).",
            v => { cfg.ArmorCamo = v; });

        // The three awareness thresholds are bound independently, each with the same 0 to 1
        // bounds. Nothing in this file relates their values to each other, so the order the
        // descriptions ask for depends on the values entered.
        Binder.F(file, Sync, "7 - Awareness", "SuspiciousThreshold", 0.15f, 0f, 1f,
            "Detection level at which a creature becomes Suspicious - it knows something is there.",
            v => { cfg.SuspiciousThreshold = v; });
        Binder.F(file, Sync, "7 - Awareness", "AlertedThreshold", 0.4f, 0f, 1f,
            "Detection level at which a creature becomes Alerted - it is actively looking for you. " +
            "Should sit above SuspiciousThreshold.",
            v => { cfg.AlertedThreshold = v; });
        Binder.F(file, Sync, "7 - Awareness", "EngagedThreshold", 0.75f, 0f, 1f,
            "Detection level at which a creature becomes Engaged - it has you and is committing. " +
            "Should sit above AlertedThreshold.",
            v => { cfg.EngagedThreshold = v; });

        Binder.F(file, Sync, "8 - Detection Ranges", "MaxVisualRange", 40f, 5f, 100f,
            "Maximum distance in metres at which a creature can see you at all.",
            v => { cfg.MaxVisualRange = v; });
        Binder.F(file, Sync, "8 - Detection Ranges", "MaxHearingRange", 25f, 5f, 80f,
            "Maximum distance in metres at which a creature can hear you at all.",
            v => { cfg.MaxHearingRange = v; });
        // The value is half the full cone, so the lower bound of 15 gives a 30 degree cone and the
        // upper bound of 180 covers the full circle.
        Binder.F(file, Sync, "8 - Detection Ranges", "VisionConeHalfAngle", 60f, 15f, 180f,
            "HALF the creature's field of view, in degrees, until it has been alerted to you. 60 = a 120 " +
            "degree cone. Once a creature is alerted to you it sees all round, as vanilla creatures do. Only " +
            "affects sight; hearing is omnidirectional. 180 = no blind spot behind it at all.",
            v => { cfg.VisionConeHalfAngle = v; });
        // A value of 0 is described as switching this off, and the lower bound of 0 allows it.
        Binder.F(file, Sync, "8 - Detection Ranges", "CloseQuartersRange", 4f, 0f, 10f,
            "Once a creature is fighting you, it sees you within this many metres of its body whatever the " +
            "light, cover or camouflage, so fights in the dark do not go quiet. Walls, doors and mist still " +
            "block it, and it never sees you where a vanilla creature could not. Get further away than this, " +
            "or out of its sight, to break off. 0 = off.",
            v => { cfg.CloseQuartersRange = v; });

        // Binder.I takes integer bounds. The value written into the model is an int, the one
        // non-float, non-bool field in it.
        Binder.I(file, Sync, "8 - Detection Ranges", "MaxTrackedPlayersPerCreature", 10, 1, 64,
            "How many players one creature remembers at once. Each tracked player costs a little CPU and a " +
            "little network per creature, so this is the main cost lever on a busy server - but it is " +
            "synced, not local, because dropping a track changes what the creature perceives and the owning " +
            "client simulates.",
            v => { cfg.MaxTrackedPlayersPerCreature = v; });
    }

    // Local, per-machine settings: never synced.
    static void BindLocal(ConfigFile file) {
        // Passing null in place of Sync leaves every setting in this method per-machine. With no
        // lambda either, callers read these values only through the static ConfigEntry fields.
        EnableStealthUI = Binder.B(file, null, "UI", "EnableStealthUI", true,
            "Show the stealth gem and noise meter.", null);
        // The bounds of -4000 to 4000 are the same for all four widget coordinates. The two X
        // defaults are both 80, while the Y defaults differ (80 for the gem, 40 for the meter).
        UI_EyePosX = Binder.F(file, null, "UI", "EyePosX", 80f, -4000f, 4000f,
            "Saved horizontal position of the stealth gem. Updated automatically when you drag it.", null);
        UI_EyePosY = Binder.F(file, null, "UI", "EyePosY", 80f, -4000f, 4000f,
            "Saved vertical position of the stealth gem. Updated automatically when you drag it.", null);
        UI_NoisePosX = Binder.F(file, null, "UI", "NoisePosX", 80f, -4000f, 4000f,
            "Saved horizontal position of the noise meter. Updated automatically when you drag it.", null);
        UI_NoisePosY = Binder.F(file, null, "UI", "NoisePosY", 40f, -4000f, 4000f,
            "Saved vertical position of the noise meter. Updated automatically when you drag it.", null);
        UI_AllowDrag = Binder.B(file, null, "UI", "AllowDrag", true,
            "Let the gem and the meter be dragged with the mouse while a menu is open (the only time " +
            "the game frees the cursor). Turn off to lock them in place. The widgets never block or " +
            "swallow mouse clicks either way, and the four position values above can always be edited " +
            "by hand.", null);

        DebugVision = Binder.B(file, null, "9 - Debug", "EnableVisionDebug", false,
            "Verbose logging of the visibility and noise terms computed for your own character.", null);
        DebugAI = Binder.B(file, null, "9 - Debug", "EnableAIDebug", false,
            "Verbose logging of creature state transitions and the decisions behind them.", null);

        // Off by default. Per its description, it widens only the successful-startup output;
        // failures are reported in full either way.
        ShowPatchSaga = Binder.B(file, null, "9 - Debug", "ShowPatchSaga", false,
            "Print the full startup tables even when everything worked: every vanilla member the " +
            "mod resolved, and every Harmony patch it applied. Off by default because a healthy " +
            "launch reports both in one line each. Turn it on when a game update might have moved " +
            "a method out from under the mod and you want to see the whole set. FAILURES ARE " +
            "ALWAYS REPORTED IN FULL whatever this is set to.", null);
        // The bounds allow 0, which the description says removes the throttle between repeated
        // lines about the same creature.
        DebugLogInterval = Binder.F(file, null, "9 - Debug", "DebugLogInterval", 1f, 0f, 60f,
            "Minimum seconds between repeated debug lines about the same creature. State changes " +
            "are always logged regardless. 0 = unthrottled, which at 20 Hz per creature will bury " +
            "the log.", null);
        // Bound as a local bool like the other debug switches. Nothing in this file reads it or
        // resets it after use.
        RebuildArmorData = Binder.B(file, null, "9 - Debug", "RebuildArmorData", false,
            "One-shot repair switch. ON = re-derive every armour entry from scratch on the next " +
            "launch, then turn itself back off. Your existing armour data file is backed up " +
            "alongside itself with a .bak extension first, and ANY hand edits in it are " +
            "overwritten. Use this when a piece of armour is scored wrongly, or after installing " +
            "an armour mod.", null);
        // Local like the rest of section 9. It is kept only as the LogPerformance entry, and
        // nothing here connects it to the Budget counters.
        LogPerformance = Binder.B(file, null, "9 - Debug", "LogPerformance", false,
            "Periodically log how long the evaluation sweep took, how many creatures it covered " +
            "and whether the frame budget was exhausted. Leave off unless you are chasing a " +
            "stutter.", null);
    }
}

// Synced gameplay model.
public class StealthConfigModel {
    /// <summary>
    /// These initializers are the values gameplay code reads before Init runs, or for any field
    /// whose binding lambda has not yet run. Each mirrors the default in its BindSynced call.
    /// </summary>
    public bool  EnableStealthOverride    = true;

    public float VisionThreshold          = 0.25f;
    public float HearingThreshold         = 0.15f;
    public float SuspicionGain            = 2.5f;
    public float AlertGain                = 3.0f;
    public float DetectionDecay           = 0.5f;
    public float SearchDuration           = 4.0f;
    public float GiveUpTime               = 8.0f;
    public float SearchSpeedFactor        = 0.5f;
    public float FleeSpeedFactor          = 0.6f;
    public float AlertedLosRecheckInterval = 0.5f;

    public float LightPenalty             = 0.35f;
    public float ShadowBonus              = 0.25f;
    /// <summary>
    /// GrassBonus is the visibility term from section 3; the hiding bonus with the same key in the
    /// config file is GrassBonus_Hiding below.
    /// </summary>
    public float GrassBonus               = 0.2f;
    public float MovementPenalty          = 0.8f;
    public float ArmorVisibility          = 0.6f;
    public float WeatherVisReduction      = 0.2f;
    public float FogVisReduction          = 0.3f;

    public float MovementNoise            = 0.7f;
    public float ArmorNoise               = 0.6f;
    public float CrouchNoiseReduction     = 0.6f;
    public float WeatherNoiseReduction    = 0.4f;

    public float BushBonus                = 0.4f;
    public float GrassBonus_Hiding        = 0.25f;
    public float CrouchBonus              = 0.15f;

    public float BiomeCamo                = 0.15f;
    public float ArmorCamo                = 0.1f;

    /// <summary>
    /// The defaults of 0.15, 0.4 and 0.75 rise from Suspicious to Alerted to Engaged.
    /// </summary>
    public float SuspiciousThreshold      = 0.15f;
    public float AlertedThreshold         = 0.4f;
    public float EngagedThreshold         = 0.75f;

    public float MaxVisualRange           = 40f;
    public float MaxHearingRange          = 25f;
    public float VisionConeHalfAngle      = 60f;
    public float CloseQuartersRange       = 4f;

    /// <summary>
    /// The initializer of 10 lies inside the 1 to 64 bounds given at its binding.
    /// </summary>
    public int   MaxTrackedPlayersPerCreature = 10;

    /// <summary>
    /// These four switches are bound at the top of "1 - Systems", right after
    /// EnableStealthOverride, but are declared last here. The order of fields in the model does not
    /// have to follow the order of bindings.
    /// </summary>
    public bool  EnableVisibilitySystem   = true;
    public bool  EnableNoiseSystem        = true;
    public bool  EnableHidingSystem       = true;
    public bool  EnableCamoSystem         = true;
}
