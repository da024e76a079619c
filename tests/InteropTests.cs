// Jobs 19 to 23: what other mods write onto a creature (directives, profiles) and what they read
// back (SoMInterop, the replicated track digest, the older AwarenessSystem API).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Shares the single loaded plugin fixture with the other test classes in the "plugin"
    /// collection.
    /// </summary>
    [Collection("plugin")]
    public class InteropTests : WorldTest
    {
        public InteropTests(LoadedPlugin plugin) : base(plugin) { }

        private MonsterAI Monster(Vector3 at, Vector3 facing) => W.SpawnMonster("Greydwarf", "$enemy_greydwarf", at, facing);

        /// <summary>
        /// The creature's ZDO is where the directives are written and where the track digest is
        /// read back.
        /// </summary>
        private static ZDO Zdo(BaseAI ai) => ai.m_nview.GetZDO();

        /// <summary>
        /// Builds a box collider on the "static_solid" layer. The walled creature's TriNo result
        /// shows that the stealth model treats this layer as blocking sight.
        /// </summary>
        private static void Wall(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Wall") { layer = LayerMask.NameToLayer("static_solid") };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        [Fact]
        public void DirectivesFromAnotherModSteerTheCreatureAndAreAcknowledged()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            long id = player.GetPlayerID();
            // 30 m ahead in the open: vanilla would see the player, the stealth model does not.
            MonsterAI exempt = Monster(new Vector3(0f, 0f, 30f), Vector3.back);
            MonsterAI farSighted = Monster(new Vector3(4f, 0f, 30f), Vector3.back);
            // Far behind the player, facing away.
            MonsterAI forced = Monster(new Vector3(0f, 0f, -35f), Vector3.back);
            // 22 m to the side, behind a wall.
            Wall(new Vector3(11f, 1.5f, 0f), new Vector3(0.5f, 4f, 12f));
            // The wall stands at x = 11 and spans z from -6 to 6. Both creatures at x = 22, z = ±2
            // therefore face the player at the origin across it; they differ only in the IgnoreLoS
            // directive.
            MonsterAI walled = Monster(new Vector3(22f, 0f, 2f), Vector3.left);
            MonsterAI seer = Monster(new Vector3(22f, 0f, -2f), Vector3.left);
            MonsterAI plain = Monster(new Vector3(-4f, 0f, 30f), Vector3.back);
            // Exempted before it ever tracked anyone, so it has no digest yet.
            MonsterAI untracked = Monster(new Vector3(0f, 0f, 200f), Vector3.back);
            // This creature is exempted before the first step, so its brain-off flag is written
            // even though it never tracked anyone. Its digest later reads BrainOff 1.
            Assert.True(SoMInterop.SetExempt(untracked.m_character, true));
            W.Step(1f);
            // This is the baseline before any directive: at 30 m in the open the stealth model
            // does not see the player.
            Assert.False(exempt.CanSeeTarget(player));

            Assert.True(SoMInterop.SetExempt(exempt.m_character, true));
            // A multiplier of 3 on sensing range lets this creature see the player at the same 30
            // m where the plain creature cannot.
            Assert.True(SoMInterop.SetSenseRangeMul(farSighted.m_character, 3f));
            Assert.True(SoMInterop.SetForceAlert(forced.m_character, true));
            Assert.True(SoMInterop.SetIgnoreLoS(seer.m_character, true));
            W.Step(2f);

            // Once exempt, the creature is answered by the game again, which sees at 30 m. Its
            // digest shows brain off with zero track slots.
            Assert.True(exempt.CanSeeTarget(player));
            Assert.True(SoMInterop.IsBrainOff(exempt.m_character));
            Assert.Equal(1, TrackDigest.ReadBrainOff(Zdo(exempt)));
            Assert.Equal(0, TrackDigest.ReadSlotCount(Zdo(exempt)));
            Assert.Equal(1, TrackDigest.ReadBrainOff(Zdo(untracked)));
            Assert.True(farSighted.CanSeeTarget(player));
            Assert.Equal(SoMInterop.TriYes, SoMInterop.GetTrackCanSee(farSighted.m_character, id));
            // Force-alert raises this creature to at least Alerted, and the game's alert flag with
            // it, even though it faces away 35 m behind the player.
            Assert.True(SoMInterop.GetTrackAlertness(forced.m_character, id) >= SoMInterop.AlertnessAlerted);
            Assert.True(forced.IsAlerted());
            Assert.Equal(SoMInterop.TriNo, SoMInterop.GetTrackCanSee(walled.m_character, id));
            Assert.Equal(SoMInterop.TriYes, SoMInterop.GetTrackCanSee(seer.m_character, id));
            // The plain creature at 30 m gets no directive and stays Unaware. It is the control
            // for the sense-range and exempt cases.
            Assert.Equal(SoMInterop.AlertnessUnaware, SoMInterop.GetTrackAlertness(plain.m_character, id));

            // Every creature that received a directive reports an acknowledgement; the plain one,
            // never written to, reads 0.
            foreach (MonsterAI told in new[] { exempt, farSighted, forced, seer })
                Assert.True(SoMInterop.HasAcknowledged(told.m_character), told.name);
            Assert.Equal(0, SoMInterop.GetAck(plain.m_character));
        }

        [Fact]
        public void RegisteredAndBuiltInProfilesShapeWhatACreatureSenses()
        {
            // Profile lookup ignores case: "Eagle" is registered and found again as "eagle".
            AIProfile eagle = ProfileTable.Register("Eagle", visualRangeMul: 3f);
            Assert.Same(eagle, ProfileTable.Get("eagle"));
            // A built-in name cannot be redefined. Register returns the built-in "hunter" with its
            // own VisualRangeMul of 1.5, not the requested 10, and logs a warning.
            AIProfile hunter = ProfileTable.Register("Hunter", visualRangeMul: 10f);
            Assert.Equal(1.5f, hunter.VisualRangeMul);
            Assert.Contains(Log, l => l.StartsWith("[SoM][ProfileTable] 'hunter' is a built-in profile and cannot be redefined."));
            // Subset requires every listed name to be among the supported profiles; the supported
            // list may hold more.
            Assert.Subset(new HashSet<string>(SoMInterop.SupportedProfiles()),
                new HashSet<string> { "ambusher", "default", "eagle", "hunter", "mistwalker", "oblivious", "sentinel" });

            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI sharp = Monster(new Vector3(0f, 0f, 30f), Vector3.back);
            MonsterAI dull = Monster(new Vector3(0f, 0f, 12f), Vector3.back);
            // The profile name is stored lowercased, as the ";profile=eagle;" field of Describe
            // shows.
            SoMInterop.SetProfile(sharp.m_character, "Eagle");
            SoMInterop.SetProfile(dull.m_character, "ambusher");
            W.Step(2f);

            Assert.Contains(";profile=eagle;", SoMInterop.Describe(sharp.m_character));
            Assert.True(sharp.CanSeeTarget(player));
            // The "ambusher" profile leaves a creature only 12 m away unable to see the player,
            // while the eagle sees at 30 m.
            Assert.False(dull.CanSeeTarget(player));
        }

        [Fact]
        public void DirectiveKeysResolveByTheirRules()
        {
            MonsterAI ai = Monster(new Vector3(0f, 0f, 10f), Vector3.back);
            Character c = ai.m_character;
            ZDO zdo = Zdo(ai);
            W.Step(0.1f);

            // The name is trimmed and lowercased before it is stored. Resolving then reports
            // ForceAlert true although that directive was never set, so the value comes from the
            // hunter profile.
            SoMInterop.SetProfile(c, " HUNTER ");
            Assert.Equal("hunter", zdo.GetString(SoMKeys.ProfileHash));
            Assert.True(Directives.Resolve(c).ForceAlert);
            // An explicit ForceAlert of false overrides the profile's true. IgnoreLoS stays true,
            // again coming from the profile.
            SoMInterop.SetForceAlert(c, false);
            Directives d = Directives.Resolve(c);
            Assert.Equal(("hunter", false, true), (d.Profile.Name, d.ForceAlert, d.IgnoreLoS));
            Assert.Equal(1f, d.SenseRangeMul);

            // Resolving clamps the multiplier to between 0.1 and 10. 25 reads 10 and 0.05 reads
            // 0.1, while -3 reads 1, so a negative value falls back to neutral instead of clamping
            // to 0.1. 2.5 passes unchanged.
            foreach ((float written, float read) in new[] { (25f, 10f), (0.05f, 0.1f), (-3f, 1f), (2.5f, 2.5f) })
            {
                SoMInterop.SetSenseRangeMul(c, written);
                Assert.Equal(read, Directives.Resolve(c).SenseRangeMul);
            }
            // NaN is refused and not written, so the ZDO keeps the earlier 2.5.
            Assert.False(SoMInterop.SetSenseRangeMul(c, float.NaN));
            Assert.Equal(2.5f, zdo.GetFloat(SoMKeys.SenseRangeMulHash));

            // An unknown profile resolves to Default. Each of the two warnings is logged only once
            // even though it is resolved twice.
            SoMInterop.SetProfile(c, "nobody");
            Assert.Same(ProfileTable.Default, Directives.Resolve(c).Profile);
            Assert.Same(ProfileTable.Default, Directives.Resolve(c).Profile);
            Assert.Single(Log, l => l.StartsWith("[SoM][ProfileTable] a creature names the AI profile 'nobody'"));
            Assert.Single(Log, l => l.StartsWith("[SoM/Interop] a mod set SoM_Profile = 'nobody'"));

            // Only the stored value 1 counts as exempt; 2 does not.
            zdo.Set(SoMKeys.ExemptHash, 2);
            Assert.False(Directives.Resolve(c).Exempt);
            zdo.Set(SoMKeys.ExemptHash, 1);
            d = Directives.Resolve(c);
            // An exempt creature resolves to a neutral range multiplier and no force-alert, even
            // though 2.5 and the hunter profile are still stored.
            Assert.Equal((true, 1f, false), (d.Exempt, d.SenseRangeMul, d.ForceAlert));
        }

        [Fact]
        public void OtherModsReadValuesOrTheDocumentedNoOpinion()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            long id = player.GetPlayerID();
            MonsterAI ai = Monster(new Vector3(0f, 0f, 10f), Vector3.back);
            Character c = ai.m_character;
            // This creature stands 90 m away facing away and never gets a track. It is the source
            // of the "no opinion" values below.
            MonsterAI stranger = Monster(new Vector3(0f, 0f, 90f), Vector3.forward);
            W.Step(2f);

            Assert.True(SoMInterop.IsDriving(c));
            Assert.Equal(SoMInterop.AlertnessEngaged, SoMInterop.GetCreatureAlertness(c));
            Assert.Equal(1f, SoMInterop.GetCreatureDetection(c));
            Assert.True(SoMInterop.TryGetTrack(c, id, out float det, out int alert, out bool see, out _, out float since));
            // For an engaged track the values are detection 1, alertness 3, can-see true, and time
            // since seen 0.
            Assert.Equal((1f, 3, true, 0f), (det, alert, see, since));
            Assert.Equal("player=" + id + ";src=live;det=1.00;alert=3;see=1;hear=0;los=1;seen=1;age=0.00", SoMInterop.DescribeTrack(c, player));
            Assert.Contains(";driving=1;tracks=1;alert=3;det=1.00;som=2;src=zdo;brain=on;", SoMInterop.Describe(c));
            // The report counts two creatures and one player, with this peer driving one of the
            // creatures.
            Assert.Contains(" active=1 degraded=0 creatures=2 players=1 ", SoMInterop.Report());

            // A player is not a creature, so the alertness is the Unknown value, not Unaware.
            Assert.Equal(SoMInterop.AlertnessUnknown, SoMInterop.GetCreatureAlertness(player));
            Assert.Equal(SoMInterop.DetectionUnknown, SoMInterop.GetTrackDetection(stranger.m_character, id));
            Assert.Equal(SoMInterop.TriUnknown, SoMInterop.GetTrackCanSee(c, id + 1));
            // Player id 0 is invalid and yields -1 for time since seen. DescribeTrack gives
            // "invalid_player_id" as the reason.
            Assert.Equal(-1f, SoMInterop.GetTrackTimeSinceSeen(c, 0L));
            Assert.False(SoMInterop.TryGetTrack(stranger.m_character, id, out _, out _, out _, out _, out since));
            // A failed TryGetTrack still writes 3600 to its time-since-seen output.
            Assert.Equal(3600f, since);
            Assert.False(SoMInterop.IsDriving(player));
            Assert.Equal("player=0;src=none;reason=invalid_player_id", SoMInterop.DescribeTrack(c, 0L));
            Assert.Equal("mod=" + SoMInterop.GetModVersion() + ";creature=null", SoMInterop.Describe(null));
            Assert.Equal(0, SoMInterop.GetAck((Character)null));
        }

        [Fact]
        public void TracksReachAPeerThatDoesNotOwnTheCreatureThroughTheDigest()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            long id = player.GetPlayerID();
            MonsterAI ai = Monster(new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(2f);

            byte[] digest = Zdo(ai).GetByteArray(SoMKeys.DigestHash);
            // One tracked player gives a digest of exactly one header plus one slot.
            Assert.Equal(TrackDigest.HeaderBytes + TrackDigest.SlotBytes, digest.Length);
            Assert.True(TrackDigest.TryReadTrack(Zdo(ai), id, out DigestTrack t));
            Assert.Equal((id, VanillaAlertness.Engaged, true, false, true, 0f), (t.PlayerId, t.State, t.CanSee, t.CanHear, t.HadLos, t.TimeSinceSeen));
            // The digest's detection is compared to two decimal places, so it keeps less precision
            // than the live track.
            Assert.Equal(SoMInterop.GetTrackDetection(ai.m_character, id), t.Detection, 2);
            Assert.Equal((int)VanillaAlertness.Engaged, TrackDigest.ReadHighestState(Zdo(ai)));
            Assert.Equal(0, TrackDigest.ReadBrainOff(Zdo(ai)));

            // Another peer takes the creature over: this one only reads what the owner last wrote.
            Zdo(ai).SetOwner(2L);
            W.Step(1f);
            Assert.False(SoMInterop.IsDriving(ai.m_character));
            Assert.StartsWith("player=" + id + ";src=digest;det=1.00;alert=3;see=1;", SoMInterop.DescribeTrack(ai.m_character, id));
            Assert.Equal(SoMInterop.AlertnessEngaged, SoMInterop.GetCreatureAlertness(ai.m_character));
            // The byte array is the same instance as before, so a non-owner never rewrites the
            // digest.
            Assert.Same(digest, Zdo(ai).GetByteArray(SoMKeys.DigestHash));
        }

        [Fact]
        public void TheOwnerRewritesTheDigestOnlyWhenAReaderWouldSeeADifference()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            long id = player.GetPlayerID();
            MonsterAI ai = Monster(new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(2f);
            ZDO zdo = Zdo(ai);
            byte[] settled = zdo.GetByteArray(SoMKeys.DigestHash);
            W.Step(6f);
            // Six more seconds of an unchanged situation leave the very same array in place,
            // because the owner skips writes that would read the same.
            Assert.Same(settled, zdo.GetByteArray(SoMKeys.DigestHash));

            byte[] stale = (byte[])settled.Clone();
            // Changing byte 0 to 2 makes the whole digest unreadable. The highest state reads -1,
            // no track is found, and Describe reports it as malformed with 14 bytes and version 2.
            stale[0] = 2;
            zdo.Set(SoMKeys.DigestHash, stale);
            Assert.Equal(-1, TrackDigest.ReadHighestState(zdo));
            Assert.False(TrackDigest.TryReadTrack(zdo, id, out _));
            Assert.StartsWith("digest=malformed;bytes=14;ver=2;", TrackDigest.Describe(zdo));
            // Five extra trailing bytes plus a changed byte at index 2 still read as one valid
            // slot. Slot index 1 is out of range and fails.
            byte[] padded = new byte[settled.Length + 5];
            settled.CopyTo(padded, 0);
            padded[2] = 5;
            zdo.Set(SoMKeys.DigestHash, padded);
            Assert.Equal(1, TrackDigest.ReadSlotCount(zdo));
            Assert.True(TrackDigest.TryReadSlot(zdo, 0, out DigestTrack slot) && slot.PlayerId == id);
            Assert.False(TrackDigest.TryReadSlot(zdo, 1, out _));

            W.Step(0.5f);
            // Within half a second the owner replaces the tampered bytes. The new array equals the
            // settled one in content, which Equal checks, not in identity.
            Assert.Equal(settled, zdo.GetByteArray(SoMKeys.DigestHash));
        }

        [Fact]
        public void TheOlderAwarenessApiProjectsTheLoudestTrack()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI ai = Monster(new Vector3(0f, 0f, 10f), Vector3.back);
            Character c = ai.m_character;
            W.Step(2f);

            AwarenessData d = AwarenessSystem.GetData(c);
            // GetData returns the same cached object for a character on repeated calls.
            Assert.Same(d, AwarenessSystem.GetData(c));
            Assert.Equal((VanillaAlertness.Engaged, AIBehaviorAction.Attack, TargetPriority.Immediate, true),
                (d.CurrentState, d.CurrentAction, d.TargetPriority, d.CanSee));
            Assert.Equal(SoMInterop.GetTrackDetection(c, player.GetPlayerID()), d.DetectionLevel);
            // The distance is compared to three decimals against the live positions of the
            // creature and the player.
            Assert.Equal(Vector3.Distance(ai.transform.position, player.transform.position), d.TargetDistance, 3);
            Assert.Equal(player.transform.position, d.LastKnownPosition);
            Assert.Equal("Engaged - attacking", d.LastDecisionReason);
            Assert.Equal(new[] { c }, AwarenessSystem.GetAllTrackedCharacters());

            AwarenessData none = AwarenessSystem.GetData(player);
            // A character with no track gets Unaware and float.MaxValue as its distance.
            Assert.Equal((VanillaAlertness.Unaware, float.MaxValue), (none.CurrentState, none.TargetDistance));
            Object.Destroy(ai.gameObject);
            W.Step(0.1f);
            // After the creature is destroyed, its old Character reference still gets an answer:
            // Unaware. The tracked list is empty.
            Assert.Equal(VanillaAlertness.Unaware, AwarenessSystem.GetData(c).CurrentState);
            Assert.Empty(AwarenessSystem.GetAllTrackedCharacters());
        }
    }
}
