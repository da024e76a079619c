/*
 * Holds one player's snapshot for a tick: the game handle and id, the pose, the visibility, noise,
 * hiding and camouflage totals with their component values, and the cache timestamps. The registry
 * binds each record, stamps it with the current roster epoch and calls RefreshPose on every tick;
 * the sense values are then written and MarkSensed closes the pass. Every setter is private, so
 * values change only through these methods. ResetSenses returns the sense fields to neutral: fully
 * visible, silent, unhidden, uncamouflaged and never sensed.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Everything one tick knows about one player, in one place.
    /// </summary>
    public sealed class PlayerProfile
    {
        // ---------------- Binding ----------------

        /// <summary>Player id. 0 = not yet bound (warmup frame).</summary>
        public long PlayerId { get; private set; }

        /// <summary>The handle. NEVER trust this field: re-check with <c>this.Player == null</c> (which is Unity's fake-null) before use. A player can log out, die, or be culled; the proxy is then destroyed.</summary>
        public Player Player { get; private set; }

        /// <summary>
        /// Refresh epoch on which this profile was last seen IN the live roster.
        /// A player who left and returned comes back with the SAME id and a NEW Player proxy.
        /// See the sweep contract in PlayerRegistry.RefreshRoster.
        /// </summary>
        public int RosterEpoch { get; private set; }

        // ---------------- Pose (refreshed each tick) ----------------

        /// <summary>World-space position at the last pose refresh.</summary>
        public Vector3 Position { get; private set; }

        /// <summary>Aim point for the LoS ray target. Root position when the player has no animator.</summary>
        public Vector3 AimPoint { get; private set; }

        /// <summary>
        /// Which aim rule produced AimPoint. It is None when the handle is gone, Root when the
        /// player has no animator, and otherwise whatever RaycastUtils.GetAimPoint reports.
        /// </summary>
        public LosAimPoint AimRule { get; private set; }

        /// <summary>
        /// Zero when the handle is gone or has no net view, since GetVelocity is only called when
        /// m_nview is present.
        /// </summary>
        public Vector3 Velocity { get; private set; }

        /// <summary>Cached magnitude of <see cref="Velocity"/>.</summary>
        public float Speed { get; private set; }

        /// <summary>
        /// Read from the player only when an animator exists; otherwise it is forced false.
        /// </summary>
        public bool IsCrouching { get; private set; }

        /// <summary>True if the handle reports a dead player, or the handle is gone.</summary>
        public bool IsDead { get; private set; }

        /// <summary>True if the last pose refresh found a loaded player.</summary>
        public bool PoseValid { get; private set; }

        /// <summary>Time of the last pose refresh.</summary>
        public float LastPoseTime { get; private set; }

        // ---------------- Visibility ----------------

        /// <summary>Master visibility, what creatures perceive.</summary>
        public float Visibility { get; private set; }

        /// <summary>
        /// Component values stored as passed to SetVisibility. ResetSenses zeroes them while
        /// Visibility itself resets to 1.
        /// </summary>
        public float VisLight { get; private set; }

        public float VisShadow { get; private set; }

        public float VisGrass { get; private set; }

        public float VisWeather { get; private set; }

        public float VisMovement { get; private set; }

        public float VisArmor { get; private set; }

        // ---------------- Noise ----------------

        public float Noise { get; private set; }

        /// <summary>
        /// Noise components from SetNoise, all zero after ResetSenses.
        /// </summary>
        public float NoiseMovement { get; private set; }

        public float NoiseArmor { get; private set; }

        public float NoiseCrouch { get; private set; }

        public float NoiseWeather { get; private set; }

        // ---------------- Hiding ----------------

        public float Hiding { get; private set; }

        /// <summary>
        /// Hiding components from SetHiding, all zero after ResetSenses.
        /// </summary>
        public float HideBush { get; private set; }

        public float HideGrass { get; private set; }

        public float HideCrouch { get; private set; }

        // ---------------- Camo ----------------

        public float Camo { get; private set; }

        /// <summary>
        /// Camouflage components from SetCamo, all zero after ResetSenses.
        /// </summary>
        public float CamoBiome { get; private set; }

        public float CamoArmor { get; private set; }

        // ---------------- Caches ----------------

        /// <summary>Last biome resolved at the player's position.</summary>
        public Heightmap.Biome Biome { get; private set; }

        /// <summary>
        /// Time passed to the last SetBiome call; 0 after a reset.
        /// </summary>
        public float LastBiomeTime { get; private set; }

        /// <summary>Grass hits from the last vegetation probe.</summary>
        public int GrassHits { get; private set; }

        /// <summary>
        /// Bush hits from the last SetVegetation call, stored alongside GrassHits.
        /// </summary>
        public int BushHits { get; private set; }

        /// <summary>
        /// Time passed to the last SetVegetation call; 0 after a reset.
        /// </summary>
        public float LastVegetationTime { get; private set; }

        /// <summary>Time at which this player's senses were last computed.</summary>
        public float LastSenseTime { get; private set; }

        /// <summary>True once this player's senses have been computed since the last reset.</summary>
        public bool SensesValid
        {
            // Relies on MarkSensed being given a positive time. A stamp at time 0 would read as
            // never sensed.
            get { return LastSenseTime > 0f; }
        }

        /// <summary>
        /// After a reset LastSenseTime is 0, so the age equals now itself.
        /// </summary>
        public float SenseAge(float now)
        {
            return now - LastSenseTime;
        }

        /// <summary>
        /// Counts from the last RefreshPose call, including one that found the handle gone.
        /// </summary>
        public float PoseAge(float now)
        {
            return now - LastPoseTime;
        }

        public bool IsLoaded
        {
            // Uses Unity's overloaded null check, so this turns false once the player object is
            // destroyed, even though the reference is still held.
            get { return Player != null; }
        }

        public bool IsPerceivable
        {
            // PoseValid is false only when the handle was gone at the last refresh. IsDead also
            // covers a loaded player that the game reports as dead.
            get { return PoseValid && !IsDead; }
        }

        // ---------------- Derived gates for creatures ----------------

        /// <summary>Visibility after hiding and camouflage are applied.</summary>
        public float EffectiveVisibility
        {
            // Multiplies the three factors without clamping. For example, Visibility 0.8, Hiding
            // 0.5 and Camo 0.25 give 0.8 × 0.5 × 0.75 = 0.3. A Hiding or Camo of 1 gives 0.
            get { return Visibility * (1f - Hiding) * (1f - Camo); }
        }

        public PlayerProfile()
        {
            // Without this a new profile would start at Visibility 0, which reads as invisible,
            // instead of the neutral 1.
            ResetSenses();
        }

        /// <summary>
        /// Overwrites only the id and handle. The pose is left stale until RefreshPose, which the
        /// registry calls right after every Bind.
        /// </summary>
        public void Bind(Player player, long playerId)
        {
            PlayerId = playerId;
            Player = player;
        }

        /// <summary>Stamp this record as IN the live list produced by the pass of this epoch.</summary>
        public void MarkPresent(int epoch)
        {
            // Any record whose stamp differs from the current epoch is dropped at the end of
            // RefreshRoster.
            RosterEpoch = epoch;
        }

        public void RefreshPose(float now)
        {
            // The time is stamped even on the gone-handle path, so PoseAge measures from this
            // attempt.
            LastPoseTime = now;

            Player p = Player;
            // Unity's null check catches destroyed objects. Position and AimPoint keep their last
            // values, which is why callers gate on IsPerceivable.
            if (p == null)
            {
                // Handle destroyed (logout/death/cull).
                PoseValid = false;
                AimRule = LosAimPoint.None;
                Velocity = Vector3.zero;
                Speed = 0f;
                IsCrouching = false;
                IsDead = true;
                return;
            }

            PoseValid = true;
            Position = p.transform.position;
            // Velocity and IsDead need a net view. Without one the player is taken as alive and
            // still.
            Velocity = p.m_nview != null ? p.GetVelocity() : Vector3.zero;
            Speed = Velocity.magnitude;
            IsDead = p.m_nview != null && p.IsDead();

            // The animator decides both the crouch read and the aim point. Without one, the aim
            // point falls back to the root position.
            if (p.m_animator != null)
            {
                IsCrouching = p.IsCrouching();
                LosAimPoint rule;
                // GetAimPoint reports through its out parameter which rule it applied, and that
                // rule is stored with the point.
                AimPoint = RaycastUtils.GetAimPoint(p, out rule);
                AimRule = rule;
            }
            else
            {
                IsCrouching = false;
                AimPoint = p.transform.position;
                AimRule = LosAimPoint.Root;
            }
        }

        /// <summary>
        /// Stores all seven values as given. There is no clamping or validation here.
        /// </summary>
        public void SetVisibility(
            float visibility,
            float light,
            float shadow,
            float grass,
            float weather,
            float movement,
            float armor)
        {
            Visibility = visibility;
            VisLight = light;
            VisShadow = shadow;
            VisGrass = grass;
            VisWeather = weather;
            VisMovement = movement;
            VisArmor = armor;
        }

        public void SetNoise(float noise, float movement, float armor, float crouch, float weather)
        {
            Noise = noise;
            NoiseMovement = movement;
            NoiseArmor = armor;
            NoiseCrouch = crouch;
            NoiseWeather = weather;
        }

        public void SetHiding(float hiding, float bush, float grass, float crouch)
        {
            Hiding = hiding;
            HideBush = bush;
            HideGrass = grass;
            HideCrouch = crouch;
        }

        public void SetCamo(float camo, float biome, float armor)
        {
            Camo = camo;
            CamoBiome = biome;
            CamoArmor = armor;
        }

        public void SetBiome(Heightmap.Biome biome, float now)
        {
            Biome = biome;
            LastBiomeTime = now;
        }

        public void SetVegetation(int grassHits, int bushHits, float now)
        {
            GrassHits = grassHits;
            BushHits = bushHits;
            LastVegetationTime = now;
        }

        /// <summary>Stamp the time at which this player's senses were last computed.</summary>
        public void MarkSensed(float now)
        {
            LastSenseTime = now;
        }

        /// <summary>
        /// Reset the sense fields to their neutral values.
        /// </summary>
        public void ResetSenses()
        {
            // Neutral means fully visible (1) and with zero noise, hiding and camouflage.
            SetVisibility(1f, 0f, 0f, 0f, 0f, 0f, 0f);
            SetNoise(0f, 0f, 0f, 0f, 0f);
            SetHiding(0f, 0f, 0f, 0f);
            SetCamo(0f, 0f, 0f);
            // Biome 0 and cache times of 0 mark the biome and vegetation caches as never filled.
            SetBiome(Heightmap.Biome.None, 0f);
            SetVegetation(0, 0, 0f);
            // A LastSenseTime of 0 is what makes SensesValid false.
            LastSenseTime = 0f;
        }

        /// <summary>Emit this player's sense debug lines.</summary>
        public void EmitSenseDebug()
        {
            // Reads the handle once. Nothing is logged for a destroyed player.
            Player p = Player;
            if (p == null)
            {
                return;
            }

            StealthDebugger.LogVisibility(
                p,
                Visibility,
                VisLight,
                VisShadow,
                VisGrass,
                VisWeather,
                VisMovement,
                VisArmor);
            StealthDebugger.LogNoise(
                p,
                Noise,
                NoiseMovement,
                NoiseArmor,
                NoiseCrouch,
                NoiseWeather);
            StealthDebugger.LogHiding(p, Hiding, HideBush, HideGrass, HideCrouch);
            StealthDebugger.LogCamo(p, Camo, CamoBiome, CamoArmor);
        }
    }
}
