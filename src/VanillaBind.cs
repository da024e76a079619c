using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// The single place SoM touches vanilla signatures. Every binding here is verified at Probe()
    /// and published, so a stripped assembly degrades SoM instead of poisoning it, and the
    /// consequence of each missing member is published alongside the fact it is missing.
    /// </summary>
    public static class VanillaBind
    {
        // Canonical capability names. These strings are the keys of this table; if a real member
        // is renamed, the check below reports it as failed under this name.
        public const string BaseAI_CanSenseTarget_Instance = "BaseAI.CanSenseTarget(Character)";
        public const string BaseAI_CanSeeTarget_Instance = "BaseAI.CanSeeTarget(Character)";
        public const string BaseAI_CanHearTarget_Instance = "BaseAI.CanHearTarget(Character)";
        public const string BaseAI_CanSenseTarget_Static = "BaseAI.CanSenseTarget(Transform,Vector3,float,float,float,bool,bool,Character,bool,bool) [static]";
        public const string BaseAI_CanSeeTarget_Static = "BaseAI.CanSeeTarget(Transform,Vector3,float,float,bool,bool,Character) [static]";
        public const string BaseAI_CanHearTarget_Static = "BaseAI.CanHearTarget(Transform,float,Character) [static]";
        public const string BaseAI_Alert = "BaseAI.Alert()";
        public const string BaseAI_SetAlerted = "BaseAI.SetAlerted(bool)";
        public const string BaseAI_IsAlerted = "BaseAI.IsAlerted()";
        public const string BaseAI_ViewBlockMask = "BaseAI.m_viewBlockMask [static field]";
        public const string Character_Eye = "Character.m_eye [field]";
        public const string Character_IsCrouching = "Character.IsCrouching()";
        public const string Character_GetCenterPoint = "Character.GetCenterPoint()";
        public const string ParticleMist_IsMistBlocked = "ParticleMist.IsMistBlocked(Vector3,Vector3) [static]";
        public const string BaseAI_MistVision = "BaseAI.m_mistVision [field]";
        public const string BaseAI_BaseAIInstances = "BaseAI.BaseAIInstances [static property]";
        public const string BaseAI_GetAllInstances = "BaseAI.GetAllInstances() [static]";
        public const string MonsterAI_GetTargetCreature = "MonsterAI.GetTargetCreature()";
        public const string MonsterAI_TargetCreature = "MonsterAI.m_targetCreature [field]";
        public const string AnimalAI_Target = "AnimalAI.m_target [field]";
        public const string AnimalAI_UpdateAI = "AnimalAI.UpdateAI(float)";
        public const string Character_OnDamagedDelegate = "Character.m_onDamaged [field]";
        public const string Player_GetPlayerID = "Player.GetPlayerID()";
        public const string Player_GetAllPlayers = "Player.GetAllPlayers() [static]";
        public const string ZNet_GetAllCharacterZDOS = "ZNet.GetAllCharacterZDOS()";
        public const string MonsterAI_UpdateTarget = "MonsterAI.UpdateTarget(Humanoid,float,out bool,out bool)";
        public const string BaseAI_FindEnemy = "BaseAI.FindEnemy()";

        public static bool Probed { get; private set; }

        /// <summary>Every capability, in probe order, for the diagnostic dump.</summary>
        public static IList<VanillaCapability> Capabilities { get { return _caps.AsReadOnly(); } }

        /// <summary>Count of capabilities that failed to bind. Zero means every member SoM intends to use was found with the expected shape.</summary>
        public static int FailureCount { get; private set; }

        /// <summary>Lookup by canonical name. Unknown names report not-ok rather than throwing, so callers can probe speculatively.</summary>
        public static bool Ok(string capabilityName)
        {
            // A null name would make Dictionary.TryGetValue throw, so it is answered as not-ok
            // like any other unknown name.
            if (capabilityName == null) { return false; }
            VanillaCapability cap;
            // Before Probe() the dictionary is empty, so every capability reads as not-ok and
            // every gate stays closed.
            return _byName.TryGetValue(capabilityName, out cap) && cap.Ok;
        }

        /// <summary>Last report produced by Probe(); a placeholder before the probe has run.</summary>
        public static string Report() { return _report; }

        // -------- capability groups. Evaluated from the per-capability rows, never free-standing,
        // so the report cannot contradict itself.

        /// <summary>
        /// All six sense patches. They are installed as a group: leaving any one unpatched would
        /// let the other five answer differently from vanilla for the same query.
        /// </summary>
        public static bool SensePatchesInstallable
        {
            get
            {
                // All six rows must be ok; one failed row closes the whole group, and
                // PatchLayerInstallable with it.
                return Ok(BaseAI_CanSenseTarget_Instance) && Ok(BaseAI_CanSeeTarget_Instance) && Ok(BaseAI_CanHearTarget_Instance)
                    && Ok(BaseAI_CanSenseTarget_Static) && Ok(BaseAI_CanSeeTarget_Static) && Ok(BaseAI_CanHearTarget_Static);
            }
        }

        /// <summary>Alert API present. Without it SoM has no way to raise real alert state (Alert()) and no way to lower it (SetAlerted(false)).</summary>
        public static bool AlertDriveAvailable
        {
            get { return Ok(BaseAI_Alert) && Ok(BaseAI_SetAlerted) && Ok(BaseAI_IsAlerted); }
        }

        /// <summary>
        /// The LOS inputs needed to reproduce vanilla's ray. SoM's line test must use the same mask
        /// and start/end pair or it can grant a creature more sight than vanilla.
        /// </summary>
        public static bool LosGeometryAvailable
        {
            get { return Ok(BaseAI_ViewBlockMask) && Ok(Character_Eye) && Ok(Character_IsCrouching) && Ok(Character_GetCenterPoint); }
        }

        /// <summary>BaseAI roster, either rung.</summary>
        public static bool CreatureRosterAvailable { get { return Ok(BaseAI_BaseAIInstances) || Ok(BaseAI_GetAllInstances); } }

        /// <summary>Player roster, either loaded Player instances or replicated character ZDOs.</summary>
        public static bool PlayerRosterAvailable { get { return Ok(Player_GetAllPlayers) || Ok(ZNet_GetAllCharacterZDOS); } }

        /// <summary>Stable player key.</summary>
        public static bool PlayerIdentityAvailable { get { return Ok(Player_GetPlayerID); } }

        /// <summary>Mist gate present. SoM keeps its own mist term; the gate only stops it from contradicting vanilla's answer.</summary>
        public static bool MistGateAvailable { get { return Ok(ParticleMist_IsMistBlocked); } }

        /// <summary>Per-creature mist opt-out readable. Absent means SoM assumes every creature is subject to mist - the safe fallback (strictly less perception).</summary>
        public static bool MistVisionReadable { get { return Ok(BaseAI_MistVision); } }

        /// <summary>Allies can be handed a found target, and the current target can be read back.</summary>
        public static bool TargetWriteAvailable { get { return Ok(MonsterAI_TargetCreature); } }
        public static bool TargetReadAvailable { get { return Ok(MonsterAI_GetTargetCreature); } }

        /// <summary>The only hook SoM has on being struck.</summary>
        public static bool DamageHookAvailable { get { return Ok(Character_OnDamagedDelegate); } }

        /// <summary>Clear for the patch layer to install. Requires a successful Probe().</summary>
        public static bool PatchLayerInstallable
        {
            get
            {
                // Probed only says a probe was attempted; the gates below are what reject a probe
                // that threw, because every Ok() returns false for rows that were never added.
                return Probed
                    && SensePatchesInstallable
                    && AlertDriveAvailable
                    && LosGeometryAvailable
                    && CreatureRosterAvailable
                    && PlayerRosterAvailable
                    && PlayerIdentityAvailable;
            }
        }

        public static void Probe()
        {
            // Probed is set before the try, so a second call never re-runs the table, even when
            // the first run threw; the capability rows and FailureCount would otherwise be added
            // twice.
            if (Probed) { return; }
            // Setting Probed first also makes PatchLayerInstallable depend on the gates alone from
            // here on, which is why a throwing probe must call Runtime.Degrade itself.
            Probed = true;

            try
            {
                // The table must exist before Render, because Render and every gate read the rows
                // through Ok(); before BuildTable each Ok() call returns false.
                BuildTable();
                _report = Render();

                // The whole table is logged when anything failed or when the saga is requested.
                bool saga = SOMConfig.ShowPatchSaga != null && SOMConfig.ShowPatchSaga.Value;
                // On a clean run with the saga off, only the one-line summary from
                // EvaluateFatalGates is logged, not the full table.
                if (FailureCount > 0 || saga)
                {
                    ShadowsOfMidgard.Log?.LogInfo(_report);
                }

                // Failures are logged row by row before the gates are judged, so the per-member
                // reasons land in the log ahead of the single Degrade message that names the
                // closed gate.
                LogFailures();
                // The gates are evaluated last, after the table is complete, because each gate
                // reads several rows.
                EvaluateFatalGates();
            }
            catch (Exception ex)
            {
                // A probe that cannot run must not be mistaken for a probe that found everything.
                _report = "[SoM/VanillaBind] capability probe failed to run: " + ex;
                Runtime.Degrade("the vanilla capability probe threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // -------- table. Field/method constraints via AccessTools, so a renamed member, a changed
        // static/instance split, or a changed return type all fail with the shape SoM actually
        // compiled against.

        private static void BuildTable()
        {
            // ---------- sense (six instance+static pairs; all or none)
            Method(BaseAI_CanSenseTarget_Instance, typeof(BaseAI), "CanSenseTarget",
                new Type[] { typeof(Character) }, typeof(bool), false, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");
            Method(BaseAI_CanSeeTarget_Instance, typeof(BaseAI), "CanSeeTarget",
                new Type[] { typeof(Character) }, typeof(bool), false, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");
            Method(BaseAI_CanHearTarget_Instance, typeof(BaseAI), "CanHearTarget",
                new Type[] { typeof(Character) }, typeof(bool), false, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");
            Method(BaseAI_CanSenseTarget_Static, typeof(BaseAI), "CanSenseTarget",
                new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool) },
                typeof(bool), true, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");
            Method(BaseAI_CanSeeTarget_Static, typeof(BaseAI), "CanSeeTarget",
                new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) },
                typeof(bool), true, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");
            Method(BaseAI_CanHearTarget_Static, typeof(BaseAI), "CanHearTarget",
                new Type[] { typeof(Transform), typeof(float), typeof(Character) },
                typeof(bool), true, BindImpact.Fatal,
                "sense patch group does not install (all six or none); all perception reverts to vanilla");

            // ---------- alert drive
            Method(BaseAI_Alert, typeof(BaseAI), "Alert", Type.EmptyTypes, typeof(void), false, BindImpact.Fatal,
                "no way to raise real alert state. SoM will not fall back to faking IsAlerted() - that was v1's central defect: it neutered Alert() for every other caller, including other mods. Patch layer does not install");
            Method(BaseAI_SetAlerted, typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) }, typeof(void), false, BindImpact.Fatal,
                "no de-alert path. SoM could escalate creatures but never de-escalate them, leaving them pinned at Alerted - permanently more perception than vanilla. Patch layer does not install");
            Method(BaseAI_IsAlerted, typeof(BaseAI), "IsAlerted", Type.EmptyTypes, typeof(bool), false, BindImpact.Fatal,
                "alert state unreadable, so the alert driver cannot debounce and the brain loses its coarsest input. Patch layer does not install");

            // ---------- line of sight
            Field(BaseAI_ViewBlockMask, typeof(BaseAI), "m_viewBlockMask", typeof(int), true, BindImpact.Fatal,
                "SoM's LOS cast cannot be proven to use the same mask as vanilla's. A mask short by one layer means SoM sees through occluders vanilla stops at - more perception than vanilla. Patch layer does not install");
            Field(Character_Eye, typeof(Character), "m_eye", typeof(Transform), false, BindImpact.Fatal,
                "LOS endpoint unavailable; SoM cannot reproduce vanilla's ray. Patch layer does not install");
            // IsCrouching decides the whole endpoint (eye or centre point), so SoM binds the real
            // method rather than reading a crouch flag of its own.
            Method(Character_IsCrouching, typeof(Character), "IsCrouching", Type.EmptyTypes, typeof(bool), false, BindImpact.Fatal,
                "cannot choose between the eye and centre endpoints the way vanilla does, so SoM and vanilla would disagree about identical geometry. Patch layer does not install");
            Method(Character_GetCenterPoint, typeof(Character), "GetCenterPoint", Type.EmptyTypes, typeof(Vector3), false, BindImpact.Fatal,
                "crouched LOS endpoint unavailable. Patch layer does not install");

            // ---------- mist
            Method(ParticleMist_IsMistBlocked, typeof(ParticleMist), "IsMistBlocked",
                new Type[] { typeof(Vector3), typeof(Vector3) }, typeof(bool), true, BindImpact.TermDegraded,
                "mist can no longer contribute \"blocked\". SoM keeps suppressing sight but stops asserting it: a positive sight result becomes \"no opinion\" and vanilla's own mist check decides");
            Field(BaseAI_MistVision, typeof(BaseAI), "m_mistVision", typeof(bool), false, BindImpact.TermDegraded,
                "the per-creature mist opt-out is unreadable; SoM assumes false, i.e. every creature is subject to mist. Mistlands creatures that should see through it will not - less perception, which is the safe direction");

            // ---------- roster
            // The secondary rung, GetAllInstances(), is Awake/OnDestroy-driven, so it also returns
            // disabled BaseAIs. Consumers must liveness-check.
            PropertyGetter(BaseAI_BaseAIInstances, typeof(BaseAI), "BaseAIInstances", typeof(List<BaseAI>), true, BindImpact.FeatureOff,
                "registry sweep falls back to BaseAI.GetAllInstances(), which is Awake/OnDestroy-scoped and so includes disabled AIs; the sweep pays one extra liveness check per creature");
            Method(BaseAI_GetAllInstances, typeof(BaseAI), "GetAllInstances", Type.EmptyTypes, typeof(List<BaseAI>), true, BindImpact.FeatureOff,
                "the fallback roster rung. Only matters if BaseAIInstances is also gone, in which case SoM cannot enumerate creatures at all and the patch layer does not install");

            // ---------- commitment / group
            Method(MonsterAI_GetTargetCreature, typeof(MonsterAI), "GetTargetCreature", Type.EmptyTypes, typeof(Character), false, BindImpact.FeatureOff,
                "SoM cannot read what a creature is currently fighting; the group and combat evaluators lose their \"already engaged\" input and treat every creature as unengaged");
            Field(MonsterAI_TargetCreature, typeof(MonsterAI), "m_targetCreature", typeof(Character), false, BindImpact.FeatureOff,
                "SoM cannot hand a target to an ally; ally calling degrades to raising alert only, which is still a real effect (vanilla's own FindEnemy then acquires normally)");
            Field(AnimalAI_Target, typeof(AnimalAI), "m_target", typeof(Character), false, BindImpact.FeatureOff,
                "SoM cannot drop a fleeing animal's target the instant it loses you, so a deer keeps running for AnimalAI.m_timeToSafe (4 s by default) after you are fully hidden. Sensing is unaffected");
            Method(AnimalAI_UpdateAI, typeof(AnimalAI), "UpdateAI", new Type[] { typeof(float) }, typeof(bool), false, BindImpact.FeatureOff,
                "the animal act patch has nothing to attach to. Animals still get SoM's sensing through the BaseAI prefixes; only the immediate target drop is lost");
            Field(Character_OnDamagedDelegate, typeof(Character), "m_onDamaged", typeof(Action<float, Character>), false, BindImpact.FeatureOff,
                "SoM never learns a creature was hit; escalation on damage is lost and the brain runs on sensing alone. Strictly less perception");

            // ---------- player identity / roster
            Method(Player_GetPlayerID, typeof(Player), "GetPlayerID", Type.EmptyTypes, typeof(long), false, BindImpact.Fatal,
                "no stable player identity. ZDOID is not a substitute - it changes on every respawn, so tracks would orphan on death and the digest would encode a key that means nothing next life. Patch layer does not install");
            Method(Player_GetAllPlayers, typeof(Player), "GetAllPlayers", Type.EmptyTypes, typeof(List<Player>), true, BindImpact.FeatureOff,
                "player roster falls back to ZNet.GetAllCharacterZDOS(), which gives replicated ZDOs instead of loaded instances - enough for identity, position, stealth and noise, all of which are ZDO-backed");
            Method(ZNet_GetAllCharacterZDOS, typeof(ZNet), "GetAllCharacterZDOS", Type.EmptyTypes, typeof(List<ZDO>), false, BindImpact.FeatureOff,
                "the fallback player rung, and the only one that works with no loaded Player instances. Only matters if GetAllPlayers is also gone, in which case the patch layer does not install");

            // ---------- advisory only (checked, never patched)
            Method(MonsterAI_UpdateTarget, typeof(MonsterAI), "UpdateTarget",
                new Type[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() },
                typeof(void), false, BindImpact.Advisory,
                "SoM does not patch it (private, four params, two outs). Its absence means the 20 Hz target loop has been restructured, which invalidates SoM's cost model and the premise that \"falling through to vanilla\" is expensive rather than free. Nothing switches off");
            Method(BaseAI_FindEnemy, typeof(BaseAI), "FindEnemy", Type.EmptyTypes, typeof(Character), false, BindImpact.Advisory,
                "SoM does not patch it. It is the sole reason the instance CanSenseTarget patch reaches target acquisition at all; if it is gone, that patch still installs but may no longer influence which creature a monster picks. Nothing switches off");
        }

        // -------- registration helpers

        private static VanillaCapability Add(string name, BindImpact impact, string consequence)
        {
            // The row is appended before any lookup can fail, so every call adds exactly one row
            // and the report's row count matches the number of bindings attempted.
            VanillaCapability cap = new VanillaCapability(name, impact, consequence);
            _caps.Add(cap);
            // On a duplicate name the first row keeps the dictionary slot, so Ok() answers for the
            // first entry while both rows still appear in the report.
            if (_byName.ContainsKey(name))
            {
                ShadowsOfMidgard.Log?.LogError("[SoM/VanillaBind] duplicate capability name '" + name + "' - the table is malformed.");
            }
            else
            {
                _byName[name] = cap;
            }
            return cap;
        }

        private static void Pass(VanillaCapability cap, Type expectedOwner, Type actualOwner)
        {
            cap.Ok = true;
            // Detail is set only when the member is inherited from a base type. The bind still
            // passes, but the report notes where the member was found.
            cap.Detail = actualOwner != null && actualOwner != expectedOwner
                ? "found on " + actualOwner.Name + ", expected " + expectedOwner.Name
                : "";
        }

        private static void Fail(VanillaCapability cap, string why)
        {
            cap.Ok = false;
            cap.Detail = why;
            // FailureCount counts rows, not gates, so one member that fails twice under two names
            // counts twice.
            FailureCount++;
        }

        /// <summary>
        /// Method binding.
        /// expectStatic demands that exact static/instance split, so a member that exists with the
        /// wrong calling convention fails rather than silently matching.
        /// </summary>
        private static void Method(string name, Type owner, string member, Type[] args, Type ret, bool expectStatic, BindImpact impact, string consequence)
        {
            VanillaCapability cap = Add(name, impact, consequence);
            try
            {
                // AccessTools.Method matches on the argument types, so an overload with a
                // different parameter list is treated as not found rather than bound by name
                // alone.
                MethodInfo mi = AccessTools.Method(owner, member, args);
                if (mi == null) { Fail(cap, "not found"); return; }
                // The static/instance split and the return type are checked in that order, and the
                // first mismatch becomes the single Detail text.
                if (mi.IsStatic != expectStatic)
                {
                    Fail(cap, "is " + (mi.IsStatic ? "static" : "an instance method") + ", expected " + (expectStatic ? "static" : "an instance method"));
                    return;
                }
                if (mi.ReturnType != ret)
                {
                    Fail(cap, "returns " + mi.ReturnType.Name + ", expected " + ret.Name);
                    return;
                }
                // Pass is reached only after all three shape checks agree.
                Pass(cap, owner, mi.DeclaringType);
            }
            catch (Exception ex)
            {
                // A lookup that throws, such as on an ambiguous match, is recorded as a failure of
                // this row instead of aborting the whole table.
                Fail(cap, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void Field(string name, Type owner, string member, Type fieldType, bool expectStatic, BindImpact impact, string consequence)
        {
            VanillaCapability cap = Add(name, impact, consequence);
            try
            {
                // Fields are looked up by name only, so the shape rests entirely on the static and
                // type checks below.
                FieldInfo fi = AccessTools.Field(owner, member);
                if (fi == null) { Fail(cap, "not found"); return; }
                if (fi.IsStatic != expectStatic)
                {
                    Fail(cap, "is " + (fi.IsStatic ? "static" : "an instance field") + ", expected " + (expectStatic ? "static" : "an instance field"));
                    return;
                }
                // An exact type equality is required: a field retyped to a subclass or a wider
                // type fails here.
                if (fi.FieldType != fieldType)
                {
                    Fail(cap, "is of type " + fi.FieldType.Name + ", expected " + fieldType.Name);
                    return;
                }
                Pass(cap, owner, fi.DeclaringType);
            }
            catch (Exception ex)
            {
                Fail(cap, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void PropertyGetter(string name, Type owner, string member, Type ret, bool expectStatic, BindImpact impact, string consequence)
        {
            VanillaCapability cap = Add(name, impact, consequence);
            try
            {
                // A property with no getter fails here the same way as a missing property.
                MethodInfo mi = AccessTools.PropertyGetter(owner, member);
                if (mi == null) { Fail(cap, "not found (no getter)"); return; }
                if (mi.IsStatic != expectStatic)
                {
                    Fail(cap, "getter is " + (mi.IsStatic ? "static" : "an instance member") + ", expected " + (expectStatic ? "static" : "an instance member"));
                    return;
                }
                if (mi.ReturnType != ret)
                {
                    Fail(cap, "returns " + mi.ReturnType.Name + ", expected " + ret.Name);
                    return;
                }
                Pass(cap, owner, mi.DeclaringType);
            }
            catch (Exception ex)
            {
                Fail(cap, ex.GetType().Name + ": " + ex.Message);
            }
        }

        // -------- report

        private static string Render()
        {
            // The width is the longest capability name, so every status and impact column lines
            // up.
            int width = 0;
            for (int i = 0; i < _caps.Count; i++)
            {
                if (_caps[i].Name.Length > width) { width = _caps[i].Name.Length; }
            }
            // Cap the column so one long name cannot smear the whole table; a longer name just
            // overflows its own row.
            if (width > 88) { width = 88; }
            // A floor of 6 keeps the column at least as wide as the "member" header, which is 6
            // characters.
            if (width < 6) { width = 6; }

            StringBuilder sb = new StringBuilder(4096);
            sb.Append("[SoM/VanillaBind] capability probe: ")
              .Append(_caps.Count - FailureCount).Append('/').Append(_caps.Count).Append(" bound");
            if (FailureCount > 0)
            {
                sb.Append(", ").Append(FailureCount).Append(" FAILED. Failing rows are marked FAILED ")
                  .Append("in the status column and carry a '->' explanation beneath them.");
            }
            else
            {
                sb.Append(" - NOTHING FAILED, every row below is ok.");
            }
            sb.Append(" The right-hand column is not a result: it is what SoM would lose if that ")
              .Append("member ever stopped binding.").AppendLine();
            sb.Append("  ").Append("status ").Append("member".PadRight(width)).Append("  ").Append("if-this-ever-breaks").AppendLine();

            for (int i = 0; i < _caps.Count; i++)
            {
                VanillaCapability c = _caps[i];
                sb.Append("  ").Append(c.Ok ? "ok     " : "FAILED ");
                sb.Append(c.Name.PadRight(width));
                sb.Append("  ").Append(c.Impact.ToString());
                if (!string.IsNullOrEmpty(c.Detail))
                {
                    sb.Append("  (").Append(c.Detail).Append(')');
                }
                sb.AppendLine();
                if (!c.Ok)
                {
                    // Only failing rows get the consequence line, so a clean table stays one line
                    // per member.
                    sb.Append("         -> ").Append(c.Consequence).AppendLine();
                }
            }

            // The gates are read from the finished rows, so the summary line cannot disagree with
            // the table above it.
            sb.Append("  gates: sense=").Append(SensePatchesInstallable)
              .Append(" alert=").Append(AlertDriveAvailable)
              .Append(" losGeometry=").Append(LosGeometryAvailable)
              .Append(" creatureRoster=").Append(CreatureRosterAvailable)
              .Append(" playerRoster=").Append(PlayerRosterAvailable)
              .Append(" playerIdentity=").Append(PlayerIdentityAvailable)
              .Append(" mistGate=").Append(MistGateAvailable)
              .Append(" targetWrite=").Append(TargetWriteAvailable)
              .Append(" damageHook=").Append(DamageHookAvailable);

            return sb.ToString();
        }

        private static void LogFailures()
        {
            //   Fatal        -> Error, and the patch layer does not install
            //   TermDegraded -> Warning
            //   FeatureOff   -> Warning
            //   Advisory     -> Warning
            for (int i = 0; i < _caps.Count; i++)
            {
                VanillaCapability c = _caps[i];
                if (c.Ok) { continue; }
                string line = string.Format("[SoM/VanillaBind] {0}: {1} - {2}. Consequence: {3}.",
                    c.Impact,
                    c.Name,
                    c.Detail,
                    c.Consequence);

                // Only Fatal rows go to Error; TermDegraded, FeatureOff and Advisory rows all go
                // to Warning.
                if (c.Impact == BindImpact.Advisory)
                {
                    ShadowsOfMidgard.Log?.LogWarning(line);
                }
                else if (c.Impact == BindImpact.Fatal)
                {
                    // Deliberate: a missing required capability must never pass silently.
                    ShadowsOfMidgard.Log?.LogError(line);
                }
                else
                {
                    ShadowsOfMidgard.Log?.LogWarning(line);
                }
            }
        }

        /// <summary>
        /// Decide once, at probe time, whether the fatal gates are satisfied; publish enough detail
        /// that the deployer can tell WHICH gate closed and why. Per-gate questions stay separate
        /// because they close independently.
        /// </summary>
        private static void EvaluateFatalGates()
        {
            // The gates are checked in a fixed order and the first closed one returns, so Degrade
            // is called at most once and names only that gate, even when several are closed.
            if (!SensePatchesInstallable)
            {
                Runtime.Degrade("the vanilla sense methods no longer match the shapes SoM compiled against; installing a partial perception override would leave two models on one creature");
                return;
            }
            if (!AlertDriveAvailable)
            {
                Runtime.Degrade("BaseAI's alert API no longer matches; SoM cannot drive alert state without faking IsAlerted(), which is the v1 defect this release exists to remove");
                return;
            }
            if (!LosGeometryAvailable)
            {
                Runtime.Degrade("SoM cannot reproduce vanilla's line-of-sight ray (mask or endpoints changed), so its answers could not be proven to stay at or below vanilla's perception");
                return;
            }
            if (!CreatureRosterAvailable)
            {
                Runtime.Degrade("no usable BaseAI roster: neither BaseAI.BaseAIInstances nor BaseAI.GetAllInstances() bound");
                return;
            }
            if (!PlayerRosterAvailable)
            {
                Runtime.Degrade("no usable player roster: neither Player.GetAllPlayers() nor ZNet.GetAllCharacterZDOS() bound");
                return;
            }
            if (!PlayerIdentityAvailable)
            {
                Runtime.Degrade("Player.GetPlayerID() did not bind; there is no stable player key and ZDOID is not a substitute");
                return;
            }

            // This message is reached only when all six fatal gates are open. Any nonzero
            // FailureCount here therefore comes from non-fatal rows, or from a Fatal-tagged row
            // whose gate still holds through its other rung.
            ShadowsOfMidgard.Log?.LogInfo(
                (FailureCount == 0
                    ? string.Format("[SoM/VanillaBind] {0}/{1} vanilla capabilities bound, every gate open. ", _caps.Count, _caps.Count)
                      + "Patch layer clear to install. (Set ShowPatchSaga to see the full table.)"
                    : string.Format("[SoM/VanillaBind] {0} non-fatal capability failure(s); patch layer clear to install with reduced features.", FailureCount)));
        }

        /// <summary>
        /// Capacity 32 just covers the 28 rows; the list keeps the probe order used by the report.
        /// </summary>
        private static readonly List<VanillaCapability> _caps = new List<VanillaCapability>(32);
        /// <summary>
        /// Ordinal comparison makes names match only by exact case and characters.
        /// </summary>
        private static readonly Dictionary<string, VanillaCapability> _byName = new Dictionary<string, VanillaCapability>(32, StringComparer.Ordinal);
        /// <summary>
        /// This placeholder is what Report() returns until Probe() has run.
        /// </summary>
        private static string _report = "[SoM/VanillaBind] not probed yet.";
    }
}
