/*
 * Each test builds a World, joins characters at the given positions and runs frames of 1/60 s
 * through the stub engine. Between frames it presses keys, edits settings or the config file, or
 * moves characters, then checks the Plugin settings, the config text, messages matched by
 * w.Noticed, files under w.Root, the chain views from GameHost and the characters' statuses and
 * forces. PhotonNetwork flags are set directly to stand in for being in a room, and its queued
 * messages are delivered by hand.
 */
using System.IO;
using System.Linq;
using FateBound.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace FateBound.Tests
{
    // One test a job of shared/JOBS.md, through the plug-in as the example host loads and runs it.
    public class JobTests
    {
        /// <summary>
        /// Short aliases for the three status types that the affliction tests add and read.
        /// </summary>
        static CharacterAfflictions.STATUSTYPE Injury => CharacterAfflictions.STATUSTYPE.Injury;
        static CharacterAfflictions.STATUSTYPE Hunger => CharacterAfflictions.STATUSTYPE.Hunger;
        static CharacterAfflictions.STATUSTYPE Poison => CharacterAfflictions.STATUSTYPE.Poison;

        /// <summary>
        /// Reads one status value of a character through its afflictions.
        /// </summary>
        static float Status(Character c, CharacterAfflictions.STATUSTYPE t) => c.refs.afflictions.GetCurrentStatus(t);

        [Fact]
        public void F9FlipsEnabledAndClientsAreRefusedWhileTheHostControlsIt()
        {
            using (var w = new World())
            {
                w.Join(0, 0, 0);
                // Outside a room the host's F9 must turn Enabled off, and the new value must show
                // up in the config file text.
                w.Host.Press(KeyCode.F9);
                Assert.False(Plugin.Enabled.Value);
                Assert.Contains("启用 = false", w.ConfigText);

                // With InRoom set, a second F9 must leave Enabled false and raise the refusal
                // message.
                PhotonNetwork.InRoom = true;
                w.Host.Press(KeyCode.F9);
                Assert.False(Plugin.Enabled.Value);
                Assert.True(w.Noticed("客机按 F9 无效"));

                // Host control off: the client's own switch outlasts the next frame and host blob.
                Plugin.ToggleByHost.Value = false;
                // The blob is built while host control is off and applied both before and after
                // the press with a frame between. Enabled ending true shows that neither that
                // frame nor the repeated host blob reverted the local switch.
                byte[] blob = Plugin.BuildSyncBlob();
                Plugin.ApplySyncBlob(blob);
                w.Host.Press(KeyCode.F9);
                w.Run(1);
                Plugin.ApplySyncBlob(blob);
                Assert.True(Plugin.Enabled.Value);
            }
        }

        [Fact]
        public void F8MovesToTheNextColourPresetAndRecolours()
        {
            using (var w = new World())
            {
                w.Join(0, 0, 0);
                w.Join(3, 0, 0);
                w.Run(2);
                w.Host.Press(KeyCode.F8);

                // The new preset must reach the setting, the config text, a message and the one
                // chain's colour. Its red is 0x9A / 255, about 0.604, compared to three places.
                Assert.Equal("#9AA3AD", Plugin.ChainColor.Value);
                Assert.Contains("链条颜色 = #9AA3AD", w.ConfigText);
                Assert.True(w.Noticed("链条颜色：钢银"));
                Assert.Equal(0x9A / 255f, GameHost.Chains().Single().Colour.r, 3);
            }
        }

        [Fact]
        public void F10WritesTheReadoutAndShowsTheSelfCheckPanel()
        {
            using (var w = new World())
            {
                w.Join(0, 0, 0);
                w.Join(4, 0, 0);
                w.Run(2);
                w.Host.Press(KeyCode.F10);

                // F10 must write the debug file under w.Root with these markers and turn the
                // self-check panel on. Engine.ScreenText holds only the last frame's GUI text, so
                // the panel line must be drawn in that frame.
                string dump = File.ReadAllText(Path.Combine(w.Root, "fatebound-debug.txt"));
                Assert.Contains("本机生效=True", dump);
                Assert.Contains("★我", dump);
                Assert.Contains("队友 受伤", dump);
                Assert.True(Plugin.SelfCheckPanel.Value);
                Assert.Contains(Engine.ScreenText, t => t.Contains("可连角色：2 人"));
            }
        }

        [Fact]
        public void DiagnosticsAreWrittenEveryTwoSeconds()
        {
            using (var w = new World())
            {
                w.Join(0, 0, 0);
                w.Join(4, 0, 0);
                // 125 frames at 1/60 s is about 2.08 s, just past the two-second mark, so the
                // diagnostics file must hold this frame's chain count by then.
                w.Run(125);
                Assert.Contains("本帧链 1 条", File.ReadAllText(Path.Combine(w.Root, "fatebound-diag.txt")));
            }
        }

        [Fact]
        public void EditingTheDifficultyInTheFileIsReloadedAndItsPresetApplied()
        {
            using (var w = new World())
            {
                w.Join(0, 0, 0);
                // 130 frames, about 2.17 s, with the file untouched must raise no switch message.
                // After the edit, 70 frames, about 1.17 s, must be enough to reload it and apply
                // the Hell preset, whose MaxDistance is 15.
                w.Run(130);
                Assert.False(w.Noticed("难度已切换"));

                File.WriteAllText(w.ConfigPath, w.ConfigText.Replace("难度 = Normal", "难度 = Hell"));
                w.Run(70);
                Assert.Equal(FateDifficulty.Hell, Plugin.Difficulty.Value);
                Assert.Equal(15f, Plugin.MaxDistance.Value);
                Assert.True(w.Noticed("配置已重新载入　难度：地狱"));
            }
        }

        [Fact]
        public void HostSettingsReachTheClientAndItsOwnEditsAreUndone()
        {
            using (var w = new World())
            {
                // As room master, one frame with two players must queue exactly one network
                // message.
                PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
                w.Join(0, 0, 0);
                w.Join(4, 0, 0);
                w.Run(1);
                Assert.Equal(1, PhotonNetwork.QueuedCount);

                // Having turned client, the local edit to 12 must be replaced by the 30 carried in
                // the delivered message.
                PhotonNetwork.IsMasterClient = false;
                Plugin.MaxDistance.Value = 12f;
                PhotonNetwork.DeliverQueued();
                Assert.Equal(30f, Plugin.MaxDistance.Value);

                // The client's own switch of chain drawing must be set back within one frame, with
                // a message.
                Plugin.DrawChain.Value = false;
                w.Run(1);
                Assert.True(Plugin.DrawChain.Value);
                Assert.True(w.Noticed("链条显示由房主统一控制"));
            }
        }

        [Fact]
        public void ATeammatesAfflictionsAreSharedButNotPoison()
        {
            using (var w = new World())
            {
                Character me = w.Join(0, 0, 0), mate = w.Join(4, 0, 0);
                // 90 frames pass before the mate gets 0.4 of each status. After two more frames
                // the expected values are injury 0.4 × 1 × 0.125 = 0.05, hunger the full 0.4, and
                // no poison.
                w.Run(90);
                foreach (var t in new[] { Injury, Hunger, Poison })
                    mate.refs.afflictions.AddStatus(t, 0.4f, false, false, false, false);
                w.Run(2);

                Assert.Equal(0.4f * 1f * 0.125f, Status(me, Injury), 4);
                Assert.Equal(0.4f, Status(me, Hunger), 4);
                Assert.Equal(0f, Status(me, Poison));
                Assert.True(w.Noticed("队友受伤，你被分摊 -40%"));
            }
        }

        [Fact]
        public void BeyondTheMaxDistancePastTheGracePoisonRises()
        {
            using (var w = new World())
            {
                // At a gap of 25, 400 frames (about 6.67 s) give no poison. At a gap of 40, 280
                // frames (about 4.67 s) still give none, but 340 frames (about 5.67 s) must give
                // some, so the grace period ends between those two times.
                Character me = w.Join(0, 0, 0), mate = w.Join(25, 0, 0);
                w.Run(400);
                Assert.Equal(0f, Status(me, Poison));

                mate.Center = new Vector3(40, 0, 0);
                w.Run(280);
                Assert.Equal(0f, Status(me, Poison));
                w.Run(60);
                Assert.True(Status(me, Poison) > 0f);
            }
        }

        [Fact]
        public void AChainRunsBetweenTwoPlayersAndStaysAboveTheFloor()
        {
            using (var w = new World())
            {
                // The floor box is centred at x 10, y 0 and is 40 by 1 by 10, so it spans x from
                // -10 to 30 and z from -5 to 5, with its top at y 0.5 under both players. Every
                // chain point must stay at least 0.15 above that top, at y 0.65, with a tolerance
                // of 0.001.
                Plugin.SolidChainLinks.Value = false;
                Plugin.ChainHideRadius.Value = 0f;
                var floor = new GameObject("Terrain").AddComponent<BoxCollider>();
                floor.transform.position = new Vector3(10, 0, 0);
                floor.size = new Vector3(40, 1, 10);
                Character a = w.Join(0, 1, 0), b = w.Join(20, 1, 0);
                w.Run(120);

                ChainView chain = GameHost.Chains().Single();
                Assert.Equal("line", chain.Mode);
                Assert.Equal(a.Center, chain.Points.First());
                Assert.Equal(b.Center, chain.Points.Last());
                Assert.All(chain.Points, p => Assert.True(p.y >= 0.5f + 0.15f - 1e-3f, "sank to " + p));
            }
        }

        [Fact]
        public void WalkingAwayIsTuggedBackAndPastTheHardLimitHauledBack()
        {
            using (var w = new World())
            {
                Character me = w.Join(0, 0, 0);
                w.Join(10, 0, 0);
                // After 370 frames, about 6.17 s, at a gap of 10, no force may be applied yet.
                w.Run(370);
                Assert.Equal(Vector3.zero, me.ReceivedForce);

                // 60 steps move me 3 units to x -3, a gap of 13. The force must then point along
                // +x, toward the mate, without the limit message.
                Walk(w, me, 60);
                Assert.True(me.ReceivedForce.x > 0f);
                Assert.False(w.Noticed("绷到底了"));

                // At x -21, a gap of 31, the force must stay unchanged from frame 30 to frame 60.
                // Ten more steps, to x -21.5, must raise the limit message.
                me.Center = new Vector3(-21, 0, 0);
                w.Run(30);
                Vector3 still = me.ReceivedForce;
                w.Run(30);
                Assert.Equal(still, me.ReceivedForce);

                Walk(w, me, 10);
                Assert.True(w.Noticed("命运锁链绷到底了"));
            }
        }

        /// <summary>
        /// Moves c 0.05 along -x and runs one frame, once per step, so n steps move it 0.05 × n in
        /// all.
        /// </summary>
        static void Walk(World w, Character c, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                c.Center -= new Vector3(0.05f, 0, 0);
                w.Run(1);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HoldingMouse1OnTheChainPullsALowerTeammateUp(bool chainPhysics)
        {
            using (var w = new World())
            {
                // Without chain physics the chain is a straight line, aimed at all the same.
                Plugin.ChainPhysics.Value = chainPhysics;
                Character me = w.Join(0, 3, 0), mate = w.Join(2, 0, 0);
                w.Run(5);
                // The stub normalizes this forward to about (0.447, -0.894, 0), aiming down and
                // along +x from me at height 3 toward the mate at x 2. Mouse1 is held from the
                // next frame on, for all 60 frames.
                w.Host.Camera.transform.forward = new Vector3(1, -2, 0);
                Engine.KeyDown(KeyCode.Mouse1);
                w.Run(60);

                Assert.True(me.GetTotalStamina() < 85f);
                Assert.True(mate.ReceivedForce.y > 0f);
            }
        }

        [Fact]
        public void ANewSegmentInARoomReshufflesTheChains()
        {
            using (var w = new World())
            {
                // As room master, five frames give no reshuffle message, and changing the segment
                // number to 1 must raise it in the very next frame.
                PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
                w.Join(0, 0, 0);
                w.Join(4, 0, 0);
                w.Run(5);
                Assert.False(w.Noticed("顺序重排"));

                MapHandler.CurrentSegmentNumber = 1;
                w.Run(1);
                Assert.True(w.Noticed("命运锁链顺序重排"));
            }
        }

        [Fact]
        public void NothingAppliesInTheAirportOrAlone()
        {
            using (var w = new World())
            {
                // Alone, every chain must be hidden. Then, with both characters flagged as in the
                // airport, the mate's 0.4 injury must not reach me and the chains must stay
                // hidden.
                Character me = w.Join(0, 0, 0);
                w.Run(5);
                Assert.DoesNotContain(GameHost.Chains(), c => c.Mode != "hidden");

                Character mate = w.Join(4, 0, 0);
                me.inAirport = mate.inAirport = true;
                w.Run(90);
                mate.refs.afflictions.AddStatus(Injury, 0.4f, false, false, false, false);
                w.Run(2);
                Assert.DoesNotContain(GameHost.Chains(), c => c.Mode != "hidden");
                Assert.Equal(0f, Status(me, Injury));
            }
        }
    }
}
