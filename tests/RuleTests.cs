/*
 * Tests of the plug-in's rules: config sync, difficulty presets, chain colours, chain topologies,
 * chain physics and refused pulls. Each test opens a fresh World, which resets the statics and
 * starts the host, then drives Plugin statics, the host or PhysicsChain directly. It asserts on
 * config values, shown chains, notifications and stamina.
 */
using System;
using System.Linq;
using FateBound.Example;
using UnityEngine;
using Xunit;

namespace FateBound.Tests
{
    // The rules the jobs rest on, related cases grouped.
    public class RuleTests
    {
        /// <summary>
        /// Joins every synced float, bool and int value, in that order, into one string, so a whole
        /// synced state can be compared with a single Equal.
        /// </summary>
        static string SyncedValues() => string.Join(",", Plugin.SyncFloat.Select(e => (object)e.Value)
            .Concat(Plugin.SyncBool.Select(e => (object)e.Value)).Concat(Plugin.SyncInt.Select(e => (object)e.Value)));

        [Fact]
        public void SyncBlobRoundTripsAndRefusesMalformedBlobs()
        {
            using (new World())
            {
                string host = SyncedValues();
                // The blob is taken before any change, so it holds the host's values.
                byte[] blob = Plugin.BuildSyncBlob();
                // Floats gain 1, bools flip and ints gain 1, so every client value differs from
                // the blob and a partial apply would show.
                foreach (var e in Plugin.SyncFloat) e.Value += 1f;
                foreach (var e in Plugin.SyncBool) e.Value = !e.Value;
                foreach (var e in Plugin.SyncInt) e.Value += 1;
                string client = SyncedValues();

                byte[] badMagic = (byte[])blob.Clone();
                badMagic[0] ^= 0xFF;
                byte[] badCount = (byte[])blob.Clone();
                badCount[4]++;
                // A flipped first byte, an incremented fifth byte and a 16-byte truncation must
                // each return false and leave every value as it was.
                foreach (byte[] bad in new[] { badMagic, badCount, blob.Take(16).ToArray() })
                {
                    Assert.False(Plugin.ApplySyncBlob(bad));
                    Assert.Equal(client, SyncedValues());
                }

                Assert.True(Plugin.ApplySyncBlob(blob));
                Assert.Equal(host, SyncedValues());
            }
        }

        [Fact]
        public void DifficultyPresetsSetTheirThreeValuesAndCustomLeavesThem()
        {
            using (new World())
            {
                // Custom comes last and expects Hell's numbers, because it must keep what the
                // previous iteration set; reordering the cases breaks it.
                foreach (var (level, distance, poison, share) in new[] {
                    (FateDifficulty.Easy, 50f, 0.02f, 0.6f), (FateDifficulty.Normal, 30f, 0.035f, 1f),
                    (FateDifficulty.Hell, 15f, 0.07f, 1f), (FateDifficulty.Custom, 15f, 0.07f, 1f) })
                {
                    Plugin.Difficulty.Value = level;
                    Plugin.ApplyDifficulty();
                    Assert.Equal((distance, poison, share),
                        (Plugin.MaxDistance.Value, Plugin.PoisonPerSecond.Value, Plugin.ShareRatio.Value));
                }
            }
        }

        [Fact]
        public void ChainColoursParseWithOrWithoutHashAndFallBackToCopper()
        {
            using (new World())
            {
                // 0xC0, 0x8A and 0x4A over 255; the third string also checks trimming, lower case
                // and that its trailing pair leaves the compared colour equal.
                Color copper = new Color(0xC0 / 255f, 0x8A / 255f, 0x4A / 255f);
                foreach (string s in new[] { "C08A4A", "#C08A4A", " #c08a4a80 " })
                {
                    Assert.True(Plugin.TryParseHex(s, out Color c));
                    Assert.Equal(copper, c);
                }
                // Five hex digits and a non-hex G are both refused.
                Assert.False(Plugin.TryParseHex("#C08A4", out _));
                Assert.False(Plugin.TryParseHex("#GG8A4A", out _));

                Plugin.ChainColor.Value = "#5B8BD4";
                Assert.Equal(0x5B / 255f, Plugin.ChainBaseColor().r, 4);
                // An unparsable value falls back to copper: 0xC0/255 ≈ 0.753 and 0x8A/255 ≈ 0.541.
                Plugin.ChainColor.Value = "rust";
                Assert.Equal(0.753f, Plugin.ChainBaseColor().r, 3);
                Assert.Equal(0.541f, Plugin.ChainBaseColor().g, 3);
            }
        }

        [Fact]
        public void TopologiesJoinFourPlayers()
        {
            using (var w = new World())
            {
                Plugin.SolidChainLinks.Value = false;
                Plugin.ChainHideRadius.Value = 0f;
                // Four players give AllPairs 4·3/2 = 6 chains and Ring 4; NearestWeb only has to
                // land between 2 and 4.
                Character[] players = { w.Join(0, 0, 0), w.Join(3, 0, 0), w.Join(0, 0, 8), w.Join(12, 0, 8) };
                foreach (var (topology, chains) in new[] {
                    (FateChainTopology.AllPairs, 6), (FateChainTopology.Ring, 4), (FateChainTopology.NearestWeb, 0) })
                {
                    Plugin.ChainTopology.Value = topology;
                    w.Run(3);
                    var shown = GameHost.Chains().Where(c => c.Mode != "hidden").ToList();
                    if (chains > 0) Assert.Equal(chains, shown.Count);
                    else Assert.InRange(shown.Count, 2, 4);
                    // Every player must be an end point of some shown chain, so nobody is left
                    // unchained.
                    Assert.All(players, p => Assert.Contains(shown, c => c.Points.First().Equals(p.Center) || c.Points.Last().Equals(p.Center)));
                }
            }
        }

        [Fact]
        public void PhysicsChainSagsNoFurtherThanTheMaxSagAndLeavesBoxes()
        {
            using (new World())
            {
                // After 60 steps of 1/60 s between ends 10 apart, no point may fall below the 0.3
                // passed last, allowing 1e-4.
                var sagging = new PhysicsChain(0.55f, 0.15f, 200, 0.5f, 0.65f, 0.15f, 0.3f);
                for (int i = 0; i < 60; i++) sagging.Step(new Vector3(0, 0, 0), new Vector3(10, 0, 0), 1f / 60f);
                Assert.All(sagging.Points.Take(sagging.Count), p => Assert.True(p.y >= -0.3f - 1e-4f, "sagged to " + p));

                var box = new GameObject("Wall").AddComponent<BoxCollider>();
                box.transform.position = new Vector3(5, 0, 0);
                // The box spans x 4..6, y −5..5 and z −1..1 between the ends, so the points must
                // route around it.
                box.size = new Vector3(2, 10, 2);
                var blocked = new PhysicsChain(0.55f, 0.15f, 200, 0.01f, 0.65f, 0.15f, 1.2f);
                for (int i = 0; i < 60; i++) blocked.Step(new Vector3(0, 0, 0), new Vector3(10, 0, 0), 1f / 60f);
                Assert.All(blocked.Points.Take(blocked.Count), p => Assert.False(
                    Math.Abs(p.x - 5) < 1 && Math.Abs(p.y) < 5 && Math.Abs(p.z) < 1, "inside the box at " + p));
            }
        }

        [Fact]
        public void PullIsRefusedWithANoticeAndCostsNoStamina()
        {
            // Mate level with me, mate 19 away and 8 stamina; each case gets its own World so
            // stamina and notices don't carry over.
            var cases = new[] {
                (mate: new Vector3(2, 3, 0), stamina: 100f, notice: "这条链另一头不比你低"),
                (mate: new Vector3(19, 0, 0), stamina: 100f, notice: "离得太远，拉不动"),
                (mate: new Vector3(2, 0, 0), stamina: 8f, notice: "体力见底，拉不动了") };
            foreach (var (mate, stamina, notice) in cases)
            {
                using (var w = new World())
                {
                    Character me = w.Join(0, 3, 0);
                    w.Join(mate.x, mate.y, mate.z);
                    // Adding the difference sets total stamina to the case's value.
                    me.AddStamina(stamina - me.GetTotalStamina());
                    w.Run(5);
                    // Aims the camera from my head at the mate before right-clicking; stamina must
                    // end unchanged.
                    w.Host.Camera.transform.forward = mate - me.Head;
                    Engine.KeyDown(KeyCode.Mouse1);
                    w.Run(30);

                    Assert.True(w.Noticed(notice), notice);
                    Assert.Equal(stamina, me.GetTotalStamina());
                }
            }
        }
    }
}
