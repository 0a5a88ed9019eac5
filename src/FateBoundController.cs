/*
 * Ties the local player to teammates with drawn chains and gameplay penalties. Each frame, Update
 * checks the character and settings, collects eligible players and then runs the remaining steps.
 * On the local character it copies teammates' rising injury, hunger and poison onto this player
 * and handles the hold-to-pull key. It also poisons the character while it is too far from the
 * nearest teammate. Draw rebuilds the pair list from the chosen topology and renders each pair as
 * a physics chain, a straight line or a torus mesh, and FixedUpdate reads those pairs to apply tug
 * and hard-tether forces. The master client periodically sends its settings to others through an
 * RPC, and a diagnostics path counts frames and errors for an on-screen panel and log files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace FateBound
{
    // 挂在角色上。本机角色和当前可连的队友之间画命运锁链（两人一条链，多人按拓扑连成环或网）。
    //   · 队友的受伤 / 饥饿 / 中毒上涨时，按比例给本机补一份；
    //   · 离最近的队友太远并超过宽限时间，会慢慢中毒；
    //   · 链绷紧时有拖拽力，超过硬限时强制往回拉；
    //   · 按住拉人键可以把对准的、比你低的队友往上拉，消耗自己的体力；
    //   · 主机定时把设置同步给其他人。
    public class FateBoundController : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake and fetched again in UpdateInner while still missing; every gameplay
        /// step reads positions and flags from it.
        /// </summary>
        private Character ch;
        /// <summary>
        /// Filled lazily by EnsureAfflictions; a null value makes UpdateInner deactivate before
        /// sharing, so ShareStatuses and CatchUp can rely on it being set.
        /// </summary>
        private CharacterAfflictions aff;

        /// <summary>
        /// Indices into CharacterAfflictions.currentStatuses, used when ShareStatuses records the
        /// first team-maximum baselines.
        /// </summary>
        private const int IDX_INJURY = 0;
        private const int IDX_HUNGER = 1;
        private const int IDX_POISON = 3;

        /// <summary>
        /// Distance poison is buffered in poisonAccum and only applied once it reaches this amount;
        /// at the default 0.035 per second that is about 0.57 s of exposure per AddStatus call.
        /// </summary>
        private const float POISON_FLUSH = 0.02f;
        /// <summary>
        /// Shared injury is multiplied by this before AddStatus, so a shared rise of 0.08 adds only
        /// 0.01 to this player.
        /// </summary>
        private const float INJURY_ADD_SCALE = 0.125f;

        /// <summary>
        /// Cap on links for every topology; pairBuf holds two entries per link, so building stops
        /// at 32 entries.
        /// </summary>
        const int MaxChainCount = 16;
        /// <summary>
        /// Lower bound on the point capacity given to PhysicsChain: the constructor receives the
        /// larger of ChainMaxPoints and this value.
        /// </summary>
        const int ChainPointHardCap = 200;

        /// <summary>
        /// Found by CameraPosition and then kept; CameraForward uses the head direction only while
        /// this is still null.
        /// </summary>
        private Camera cam;

        /// <summary>
        /// Closest collected teammate chosen by DistancePoison, with a 2 m bias toward the previous
        /// choice; also the tug and pull fallback when no pair includes this character.
        /// </summary>
        private Character nearest;
        private Character pullTarget;        // 按住拉人键时才有
        private Character aimHint;           // 只供显示：准星对着的那条链另一端的人
        private int shuffleSeed;             // 非 0：篝火换段后按这个种子重排环
        /// <summary>
        /// Last segment number seen by CheckCampfireAdvance, kept boxed as reflection returned it
        /// and compared with Equals.
        /// </summary>
        private object lastSegment;
        private bool segmentKnown;
        /// <summary>
        /// Static, so the reflection lookup is shared by all controllers; segmentPropTried keeps a
        /// failed lookup from being repeated.
        /// </summary>
        private static PropertyInfo segmentProp;
        private static bool segmentPropTried;
        private float pullNoticeAt;          // 短时防抖：同一句话不刷屏
        /// <summary>
        /// Time.time before which the pulled teammate gets no new pull notice; reset to zero when
        /// the key is released or the target changes.
        /// </summary>
        private float pullNoticeAgainAt;
        /// <summary>
        /// Set once the stamina-empty message has been shown, so it appears once per hold until
        /// stamina passes the threshold again or the key is released.
        /// </summary>
        private bool pullWarnedOut;

        /// <summary>
        /// Real distance to nearest, without the 2 m bias used to pick it; float.MaxValue when
        /// there is no teammate.
        /// </summary>
        private float nearestDist;
        /// <summary>
        /// Seconds spent beyond MaxDistance; poison starts only after it passes GraceSeconds, and
        /// both this and poisonAccum reset as soon as the player is back in range.
        /// </summary>
        private float graceTimer;
        private float poisonAccum;

        // 上一次取到的队伍最大值，只对其上涨部分做分摊。
        private float prevTeamMaxInjury;
        private float prevTeamMaxHunger;
        private float prevTeamMaxPoison;
        /// <summary>
        /// False until ShareStatuses has recorded baselines; Deactivate clears it so a later
        /// reactivation records fresh maxima instead of sharing the jump.
        /// </summary>
        private bool sharePrimed;

        // 公告每局只念一遍。
        private static bool announcedThisSession;

        private bool shareFlagsInit;             // enabled flags were initialized
        private bool lastShareInjury;            // last injury sharing state
        private bool lastShareHunger;            // last hunger sharing state
        private bool lastSharePoison;            // last poison sharing state

        /// <summary>
        /// False until SampleSpeeds has stored a first position for each player; that first pass
        /// reports zero velocity.
        /// </summary>
        private bool velPrimed;
        private float dragAccum;                  // 持续被拖拽的时间，用来逐渐加大拖拽力
        /// <summary>
        /// Position at the previous physics step, used by FixedUpdate both to detect teleports and
        /// to measure outward speed for the hard tether.
        /// </summary>
        private Vector3 lastCenter;
        private bool lastCenterReady;
        /// <summary>
        /// Together with hardWarnedAt, limits the hard-limit message to one per 6 seconds.
        /// </summary>
        private bool hardWarned;
        private float hardWarnedAt;
        private int lastRawCount, lastBotCount, lastGhostCount, lastInactiveCount;   // 采集明细
        private bool soloPullLatch;              // 拉人键上一帧是否按着，用来取按下沿
        private bool active;                     // 本帧是否对本机生效

        /// <summary>
        /// Shared procedural texture built on first use by ChainLinkTexture and reused by every
        /// line material.
        /// </summary>
        private static Texture2D chainLinkTex;
        /// <summary>
        /// Counts down to the next settings broadcast in SyncTick.
        /// </summary>
        private float syncTimer;
        /// <summary>
        /// Time of the last shared-status message per type; NotifyShared drops a message that comes
        /// within 1.2 s of the previous one of the same type.
        /// </summary>
        private float notifyInjuryAt;
        private float notifyHungerAt;
        private float notifyPoisonAt;

        /// <summary>
        /// Notification UI located by FateNotify; static, so every controller uses the same
        /// instance.
        /// </summary>
        private static UI_Notifications uiNotify;

        // 链绷紧提醒（进入绷紧状态念一次）
        private bool tautNotified;
        /// <summary>
        /// Time of the last taut message; a new one needs 3 s since it even after tautNotified has
        /// been re-armed.
        /// </summary>
        private float tautNotifyAt;

        // 诊断计数
        private int diagUpd;
        /// <summary>
        /// Counters cleared by DiagTick every 2 seconds, so the panel shows per-window counts of
        /// Update calls, Draw entries and completions, and mesh rebuilds.
        /// </summary>
        private int diagDrawEnter;
        private int diagDrawDone;
        private int diagMeshBuilds;
        /// <summary>
        /// Running total of frames in which UpdateInner threw; unlike the window counters it is
        /// never reset.
        /// </summary>
        private int diagErrCount;
        /// <summary>
        /// Number of full stack traces written so far; Update stops writing them after 3.
        /// </summary>
        private int diagErrLogged;
        private float diagT;
        /// <summary>
        /// Counts diagnostic windows so that only every third summary goes to the log.
        /// </summary>
        private int diagConsoleSkip;
        private string diagLastError = "无";
        private string diagPanelText = "（进关卡后开始采集）";

        // 实心链环网格
        private const int LinkMajorSegs = 10;
        /// <summary>
        /// Each torus has LinkMajorSegs × LinkMinorSegs = 60 vertices and 120 triangles.
        /// </summary>
        private const int LinkMinorSegs = 6;
        /// <summary>
        /// Upper bound on tori per chain mesh, so one mesh holds at most 220 × 60 = 13,200
        /// vertices.
        /// </summary>
        private const int MaxLinkMeshes = 220;
        /// <summary>
        /// Distance between torus centres as a multiple of link diameter; 0.14 m links are placed
        /// about 0.157 m apart.
        /// </summary>
        private const float LinkPitchScale = 1.12f;

        /// <summary>
        /// Panel text shared by all controllers; OnGUI rebuilds it at most every 0.1 s of real
        /// time.
        /// </summary>
        private static string selfCheckText = null;
        private static float selfCheckAt = -99f;
        private static GUIStyle selfCheckStyle = null;
        private static GUIStyle selfCheckTitle = null;

        /// <summary>
        /// Static scratch buffers reused by every BuildLinkMesh call; they are cleared at the start
        /// of each build and hold one chain's geometry at a time.
        /// </summary>
        private static readonly List<Vector3> linkVerts = new List<Vector3>(16384);
        private static readonly List<Vector3> linkNorms = new List<Vector3>(16384);
        private static readonly List<int> linkTris = new List<int>(32768);

        // ===== 绷紧度 =====
        // 0 = 松（在 TugStartDistance 以内）
        // 1 = 到了 MaxDistance

        /// <summary>
        /// 绷紧度换算：从 TugStartDistance 到 MaxDistance 之间的比例，再取平方根。
        /// </summary>
        float Tautness(Vector3 a, Vector3 b)
        {
            float close = Plugin.TugStartDistance != null ? Plugin.TugStartDistance.Value : 6f;
            float limit = Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f;
            // Example with the defaults 6 and 30: at 18 m the ratio is (18 − 6) / 24 = 0.5 and the
            // result is about 0.71. At 6 m or less it is 0, and at 30 m or more it is 1. The 0.01
            // floor keeps the division finite when MaxDistance is not above TugStartDistance.
            return Mathf.Sqrt(Mathf.Clamp01((Vector3.Distance(a, b) - close) / Mathf.Max(0.01f, limit - close)));
        }

        /// <summary>
        /// Called each frame by ApplyChainColor for links that involve this player. It works with
        /// two thresholds: one message on reaching 0.5, and re-arming only after falling below
        /// 0.30, so values between the two never repeat it.
        /// </summary>
        void CheckTautNotify(float taut)
        {
            if (taut >= 0.5f)
            {
                // The flag is set before the 3-second check, so a re-entry within 3 s of the last
                // message passes silently and stays consumed until tautness drops below 0.30
                // again.
                if (tautNotified) return;
                tautNotified = true;
                float now = Time.time;
                if (now - tautNotifyAt < 3f) return;
                tautNotifyAt = now;
                FateNotify("命运锁链绷紧了：有人在硬拽");
            }
            else if (taut < 0.30f)
            {
                tautNotified = false;
            }
        }

        /// <summary>
        /// Reusable render objects, one per pair: entry i draws pairBuf[2i] and pairBuf[2i+1], and
        /// surplus entries are hidden rather than destroyed.
        /// </summary>
        private readonly List<ChainLink> links = new List<ChainLink>();
        /// <summary>
        /// Seventeen evenly spaced points along a straight chain; aiming samples every second one,
        /// so nine points are checked per link.
        /// </summary>
        private readonly Vector3[] straightPts = new Vector3[17];   // 直线链上供瞄准判定的点
        /// <summary>
        /// Flat pair list in which entries 2k and 2k+1 are the ends of link k. Only Draw rebuilds
        /// it, so FixedUpdate and PickNearestPartner read the pairs of the latest drawn frame.
        /// </summary>
        private readonly List<Character> pairBuf = new List<Character>();
        private readonly List<Character> ringOrder = new List<Character>();
        /// <summary>
        /// Visited flags for the nearest-neighbour ring walk; replaced by a larger array when there
        /// are more players.
        /// </summary>
        private bool[] ringUsed = new bool[0];
        private readonly List<Character> players = new List<Character>();

        // 换段那一刻的配对快照：这一段里优先避开这些组合。
        private readonly List<Character> avoidBuf = new List<Character>();
        // 上一帧的配对快照。
        private readonly List<Character> lastPairsBuf = new List<Character>();

        // 每人的速度估计。
        private Vector3[] velBuf = new Vector3[8];
        /// <summary>
        /// Indexed like players; both arrays grow to the player count and never shrink.
        /// </summary>
        private Vector3[] lastPosBuf = new Vector3[8];

        // 实心链环网格的重建间隔计数。
        private readonly int[] meshCd = new int[64];

        private void Awake()
        {
            ch = GetComponent<Character>();
        }

        // 主机每隔几秒把设置推给其他人。
        void SyncTick()
        {
            // Only the local character's controller with host sync enabled counts down. The RPC is
            // only sent when this client is the master in a room.
            if (Plugin.SyncFromHost == null || !Plugin.SyncFromHost.Value) return;
            if (ch == null || !ch.IsLocal) return;
            // The interval is floored at 1 s. ForceSyncNow zeroes the timer so this call sends at
            // once, and it clears the request.
            float every = Plugin.SyncIntervalSeconds != null ? Mathf.Max(1f, Plugin.SyncIntervalSeconds.Value) : 5f;
            syncTimer -= Time.deltaTime;
            if (Plugin.ForceSyncNow) { Plugin.ForceSyncNow = false; syncTimer = 0f; }
            if (syncTimer > 0f) return;
            syncTimer = every;
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                PhotonView pv = GetComponent<PhotonView>();
                if (pv == null) return;
                // RpcTarget.Others leaves the host's own settings alone, and receivers apply the
                // blob in RPCA_FateBoundSync. Send errors are swallowed after the timer has
                // restarted, so the next attempt comes one interval later.
                pv.RPC("RPCA_FateBoundSync", RpcTarget.Others, (object)Plugin.BuildSyncBlob());
            }
            catch { }
        }

        [PunRPC]
        public void RPCA_FateBoundSync(byte[] blob)
        {
            // Applies the host's settings on whichever copy of this component received the RPC.
            Plugin.ApplySyncBlob(blob);
        }

        private void Update()
        {
            // Counted before the try so the panel can compare update frames with Draw entries.
            diagUpd++;
            // 每帧流程包一层：抛异常时记次数和最近一次异常，并隐藏链条。
            try { UpdateInner(); }
            catch (Exception e)
            {
                diagErrCount++;
                diagLastError = e.GetType().Name + "：" + e.Message + "  @" + FirstStackLine(e);
                // 只记前 3 次完整堆栈，之后只计数。
                if (diagErrLogged < 3)
                {
                    diagErrLogged++;
                    Warn("[命运绑定/诊断] 每帧流程抛异常（第 " + diagErrLogged + " 次记录，之后同类只计数）：\n" + e.ToString());
                }
                // Hiding after a failure keeps a half-updated chain from staying frozen on screen.
                Hide();
            }
            // Runs even after an exception, so the diagnostics still refresh.
            DiagTick();
        }

        /// <summary>
        /// Each early exit calls Deactivate and Hide, which clears the poison timers, the share
        /// baseline and the active flag that FixedUpdate checks. Otherwise the order is sync, debug
        /// key, collection, pull-key probe, status sharing, pulling, distance poison and drawing.
        /// Collection has to come before everything that reads players.
        /// </summary>
        private void UpdateInner()
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                Deactivate();
                Hide();
                return;
            }

            if (ch == null) ch = GetComponent<Character>();
            if (ch == null || ch.isBot || ch.Ghost != null)
            {
                Deactivate();
                Hide();
                return;
            }

            // Runs before the airport check, so the host keeps broadcasting settings while in the
            // airport.
            SyncTick();

            HandleDebugKey();

            if (Plugin.DisableInAirport != null && Plugin.DisableInAirport.Value && ch.inAirport)
            {
                Deactivate();
                Hide();
                return;
            }

            CollectPlayers();

            // 在人数判断之前先看拉人键，人不够时给出提示。
            if (ch.IsLocal) ProbePullKey();

            // RequireTwoPlayers counts as on when its config entry is missing.
            if ((Plugin.RequireTwoPlayers == null || Plugin.RequireTwoPlayers.Value) && players.Count < 2)
            {
                Deactivate();
                Hide();
                return;
            }

            EnsureAfflictions();
            if (aff == null)
            {
                Deactivate();
                Hide();
                return;
            }

            // Set only after all checks pass; FixedUpdate applies no force while it is false.
            active = true;

            // The static flag is shared by all controllers and is set but never cleared in this
            // class, so the message shows once.
            if (ch.IsLocal && !announcedThisSession) { announcedThisSession = true; FateNotify("命运绑定 v0.4.6 已生效　F9 开关　F10 读数"); Plugin.LogLine("命运绑定 v0.4.6 已在关卡内生效"); }

            if (ch.IsLocal)
            {
                ShareStatuses();
            }

            if (ch.IsLocal)
            {
                HandlePull();
            }

            // Unlike sharing and pulling, this step is not limited to the local character.
            DistancePoison();

            if (Plugin.DrawChain != null && Plugin.DrawChain.Value)
                Draw();
            else
                Hide();
        }

        /// <summary>
        /// Rebuilds players from Character.AllCharacters every frame and counts what was skipped
        /// for the diagnostics; with LooseCollect on, only null entries are dropped.
        /// </summary>
        private void CollectPlayers()
        {
            players.Clear();
            lastRawCount = lastBotCount = lastGhostCount = lastInactiveCount = 0;
            List<Character> all = Character.AllCharacters;
            if (all == null) return;
            lastRawCount = all.Count;

            // 宽松采集：不剔除机器人、灵魂和未激活的角色。
            bool loose = Plugin.LooseCollect != null && Plugin.LooseCollect.Value;

            for (int i = 0; i < all.Count; i++)
            {
                Character p = all[i];
                // Null entries are counted as inactive.
                if (p == null) { lastInactiveCount++; continue; }

                if (loose) { players.Add(p); continue; }

                if (p.isBot) { lastBotCount++; continue; }
                if (p.Ghost != null) { lastGhostCount++; continue; }
                if (!p.gameObject.activeInHierarchy) { lastInactiveCount++; continue; }

                players.Add(p);
            }
        }

        /// <summary>
        /// 本机拉人键的按下沿：人少于两个时念一次「现在没人能连」。
        /// </summary>
        void ProbePullKey()
        {
            // Any input error leaves the key reported as not held.
            bool down = false;
            try { down = Plugin.PullKey != null && SafeInput.GetKey(Plugin.PullKey.Value); }
            catch { }

            // Only the press edge reports, so holding the key shows the message once.
            bool risingEdge = down && !soloPullLatch;
            soloPullLatch = down;
            if (!risingEdge) return;

            if (players.Count < 2)
            {
                FateNotify("命运绑定：现在只采集到 " + players.Count + " 人，拉人需要至少 2 人（链条也没画）。按 F10 看自检面板。");
            }
        }

        /// <summary>确保这个角色已经取到了 CharacterAfflictions。</summary>
        void EnsureAfflictions()
        {
            if (aff == null)
                aff = ch.GetComponent<CharacterAfflictions>();
        }

        // -------------------------------------------------------------
        // 惩罚
        // -------------------------------------------------------------

        /// <summary>队友的状态涨了，就按比例给本机补一份。</summary>
        void ShareStatuses()
        {
            // The first call after activation only records the current team maxima, so statuses
            // that were already high are never shared.
            if (!sharePrimed)
            {
                prevTeamMaxInjury = TeamMax(IDX_INJURY);
                prevTeamMaxHunger = TeamMax(IDX_HUNGER);
                prevTeamMaxPoison = TeamMax(IDX_POISON);
                sharePrimed = true;
                return;
            }


            bool wantInjury = Plugin.ShareInjury != null && Plugin.ShareInjury.Value;
            bool wantHunger = Plugin.ShareHunger != null && Plugin.ShareHunger.Value;
            bool wantPoison = Plugin.SharePoison != null && Plugin.SharePoison.Value;

            // On the first pass the switch states are only remembered, without taking new
            // baselines.
            if (!shareFlagsInit)
            {
                shareFlagsInit = true;
                lastShareInjury = wantInjury;
                lastShareHunger = wantHunger;
                lastSharePoison = wantPoison;
            }
            else
            {
                // 开关切换时重新取基线，避免把关闭期间的上涨一次补上。
                if (wantInjury != lastShareInjury) { prevTeamMaxInjury = TeamMax(IDX_INJURY); lastShareInjury = wantInjury; }
                if (wantHunger != lastShareHunger) { prevTeamMaxHunger = TeamMax(IDX_HUNGER); lastShareHunger = wantHunger; }
                if (wantPoison != lastSharePoison) { prevTeamMaxPoison = TeamMax(IDX_POISON); lastSharePoison = wantPoison; }
            }

            // Example: baseline 0.20, team max now 0.30, own value 0.25, ratio 1. The rise is
            // 0.10, capped to the 0.05 gap, so 0.05 is added, or 0.00625 for injury after scaling.
            if (wantInjury) CatchUp(CharacterAfflictions.STATUSTYPE.Injury, ref prevTeamMaxInjury);
            if (wantHunger) CatchUp(CharacterAfflictions.STATUSTYPE.Hunger, ref prevTeamMaxHunger);
            if (wantPoison) CatchUp(CharacterAfflictions.STATUSTYPE.Poison, ref prevTeamMaxPoison);
        }

        /// <summary>可连玩家里某项状态（直接读 currentStatuses）的最大值。</summary>
        float TeamMax(int idx)
        {
            // Starts at 0, so with no readable players the result is 0 and negative values never
            // count. This character is included, so its own rises also move the baseline.
            float m = 0f;
            for (int i = 0; i < players.Count; i++)
            {
                CharacterAfflictions a = players[i].GetComponent<CharacterAfflictions>();
                if (a == null || a.currentStatuses == null) continue;
                // Skips components whose status array is too short for the index.
                if (idx >= a.currentStatuses.Length) continue;
                float v = a.currentStatuses[idx];
                if (v > m) m = v;
            }
            return m;
        }

        void CatchUp(CharacterAfflictions.STATUSTYPE type, ref float prevMax)
        {
            // The enum's numeric value is used as the array index for TeamMax.
            int idx = (int)type;

            float cur = TeamMax(idx);
            float delta = cur - prevMax;
            // The baseline moves every call, even when nothing is added, so each rise is shared
            // once only.
            prevMax = cur;
            // Drops and rises of 0.0001 or less are ignored.
            if (delta <= 0.0001f) return;

            float mine = aff.GetCurrentStatus(type);
            if (mine >= cur) return;   // 自己已经不低于队伍最大值，不补
            float ratio = Mathf.Clamp01(Plugin.ShareRatio != null ? Plugin.ShareRatio.Value : 1f);
            // Never lifts this player above the team maximum: the amount is the smaller of the
            // rise and the remaining gap, times ShareRatio clamped to 0–1.
            float add = Mathf.Min(delta, cur - mine) * ratio;
            if (add <= 0.0001f) return;
            float posScale = type == CharacterAfflictions.STATUSTYPE.Injury ? INJURY_ADD_SCALE : 1f;

            // Only injury is scaled down by INJURY_ADD_SCALE; the notification below is given the
            // amount before that scaling.
            aff.AddStatus(type, add * posScale, false, false, false, false);

            NotifyShared(type, add);
        }

        void DistancePoison()
        {
            // prev holds last frame's choice for the 2 m bias below.
            Character prev = nearest;
            Character best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                Character p = players[i];
                if (p == ch) continue;
                float d = Vector3.Distance(ch.Center, p.Center);
                if (p == prev) d -= 2f;   // 当前目标让 2 米，避免在两人之间来回跳
                if (d < bestDist) { bestDist = d; best = p; }
            }

            nearest = best;
            // Recomputed without the bias, so the stored distance is the real one.
            nearestDist = nearest != null ? Vector3.Distance(ch.Center, nearest.Center) : float.MaxValue;
            if (nearest == null) { ResetPenalty(); return; }

            // Velocities are only sampled while a teammate exists, which is when the tug forces
            // need them.
            SampleSpeeds();
            float max = Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f;
            // Being back in range clears grace and buffered poison, so leaving again restarts the
            // full grace period.
            if (nearestDist <= max) { ResetPenalty(); return; }

            float grace = Plugin.GraceSeconds != null ? Plugin.GraceSeconds.Value : 5f;
            graceTimer += Time.deltaTime;
            if (graceTimer < grace) return;

            float perSec = Plugin.PoisonPerSecond != null ? Plugin.PoisonPerSecond.Value : 0.035f;
            // Example with defaults: after 5 s of grace, 0.035 per second reaches the 0.02 flush
            // in about 0.57 s, and each flush applies everything buffered so far.
            poisonAccum += perSec * Time.deltaTime;
            if (poisonAccum >= POISON_FLUSH)
            {
                ApplyPoison(poisonAccum);
                poisonAccum = 0f;
            }
        }

        /// <summary>每帧估计每人的速度（m/s），给拖拽力用。</summary>
        void SampleSpeeds()
        {
            // Velocities come from position differences between frames, stored by index in
            // players.
            int n = players.Count;
            if (n == 0) return;
            // Growing replaces both arrays, which discards stored positions and velocities.
            if (velBuf.Length < n)
            {
                velBuf = new Vector3[n];
                lastPosBuf = new Vector3[n];
            }

            float dt = Time.deltaTime;
            // A zero frame time, as when paused, would divide by zero, so the frame is skipped.
            if (dt <= 0f) return;

            bool first = !velPrimed;
            velPrimed = true;

            for (int i = 0; i < n; i++)
            {
                Character p = players[i];
                if (p == null) { velBuf[i] = Vector3.zero; continue; }

                Vector3 c = p.Center;
                if (first)
                {
                    lastPosBuf[i] = c;
                    velBuf[i] = Vector3.zero;
                    continue;
                }

                // 超过 20 m/s 当作瞬移，不计入速度。
                Vector3 inst = (c - lastPosBuf[i]) / dt;
                // 400 is 20 squared, compared against sqrMagnitude to avoid a square root.
                if (inst.sqrMagnitude > 400f) inst = Vector3.zero;
                // Each frame moves the estimate 35% toward the new sample, smoothing out
                // single-frame jitter.
                velBuf[i] = Vector3.Lerp(velBuf[i], inst, 0.35f);
                lastPosBuf[i] = c;
            }
        }

        Vector3 VelOf(Character who)
        {
            if (who == null) return Vector3.zero;
            // Uses the character's current index in players, matching what SampleSpeeds wrote this
            // frame; characters not in the list get zero.
            int i = players.IndexOf(who);
            if (i < 0 || i >= velBuf.Length) return Vector3.zero;
            return velBuf[i];
        }

        /// <summary>绷紧度 → 拉力曲线，默认二次方。</summary>
        static float PullCurve(float taut)
        {
            // With SpringPull off the response is linear: tautness 0.7 gives 0.7 instead of 0.49.
            if (Plugin.SpringPull != null && !Plugin.SpringPull.Value) return taut;
            return taut * taut;
        }

        static float DampGain()
        {
            // Clamped to 0–2, so the extra damping at most triples the base drag force.
            return Mathf.Clamp(Plugin.PullDamping != null ? Plugin.PullDamping.Value : 0.35f, 0f, 2f);
        }

        /// <summary>和一个具体的队友之间的拖拽力。</summary>
        Vector3 TugPair(Character other, out float gap)
        {
            // gap is this player's speed away from the partner minus the partner's speed away from
            // this player, along the line between them. A positive gap means this player is the
            // one stretching the chain.
            gap = 0f;
            if (other == null || other == ch) return Vector3.zero;

            float start = Plugin.TugStartDistance != null ? Plugin.TugStartDistance.Value : 6f;

            Vector3 delta = other.Center - ch.Center;
            float dist = delta.magnitude;
            // Inside TugStartDistance the chain is slack and no force applies.
            if (dist <= start || dist < 0.001f) return Vector3.zero;

            Vector3 outward = delta / dist;

            float selfVel = -Vector3.Dot(VelOf(ch), outward);
            float otherVel = Vector3.Dot(VelOf(other), outward);
            gap = selfVel - otherVel;

            float taut = Tautness(ch.Center, other.Center);
            float speedDiff = Plugin.DragSpeedDiff != null ? Plugin.DragSpeedDiff.Value : 0.5f;

            // A dead band of DragSpeedDiff in either direction gives no force while both move at
            // similar speeds.
            if (gap <= speedDiff && -gap <= speedDiff) return Vector3.zero;

            // This player is out-running the partner, so the force points toward them. Example:
            // tautness 0.71 gives a base of 160 × 0.5 = 80, a 2.5 m/s gap adds 80 × 0.35 × 0.5 =
            // 14, and 2 s into a 4 s ramp the result is 94 × 0.5 = 47.
            if (gap > speedDiff)
            {
                float rampSec = Mathf.Max(0.1f, Plugin.DragRampSeconds != null ? Plugin.DragRampSeconds.Value : 4f);
                float ramp = Mathf.Clamp01(dragAccum / rampSec);
                float max = (Plugin.MaxDragForce != null ? Plugin.MaxDragForce.Value : 160f) * PullCurve(taut);
                float damping = max * DampGain() * Mathf.Clamp01(gap / 5f);
                return outward * ((max + damping) * ramp);
            }

            // The partner is moving away faster, so this player is drawn toward them, at full
            // strength from a 3 m/s gap and with no ramp.
            if (-gap > speedDiff)
            {
                float max = Plugin.MaxPullForce != null ? Plugin.MaxPullForce.Value : 160f;
                return outward * (max * PullCurve(taut) * Mathf.Clamp01(-gap / 3f));
            }

            return Vector3.zero;
        }

        /// <summary>
        /// 拉人：按住拉人键时，把对准的那条链另一端的队友往自己这边拉。
        ///   对方必须比你低、不能太远，消耗的是你自己的体力，体力不够就停。
        /// </summary>
        void HandlePull()
        {
            // Runs only for the local character. It checks height drop, distance and stamina in
            // that order and spends stamina only after all three pass. It then sends a force RPC
            // to the target on every frame the key is held.
            if (Plugin.EnablePull == null || !Plugin.EnablePull.Value) { pullTarget = null; return; }
            if (Plugin.PullKey == null || Plugin.PullKey.Value == KeyCode.None) { pullTarget = null; return; }

            // 防抖计时器每帧走
            if (pullNoticeAt > 0f) pullNoticeAt -= Time.deltaTime;

            bool held = SafeInput.GetKey(Plugin.PullKey.Value);
            if (!held)
            {
                pullTarget = null;
                pullWarnedOut = false;
                pullNoticeAgainAt = 0f;
                return;
            }

            Character pick = PickAimedPartner();
            if (pick == null) { pullTarget = null; return; }
            // Switching target resets the stamina warning and the notice timer, so the new
            // teammate is told at once.
            if (pick != pullTarget) { pullTarget = pick; pullNoticeAgainAt = 0f; pullWarnedOut = false; }

            // 高度差：对方必须比你低
            float minDrop = Plugin.PullMinDrop != null ? Plugin.PullMinDrop.Value : 1.2f;
            // Example: standing at y 10 with the default 1.2, a teammate at y 9 is only 1 m lower
            // and is refused.
            if (ch.Center.y - pullTarget.Center.y < minDrop)
            {
                if (pullNoticeAt <= 0f)
                {
                    pullNoticeAt = 2.5f;
                    FateNotify("这条链另一头不比你低 " + minDrop.ToString("F1") + " 米，拉不上来（拉人只会往上提）");
                }
                return;
            }

            float maxDist = Plugin.PullMaxDistance != null ? Plugin.PullMaxDistance.Value : 18f;
            if (Vector3.Distance(ch.Center, pullTarget.Center) > maxDist)
            {
                if (pullNoticeAt <= 0f)
                {
                    pullNoticeAt = 2.5f;
                    FateNotify("离得太远，拉不动（上限 " + maxDist.ToString("F0") + " 米）");
                }
                return;
            }

            float minStam = Plugin.PullMinStamina != null ? Plugin.PullMinStamina.Value : 8f;
            // The comparison is inclusive, so stamina exactly at the minimum already stops the
            // pull.
            if (ch.GetTotalStamina() <= minStam)
            {
                if (!pullWarnedOut)
                {
                    pullWarnedOut = true;
                    FateNotify("体力见底，拉不动了 —— 松手歇一会儿会自动回");
                }
                return;
            }
            pullWarnedOut = false;

            // 条件都过了才消耗自己的体力
            float perSec = Plugin.PullStaminaPerSecond != null ? Plugin.PullStaminaPerSecond.Value : 20f;
            // The drain is per second, scaled by frame time.
            ch.AddStamina(-perSec * Time.deltaTime);

            // 力的方向：从对方指向自己
            Vector3 dir = ch.Center - pullTarget.Center;
            float mag = dir.magnitude;
            // Too close to give a stable direction.
            if (mag < 0.05f) return;

            float strength = Plugin.PullForce != null ? Plugin.PullForce.Value : 190f;
            // 越近力越小，贴近时不再猛拽
            float scale = Mathf.Clamp01(mag / 3f);
            // Example: at 1.5 m the scale is 0.5, so the default 190 becomes 95; from 3 m outward
            // the full 190 applies.
            Vector3 force = (dir / mag) * (strength * scale);

            try
            {
                // Sent through the target's own PhotonView to all clients, with the target's
                // centre as the position.
                pullTarget.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, force, pullTarget.Center, 6f);

                // 隔几秒提醒对方一次
                if (Plugin.PullNotify != null && Plugin.PullNotify.Value && Time.time >= pullNoticeAgainAt)
                {
                    pullNoticeAgainAt = Time.time + 3f;
                    // The receiving side shows it only on the pulled player's own machine.
                    pullTarget.photonView.RPC("RPCA_FateBoundPullNotice", RpcTarget.All);
                }
            }
            catch { /* 对方突然离线时不报错 */ }
        }

        /// <summary>被别人拉时，自己会看到这句话。</summary>
        [PunRPC]
        public void RPCA_FateBoundPullNotice()
        {
            // Every client runs this RPC, but only the copy on the owning player's machine shows
            // the message.
            if (ch == null || !ch.IsLocal) return;
            if (Plugin.PullNotify != null && !Plugin.PullNotify.Value) return;
            FateNotify("有人在拉你上来 —— 对方正在消耗体力");
        }

        /// <summary>
        /// 取准星对着的那条链另一端的队友；不要求对准时退回到最近的那个。
        /// </summary>
        Character PickAimedPartner()
        {
            // When aiming is not required, the nearest linked partner is used.
            if (Plugin.PullAimRequired != null && !Plugin.PullAimRequired.Value) return PickNearestPartner();

            Vector3 origin = CameraPosition();
            Vector3 fwd = CameraForward();
            if (fwd.sqrMagnitude < 0.001f) return PickNearestPartner();

            float aimAngle = Plugin.PullAimAngle != null ? Plugin.PullAimAngle.Value : 35f;
            // Half-angle of the aiming cone, clamped to 5–90 degrees; the default 35 gives a
            // cosine of about 0.82.
            float cos = Mathf.Cos(Mathf.Clamp(aimAngle, 5f, 90f) * Mathf.Deg2Rad);

            Character best = null;
            float bestAngle = float.MaxValue;

            for (int i = 0; i < links.Count; i++)
            {
                ChainLink L = links[i];
                if (L == null || L.a == null) continue;

                // Only links with this player at one end count.
                Character other = L.a == ch ? L.b : L.b == ch ? L.a : null;
                if (!IsPullable(other)) continue;

                Vector3[] pts = L.chain != null ? L.chain.Points : null;
                // 不用物理链时画的是两人之间的直线，就沿这条直线取点
                if (Plugin.ChainPhysics != null && !Plugin.ChainPhysics.Value)
                {
                    for (int p = 0; p < straightPts.Length; p++)
                        straightPts[p] = Vector3.Lerp(L.a.Center, L.b.Center, p / (straightPts.Length - 1f));
                    pts = straightPts;
                }
                if (pts == null) continue;

                // 隔一个点采样，取和视线夹角最小的那条链
                for (int p = 0; p < pts.Length; p += 2)
                {
                    Vector3 d = pts[p] - origin;
                    float ang;
                    // Points within 0.2 m of the camera count as dead-on.
                    if (d.sqrMagnitude < 0.04f) { ang = 0f; }
                    else
                    {
                        float c = Vector3.Dot(fwd, d.normalized);
                        if (c < cos) continue;                       // 不在视线上
                        ang = Mathf.Acos(Mathf.Clamp(c, -1f, 1f));
                    }
                    // The smallest angle over all sampled points of all links wins, so the chain
                    // closest to the line of sight is chosen rather than the closest teammate.
                    if (ang < bestAngle) { bestAngle = ang; best = other; }
                }
            }

            return best;
        }

        /// <summary>退回到和自己相连的队友里离你最近的那个。</summary>
        Character PickNearestPartner()
        {
            Character best = null;
            float bestDist = float.MaxValue;

            // Scans the current pairs for the closest partner linked to this player.
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                Character a = pairBuf[i], b = pairBuf[i + 1];
                Character other = a == ch ? b : b == ch ? a : null;
                if (!IsPullable(other)) continue;

                float d = Vector3.Distance(ch.Center, other.Center);
                if (d < bestDist) { bestDist = d; best = other; }
            }

            // 没有链时退回最近的队友
            if (best == null && IsPullable(nearest)) best = nearest;
            return best;
        }

        /// <summary>相机朝向；没有相机时用角色指向头部的方向。</summary>
        Vector3 CameraForward()
        {
            if (cam != null) return cam.transform.forward;

            Vector3 f = ch.Head - ch.Center;
            // Zero is returned when head and centre coincide, which sends PickAimedPartner to the
            // nearest-partner fallback.
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.zero;
        }

        bool IsPullable(Character c)
        {
            // Rejects null, self and ghosts.
            if (c == null || c == ch) return false;
            if (c.Ghost != null) return false;

            // 只能拉当前可连名单里的队友
            if (players.Count > 0 && !players.Contains(c)) return false;

            return true;
        }

        void ApplyPoison(float amount)
        {
            if (amount <= 0f) return;

            // Reads afflictions through refs, not the cached aff field, and returns quietly if
            // either is missing.
            CharacterAfflictions afflictions = null;
            Character.CharacterRefs refs = ch.refs;
            if (refs != null) afflictions = refs.afflictions;
            if (afflictions == null) return;

            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, amount, false, false, true, false);
        }

        // -------------------------------------------------------------
        // 外观
        // -------------------------------------------------------------

        // 自绘的小标题，方便截图。
        private static GUIStyle sigStyle;

        /// <summary>
        /// 屏幕右下角的悬浮通知，找到 <see cref="UI_Notifications"/> 实例后调用它的 AddNotification。
        /// </summary>
        internal static void FateNotify(string msg)
        {
            // While no instance is cached, searches all loaded UI_Notifications objects, including
            // inactive ones, and keeps the first. Messages are dropped until one exists, and any
            // exception is swallowed.
            try
            {
                if (uiNotify == null)
                {
                    UI_Notifications[] found = Resources.FindObjectsOfTypeAll<UI_Notifications>();
                    if (found != null && found.Length > 0) uiNotify = found[0];
                }
                if (uiNotify != null) uiNotify.AddNotification(msg);
            }
            catch { }
        }

        /// <summary>
        /// Amounts are shown as percentages, so 0.05 reads as 5%. Each status type has its own 1.2
        /// s throttle, so a burst of injury messages does not silence hunger messages.
        /// </summary>
        void NotifyShared(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (Plugin.NotifyShared == null || !Plugin.NotifyShared.Value) return;

            float now = Time.time;
            string text;

            if (type == CharacterAfflictions.STATUSTYPE.Injury)
            {
                if (now - notifyInjuryAt < 1.2f) return;
                notifyInjuryAt = now;
                text = "命运锁链：队友受伤，你被分摊 -" + Mathf.RoundToInt(amount * 100f) + "%";
            }
            else if (type == CharacterAfflictions.STATUSTYPE.Hunger)
            {
                if (now - notifyHungerAt < 1.2f) return;
                notifyHungerAt = now;
                text = "命运锁链：队友饿了，你的饥饿也上来了 +" + Mathf.RoundToInt(amount * 100f) + "%";
            }
            else
            {
                if (now - notifyPoisonAt < 1.2f) return;
                notifyPoisonAt = now;
                text = "命运锁链：队友中毒，毒素传给你了 +" + Mathf.RoundToInt(amount * 100f) + "%";
            }

            FateNotify(text);
        }

        // -------------------------------------------------------------
        // 调试读数
        // -------------------------------------------------------------

        /// <summary>
        /// F10：切换自检面板，并输出一次读数。只在本机角色上处理。
        /// </summary>
        private void HandleDebugKey()
        {
            // Only the local character's controller consumes the request flag, so remote
            // controllers leave it untouched.
            if (!Plugin.DebugRequested) return;

            if (ch == null || !ch.IsLocal) return;

            Plugin.DebugRequested = false;

            try
            {
                // Each press toggles the self-check panel and also writes one dump.
                if (Plugin.SelfCheckPanel != null)
                    Plugin.SelfCheckPanel.Value = !Plugin.SelfCheckPanel.Value;
            }
            catch { }

            try
            {
                DumpDebug();
            }
            catch (Exception e)
            {
                Warn("调试读数失败 - " + e.Message);
            }
        }

        private static void Warn(string msg) { Plugin.LogWarn(msg); }

        /// <summary>
        /// 读数同时写到屏幕通知、日志和 BepInEx/fatebound-debug.txt。
        /// 写文件失败只记日志，不影响游戏。
        /// </summary>
        void DumpDebug()
        {
            // Collects players on demand when this frame has none, for example after an early exit
            // in UpdateInner.
            if (players.Count == 0) CollectPlayers();

            StringBuilder sb = new StringBuilder();
            // The text goes to the log and the file, and each player line is also shown as a
            // notification.
            sb.AppendLine("===== 命运绑定 v0.4.6 调试读数 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
            sb.AppendLine("本机生效=" + active
                + "  场上玩家=" + players.Count
                + "  最近队友距离=" + (nearest != null ? nearestDist.ToString("F1") + "m" : "无"));
            sb.AppendLine("拖拽开关=" + (Plugin.EnableTug != null && Plugin.EnableTug.Value)
                + "  绷紧度=" + (nearest != null ? Tautness(ch.Center, nearest.Center).ToString("F2") : "-")
                + "  （0.00 松 / 1.00 满；≥0.5 就会弹绷紧提示）");

             FateNotify("命运绑定 v0.4.6　生效=" + active + "　读到玩家=" + players.Count);
             if (players.Count == 0)
                 FateNotify("没读到玩家：大厅内不生效，请进关卡、两人以上再按 F10");
             for (int i = 0; i < players.Count; i++)
             {
                 Character p = players[i];
                 if (p == null) continue;
                 CharacterAfflictions a = p.GetComponent<CharacterAfflictions>();
                 string line;
                 if (a != null && a.currentStatuses != null)
                 {
                     line = (p == ch ? "★我   " : "  队友 ")
                         + "受伤 " + St(a, CharacterAfflictions.STATUSTYPE.Injury)
                         + "  饥饿 " + St(a, CharacterAfflictions.STATUSTYPE.Hunger)
                         + "  中毒 " + St(a, CharacterAfflictions.STATUSTYPE.Poison)
                         + "  距离 " + Vector3.Distance(ch.Center, p.Center).ToString("F1") + "m";
                 }
                 else { line = "  玩家 " + i + "：状态不可读"; }
                 sb.AppendLine(line);
                 FateNotify(line);
             }
 
             string dump = sb.ToString();
             Plugin.LogLine(dump);
 
             try
             {
                 string dir;
                 // Falls back to a BepInEx folder under the working directory when the BepInEx
                 // root path is unavailable.
                 try { dir = BepInEx.Paths.BepInExRootPath; }
                 catch { dir = null; }
                 if (string.IsNullOrEmpty(dir))
                     dir = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx");

                 System.IO.Directory.CreateDirectory(dir);
                 // Appends, so the file keeps every dump.
                 System.IO.File.AppendAllText(
                     System.IO.Path.Combine(dir, "fatebound-debug.txt"),
                     dump + Environment.NewLine);
             }
             catch (Exception e)
             {
                 Warn("写调试文件失败 - " + e.Message);
            }
        }

        static string St(CharacterAfflictions a, CharacterAfflictions.STATUSTYPE t)
        {
            // Three decimals, for example 0.125.
            return a.GetCurrentStatus(t).ToString("F3");
        }

        void FixedUpdate()
        {
            // Forces run only while UpdateInner has marked this controller active; otherwise the
            // drag ramp restarts from zero.
            if (!active || ch == null)
            {
                dragAccum = 0f;
                return;
            }

            if (Plugin.EnableTug == null || !Plugin.EnableTug.Value)
            {
                dragAccum = 0f;
                return;
            }

            // 一帧移动超过 60 米（传送）时重新取基线。
            if (lastCenterReady && Vector3.Distance(lastCenter, ch.Center) > 60f)
                lastCenterReady = false;

            // The step after a baseline reset only records position, so the outward-speed test
            // never uses a stale position.
            if (!lastCenterReady)
            {
                lastCenter = ch.Center;
                lastCenterReady = true;
                return;
            }

            Vector3 total = Vector3.zero;
            Vector3 hardForce = Vector3.zero;
            float maxGap = 0f;
            int partners = 0;

            // Adds a tug for every pair this player is in; the largest gap decides whether the
            // drag ramp keeps growing.
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                Character a = pairBuf[i], b = pairBuf[i + 1];
                Character other = a == ch ? b : b == ch ? a : null;
                if (other == null || other == ch) continue;

                ++partners;

                float gap;
                total += TugPair(other, out gap);
                if (gap > maxGap) maxGap = gap;

                // 硬性拉回：超过 MaxDistance × HardLimitScale 且还在往外跑时，加一股往回的力。
                if (Plugin.HardTether != null && Plugin.HardTether.Value)
                {
                    float dist = Vector3.Distance(ch.Center, other.Center);
                    float hardCap = (Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f)
                        * (Plugin.HardLimitScale != null ? Mathf.Max(0.2f, Plugin.HardLimitScale.Value) : 1f);
                    if (dist > hardCap && lastCenterReady)
                    {
                        Vector3 toward = ch.Center - other.Center;
                        if (toward.sqrMagnitude > 0.01f)
                        {
                            toward.Normalize();
                            // Fires only while this player moves away from the partner faster than
                            // 0.4 m/s, so standing still beyond the limit adds no hard force.
                            if (Vector3.Dot((ch.Center - lastCenter) / Mathf.Max(0.0001f, Time.fixedDeltaTime), toward) > 0.4f)
                            {
                                float over = dist - hardCap;
                                float hForce = Plugin.HardPullForce != null ? Plugin.HardPullForce.Value : 520f;
                                // The force grows from 1× to 4× as the overshoot goes from 0 to 8
                                // m; for example, 4 m over gives 520 × 2.5 = 1300.
                                hardForce += (other.Center - ch.Center).normalized * (hForce * (1f + Mathf.Clamp01(over / 8f) * 3f));

                                // hardWarned is cleared again below whenever a hard force is
                                // applied, so repeats are limited by the 6 s gap from
                                // hardWarnedAt.
                                if (!hardWarned && Time.time - hardWarnedAt > 6f)
                                {
                                    hardWarned = true;
                                    hardWarnedAt = Time.time;
                                    FateNotify("命运锁链绷到底了 —— 跑不出 " + hardCap.ToString("F0") + " 米");
                                }
                            }
                        }
                    }
                }
            }

            // 每个物理步都在读过之后记下位置：下一步的传送判定和「还在往外跑」都拿它当上一步。
            lastCenter = ch.Center;

            // 没有成对的链时，退回到最近的队友。
            if (partners == 0 && nearest != null)
            {
                float gap;
                total += TugPair(nearest, out gap);
                if (gap > maxGap) maxGap = gap;
            }

            // dragAccum measures how long this player has been out-running a partner. It feeds the
            // ramp in TugPair and resets as soon as no gap is positive.
            if (maxGap > 0f) dragAccum += Time.fixedDeltaTime;
            else dragAccum = 0f;

            float verticalScale = Plugin.VerticalPullScale != null ? Mathf.Clamp01(Plugin.VerticalPullScale.Value) : 0.35f;
            // Only the tug's vertical part is scaled, by 0.35 by default; the hard-tether force is
            // added afterward at full strength.
            total.y *= verticalScale;
            if (hardForce.sqrMagnitude > 0.0001f) { total += hardForce; hardWarned = false; }

            if (total.sqrMagnitude <= 0.0001f) return;

            // Called directly as a method on the local character, not sent as an RPC.
            ch.RPCA_AddForceAtPosition(total, ch.Center, 8f);
        }

        private void Deactivate()
        {
            // Clearing sharePrimed makes the next active frame take fresh team-maximum baselines.
            ResetPenalty();
            sharePrimed = false;
            active = false;
        }

        private void ResetPenalty()
        {
            graceTimer = 0f;
            poisonAccum = 0f;
        }

        void Draw()
        {
            // Only the local player's controller draws; other controllers keep their links hidden.
            if (!ch.IsLocal)
            {
                Hide();
                return;
            }
            diagDrawEnter++;

            // The segment check runs before BuildPairs so a new seed and avoid list affect this
            // frame's pairs.
            CheckCampfireAdvance();
            BuildPairs();

            bool requireAim = Plugin.PullAimRequired == null || Plugin.PullAimRequired.Value;
            bool aimHighlight = Plugin.AimHighlight == null || Plugin.AimHighlight.Value;
            // PickAimedPartner reads links whose ends and points were set by the previous frame's
            // DrawOne calls.
            aimHint = requireAim && aimHighlight ? PickAimedPartner() : null;

            // The pool only grows; extra links are hidden below.
            int neededLinks = pairBuf.Count / 2;
            while (links.Count < neededLinks) links.Add(new ChainLink());

            for (int i = neededLinks; i < links.Count; i++) HideLink(links[i]);

            bool usePhysics = Plugin.ChainPhysics == null || Plugin.ChainPhysics.Value;
            for (int i = 0; i < neededLinks; i++)
                DrawOne(links[i], pairBuf[i * 2], pairBuf[i * 2 + 1], usePhysics);
            diagDrawDone++;
        }

        /// <summary>
        /// 用 MapHandler.CurrentSegmentNumber 检查段号：换段（点篝火）时记下当前配对作为要避开的组合，
        /// 并用段号生成新的洗牌种子。
        /// </summary>
        void CheckCampfireAdvance()
        {
            // Runs only while in a room.
            if (Plugin.CampfireShuffle == null || !Plugin.CampfireShuffle.Value) return;
            if (!PhotonNetwork.InRoom) return;

            if (!segmentPropTried)
            {
                segmentPropTried = true;
                // Tries the assembly-qualified name first, then each loaded assembly; the result
                // goes into static fields shared by all controllers.
                Type t = Type.GetType("MapHandler, Assembly-CSharp");
                if (t == null)
                {
                    Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < asms.Length && t == null; i++)
                    {
                        try { t = asms[i].GetType("MapHandler", false); } catch { }
                    }
                }
                if (t != null)
                    segmentProp = t.GetProperty("CurrentSegmentNumber", BindingFlags.Static | BindingFlags.Public);
            }
            if (segmentProp == null) return;

            object cur;
            // A getter that throws clears segmentProp, which turns the check off for the rest of
            // the run.
            try { cur = segmentProp.GetValue(null, null); }
            catch { segmentProp = null; return; }
            if (cur == null) return;

            // 第一次只记下段号。
            if (!segmentKnown)
            {
                segmentKnown = true;
                lastSegment = cur;
                return;
            }
            // Equals compares the boxed values, so an unchanged segment number does nothing.
            if (cur.Equals(lastSegment)) return;

            lastSegment = cur;

            avoidBuf.Clear();
            // The pairs at the moment of change become the avoid list for the whole new segment.
            for (int i = 0; i < pairBuf.Count; i++) avoidBuf.Add(pairBuf[i]);

            // Masking off the sign bit gives a non-negative seed; zero is bumped to 1 because zero
            // means no shuffle in BuildRingOrder.
            shuffleSeed = cur.GetHashCode() & 0x7FFFFFFF;
            if (shuffleSeed == 0) shuffleSeed = 1;
            FateNotify("命运锁链顺序重排 —— 这一段路重新连过了");
        }

        // 上一帧 x、y 是否连在一起。
        private bool WasPaired(Character x, Character y)
        {
            // Order-insensitive check against the pairs from the previous BuildPairs call.
            for (int i = 0; i + 1 < lastPairsBuf.Count; i += 2)
            {
                if ((lastPairsBuf[i] == x && lastPairsBuf[i + 1] == y) ||
                    (lastPairsBuf[i] == y && lastPairsBuf[i + 1] == x))
                    return true;
            }
            return false;
        }

        /// <summary>x、y 是否在换段时记下的要避开的组合里。</summary>
        private bool Avoids(Character x, Character y)
        {
            for (int i = 0; i + 1 < avoidBuf.Count; i += 2)
            {
                if ((avoidBuf[i] == x && avoidBuf[i + 1] == y) ||
                    (avoidBuf[i] == y && avoidBuf[i + 1] == x))
                    return true;
            }
            return false;
        }

        void BuildPairs()
        {
            // Copies the previous pairs for WasPaired before pairBuf is cleared.
            lastPairsBuf.Clear();
            for (int i = 0; i < pairBuf.Count; i++) { lastPairsBuf.Add(pairBuf[i]); }

            pairBuf.Clear();

            bool me = false;
            for (int i = 0; i < players.Count; i++)
                if (players[i] == ch) { me = true; break; }
            // No links are built when this character is not among the collected players.
            if (!me) return;

            FateChainTopology top = Plugin.ChainTopology != null ? Plugin.ChainTopology.Value : FateChainTopology.Ring;

            if (top == FateChainTopology.AllPairs)
            {
                // 两两全连，最多 MaxChainCount 条。
                for (int i = 0; i < players.Count && pairBuf.Count < MaxChainCount * 2; i++)
                    for (int j = i + 1; j < players.Count && pairBuf.Count < MaxChainCount * 2; j++)
                    {
                        // Example: 6 players give 15 links, while 7 would give 21 and are cut at
                        // 16, dropping the later pairs.
                        pairBuf.Add(players[i]); pairBuf.Add(players[j]);
                    }
                return;
            }

            if (top == FateChainTopology.NearestWeb)
            {
                // 每个人连向离自己最近的那个，形成一张网。
                for (int i = 0; i < players.Count && pairBuf.Count < MaxChainCount * 2; i++)
                {
                    // near is the plain nearest; newcomer is the nearest player outside the avoid
                    // snapshot, searched only when that snapshot is not empty.
                    int near = -1;
                    float nd = float.MaxValue;
                    // 不在避开名单里的最近一人
                    int newcomer = -1;
                    float nnd = float.MaxValue;
                    for (int j = 0; j < players.Count; j++)
                    {
                        if (j == i) continue;
                        float d = Vector3.Distance(players[i].Center, players[j].Center);
                        if (d < nd) { nd = d; near = j; }
                        if (avoidBuf.Count > 0 && !Avoids(players[i], players[j]) && d < nnd)
                        { nnd = d; newcomer = j; }
                    }
                    // 上一帧连过的人只要不比最近的远 15% 就保留，避免来回跳。
                    int recorded = -1;
                    for (int j = 0; j < players.Count; j++)
                    {
                        if (j == i || j == near) continue;
                        if (WasPaired(players[i], players[j])) { recorded = j; break; }
                    }
                    // A partner from last frame replaces the nearest if it is less than 15%
                    // farther; a nearest at 10 m keeps an old partner up to 11.5 m away.
                    if (recorded >= 0 && Vector3.Distance(players[i].Center, players[recorded].Center) < nd * 1.15f)
                        near = recorded;
                    // After a segment change, the nearest non-avoided player overrides both
                    // choices, so links from the previous segment give way where another player is
                    // available.
                    if (newcomer >= 0) near = newcomer;
                    if (near < 0) continue;

                    // Ordering the two indices lets PairExists catch a mutual-nearest pair that
                    // would otherwise be added twice.
                    int a = i < near ? i : near, b = i < near ? near : i;
                    if (!PairExists(a, b))
                    {
                        pairBuf.Add(players[a]); pairBuf.Add(players[b]);
                    }
                }
                return;
            }

            BuildRingOrder();

            int count = ringOrder.Count;
            for (int k = 0; k < count && pairBuf.Count < MaxChainCount * 2; k++)
            {
                Character x = ringOrder[k];
                // The modulo closes the ring: order A, B, C, D gives A–B, B–C, C–D and D–A.
                Character y = ringOrder[(k + 1) % count];

                pairBuf.Add(x);
                pairBuf.Add(y);
            }
        }

        private bool PairExists(int a, int b)
        {
            for (int i = 0; i + 1 < pairBuf.Count; i += 2)
            {
                // Each pair is mapped back to indices in players with IndexOf, so the check costs
                // a list search per stored pair.
                int x = players.IndexOf(pairBuf[i]);
                int y = players.IndexOf(pairBuf[i + 1]);
                if ((x == a && y == b) || (x == b && y == a)) return true;
            }
            return false;
        }

        /// <summary>
        /// 环的顺序：洗过牌时按位置排序后随机交换相邻两人；否则从实例 ID 最小的人开始，每次接最近的人。
        /// </summary>
        void BuildRingOrder()
        {
            ringOrder.Clear();

            int n = players.Count;
            if (n == 0) return;

            if (shuffleSeed != 0)
            {
                for (int i = 0; i < n; i++) ringOrder.Add(players[i]);
                // Sorts by x, falling back to z when the x values are within 1 mm, so the base
                // order comes from current positions.
                ringOrder.Sort((p, q) => Mathf.Abs(p.Center.x - q.Center.x) > 0.001f
                    ? p.Center.x.CompareTo(q.Center.x) : p.Center.z.CompareTo(q.Center.z));

                // A fixed seed gives the same swap pattern every frame, so the ring changes only
                // when the sorted order changes.
                System.Random rng = new System.Random(shuffleSeed);
                    // 相邻两人以 0.65 的概率交换。
                for (int i = 0; i + 1 < n; i++)
                {
                    if (rng.NextDouble() < 0.65)
                    {
                        Character tmp = ringOrder[i];
                        ringOrder[i] = ringOrder[i + 1];
                        ringOrder[i + 1] = tmp;
                    }
                }
                return;
            }

            // 起点：实例 ID 最小的那个。
            int first = 0;
            // Starting from the lowest instance ID makes the start independent of list order.
            for (int i = 1; i < n; i++)
            {
                if (players[i].GetInstanceID() < players[first].GetInstanceID())
                    first = i;
            }

            if (ringUsed.Length < n) ringUsed = new bool[n];
            for (int i = 0; i < n; i++) ringUsed[i] = false;

            int current = first;
            for (int step = 0; step < n; step++)
            {
                ringOrder.Add(players[current]);
                ringUsed[current] = true;

                // This local hides the nearest field inside the loop.
                int nearest = -1;
                float best = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (ringUsed[i]) continue;
                    float d = Vector3.Distance(players[current].Center, players[i].Center);
                    if (d < best) { best = d; nearest = i; }
                }

                if (nearest < 0) break;
                current = nearest;
            }
        }

        void DrawOne(ChainLink L, Character a, Character b, bool usePhysics)
        {
            Vector3 posA = a.Center;
            Vector3 posB = b.Center;

            EnsureLine(L);

            // 端点换人时把物理链重置到新的两人之间
            if (L.chain != null)
            {
                if (L.lastA != a || L.lastB != b)
                    L.chain.Reset(posA, posB);
            }
            L.lastA = a;
            L.lastB = b;

            // 不用物理时只画一条直线。
            if (!usePhysics)
            {
                L.a = a;
                L.b = b;
                L.line.enabled = true;
                L.line.positionCount = 2;
                // Only the start is trimmed near the camera, by at most half the segment length.
                Vector3 visStart = NearCameraTrim(posA, posB, Vector3.Distance(posA, posB) * 0.5f);
                L.line.SetPosition(0, visStart);
                L.line.SetPosition(1, posB);
                if (L.linkRend != null) L.linkRend.enabled = false;
                ApplyChainColor(L, posA, posB, a == ch || b == ch, aimHint != null && (a == aimHint || b == aimHint));
                return;
            }

            if (L.chain == null)
            {
                // The physics chain is created the first time physics drawing needs it; in this
                // class later config changes do not rebuild it.
                int maxPt = Plugin.ChainMaxPoints != null ? Plugin.ChainMaxPoints.Value : 56;
                L.chain = new PhysicsChain(
                    Plugin.ChainSpacing != null ? Plugin.ChainSpacing.Value : 0.55f,
                    Plugin.ChainThickness != null ? Plugin.ChainThickness.Value : 0.15f,
                    Mathf.Max(maxPt, ChainPointHardCap), 
                    Plugin.ChainSlack != null ? Plugin.ChainSlack.Value : 0.01f,
                    0.65f, 0.15f,
                    Plugin.ChainMaxSag != null ? Plugin.ChainMaxSag.Value : 0.6f);
            }

            // When the link endpoints change, reset the physics chain between the new pair.
            if (L.a != a || L.b != b)
            {
                L.chain.Reset(posA, posB);
                L.a = a;
                L.b = b;
            }

            // 和自己无关的链隔几帧才模拟一次，步长相应放大。
            int stepStride = (a == ch || b == ch) ? 1
                : (Plugin.FarChainInterval != null ? Mathf.Clamp(Plugin.FarChainInterval.Value, 1, 10) : 3);
            // Adding the link's hash code spreads far chains over different frames. Each step then
            // covers stride frames of time; for example, 3 frames at 60 fps is 0.05 s.
            if (stepStride <= 1 || ((Time.frameCount + L.GetHashCode()) % stepStride == 0))
                L.chain.Step(posA, posB, Time.deltaTime * stepStride);
            Vector3[] pt = L.chain.Points;
            int start = 0;
            int end = pt.Length - 1;

            // 两端离相机太近的点不画，避免链条挡住镜头。
            float nearClear = Plugin.ChainHideRadius != null ? Plugin.ChainHideRadius.Value : 0.85f;
            if (nearClear > 0f)
            {
                // Both trims stop one point short of meeting, so at least two points remain.
                Vector3 cam = CameraPosition();
                while (start < end - 1 && Vector3.Distance(pt[start], cam) <= nearClear) start++;
                while (end > start + 1 && Vector3.Distance(pt[end], cam) <= nearClear) end--;
            }

            int visCount = end - start + 1;

            if (visCount < 2)
            {
                HideLink(L);
                return;
            }

            // 实心链环开着时用网格，否则用 LineRenderer。
            bool useMesh = (Plugin.SolidChainLinks == null || Plugin.SolidChainLinks.Value)
                        && L.linkRend != null && L.linkMat != null;

            L.line.enabled = !useMesh;
            if (!useMesh)
            {
                L.line.positionCount = visCount;
                for (int i = 0; i < visCount; i++) L.line.SetPosition(i, pt[start + i]);
            }
            else
            {
                // 网格每 stride 帧重建一次。
                int stride = Plugin.MeshInterval != null ? Mathf.Clamp(Plugin.MeshInterval.Value, 1, 6) : 2;
                // The countdown slot is the link's index in links; the default stride 2 rebuilds
                // every other frame and keeps the previous mesh in between.
                int idx = links.IndexOf(L);
                if (idx >= 0 && idx < meshCd.Length)
                {
                    if (meshCd[idx] <= 0) { BuildLinkMesh(L, pt, start, end); meshCd[idx] = stride - 1; }
                    else meshCd[idx]--;
                }
                else BuildLinkMesh(L, pt, start, end);
            }

            ApplyChainColor(L, posA, posB, a == ch || b == ch, aimHint != null && (a == aimHint || b == aimHint));
        }

        // 起点离相机太近时往终点方向收一点。
        Vector3 NearCameraTrim(Vector3 from, Vector3 to, float maxAdvance)
        {
            float radius = Plugin.ChainHideRadius != null ? Plugin.ChainHideRadius.Value : 0.85f;
            if (radius <= 0f) return from;
            Vector3 cam = CameraPosition();
            if (Vector3.Distance(from, cam) > radius) return from;
            float advance = Mathf.Min(radius, Mathf.Max(0f, maxAdvance));
            return Vector3.MoveTowards(from, to, advance);
        }

        /// <summary>
        /// 相机位置；没有相机时用角色中心往上 0.6 米。
        /// </summary>
        Vector3 CameraPosition()
        {
            // Caches Camera.main, or failing that the first enabled camera, once one is found.
            if (cam == null)
            { 
                cam = Camera.main;
                if (cam == null)
                {
                    Camera[] all = Camera.allCameras;
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].enabled) { cam = all[i]; break; }
                }
            }
            if (cam != null)
                return cam.transform.position;
            return ch.Center + Vector3.up * 0.6f;
        }

        /// <summary>
        /// 链条颜色：按绷紧度从基础色过渡到橙红色，准星对准时提亮。
        /// </summary>
        void ApplyChainColor(ChainLink L, Vector3 a, Vector3 b, bool involvesMe, bool aimed)
        {
            float taut = Tautness(a, b);
            // Colour reaches full orange-red at tautness 0.85, so 0.425 is halfway.
            Color c = Color.Lerp(
                Plugin.ChainBaseColor(),
                new Color(1f, 0.25f, 0.08f),
                Mathf.Clamp01(taut / 0.85f));
            // Aimed links are blended 38% toward a pale cream.
            if (aimed) c = Color.Lerp(c, new Color(1f, 0.96f, 0.82f), 0.38f);

            L.line.startColor = c;
            L.line.endColor = c;

            if (L.linkMat != null)
            {
                // Sets both the URP and the built-in colour property, whichever the material's
                // shader has.
                if (L.linkMat.HasProperty("_BaseColor")) L.linkMat.SetColor("_BaseColor", c);
                if (L.linkMat.HasProperty("_Color")) L.linkMat.SetColor("_Color", c);
            }

            if (involvesMe && Plugin.ChainTautFeedback != null && Plugin.ChainTautFeedback.Value)
                CheckTautNotify(taut);
        }

        void EnsureLine(ChainLink L)
        {
            if (L.line == null)
            {
                // Line objects are children of the character and so go away with it; positions are
                // in world space, so the parent's transform does not shift them.
                GameObject go = new GameObject("FateChainLine_" + ch.GetInstanceID() + "_" + links.IndexOf(L));
                go.transform.SetParent(ch.transform, false);

                L.line = go.AddComponent<LineRenderer>();
                L.line.useWorldSpace = true;
                L.line.positionCount = 2;
                L.line.numCapVertices = 4;
                L.line.numCornerVertices = 4;

                L.line.textureMode = (Plugin.ChainLinkTexture == null || Plugin.ChainLinkTexture.Value)
                    ? LineTextureMode.Tile
                    : LineTextureMode.Stretch;

                L.line.widthMultiplier = Plugin.ChainWidth != null ? Plugin.ChainWidth.Value : 0.13f;

                Shader shader = Shader.Find("Sprites/Default");
                Material lineMat = shader != null ? new Material(shader) : null;
                if (lineMat != null)
                {
                    if (Plugin.ChainLinkTexture == null || Plugin.ChainLinkTexture.Value)
                    {
                        // In Tile mode the texture repeats along the length, and the y scale is
                        // floored at 0.02.
                        float scale = Plugin.ChainTextureScale != null ? Plugin.ChainTextureScale.Value : 0.50f;
                        lineMat.mainTexture = ChainLinkTexture();
                        lineMat.mainTextureScale = new Vector2(1f, Mathf.Max(0.02f, scale));
                    }
                    L.line.material = lineMat;
                }
                L.line.shadowCastingMode = ShadowCastingMode.Off;
                L.line.receiveShadows = false;
            }

            EnsureLinkMesh(L);
        }

        void EnsureLinkMesh(ChainLink L)
        {
            if (L.linkRend != null) return;

            // Left unparented at the origin with identity rotation and unit scale, because
            // BuildLinkMesh writes world-space vertices.
            GameObject go = new GameObject("FateChainLinks_" + ch.GetInstanceID() + "_" + links.IndexOf(L));
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.transform.localScale = Vector3.one;

            L.linkFilter = go.AddComponent<MeshFilter>();
            L.linkRend = go.AddComponent<MeshRenderer>();
            L.linkMesh = new Mesh { name = "FateBound_ChainLinks" };
            L.linkMesh.MarkDynamic();
            L.linkFilter.sharedMesh = L.linkMesh;

            L.linkMat = CreateLinkMaterial();
            L.linkRend.sharedMaterial = L.linkMat;

            L.linkRend.shadowCastingMode = ShadowCastingMode.Off;
            L.linkRend.receiveShadows = false;
            // Stays hidden until BuildLinkMesh produces triangles.
            L.linkRend.enabled = false;
        }

        void OnGUI()
        {
            // The label is drawn on every GUI pass, whatever the panel setting.
            DrawSignature();
            if (Plugin.SelfCheckPanel == null || !Plugin.SelfCheckPanel.Value) return;
            if (ch == null || !ch.IsLocal) return;

            try
            {
                float now = Time.realtimeSinceStartup;
                if (selfCheckText == null || now - selfCheckAt > 0.1f)   // 10Hz 刷新
                {
                    selfCheckText = BuildSelfCheckText();
                    selfCheckAt = now;
                }
                if (selfCheckText == null || selfCheckText.Length == 0) return;

                if (selfCheckStyle == null)
                {
                    selfCheckStyle = new GUIStyle(GUI.skin.label);
                    selfCheckStyle.fontSize = 13;
                    selfCheckStyle.wordWrap = false;
                    selfCheckStyle.richText = false;
                    selfCheckStyle.normal.textColor = Color.white;

                    selfCheckTitle = new GUIStyle(selfCheckStyle);
                    selfCheckTitle.fontSize = 15;
                    selfCheckTitle.fontStyle = FontStyle.Bold;
                }

                GUI.Box(new Rect(10, 30, 660, 430), "");
                GUI.Label(new Rect(20, 36, 640, 24), "命运绑定 v0.4.6 自检／诊断　（F10 关闭）", selfCheckTitle);
                GUI.Label(new Rect(20, 62, 640, 392), selfCheckText, selfCheckStyle);
            }
            catch { }
        }
        /// <summary>
        /// 屏幕左上角的小标题，方便截图 / 录屏时认出来。
        /// </summary>
        void DrawSignature()
        {
            try
            {
                if (sigStyle == null)
                {
                    sigStyle = new GUIStyle(GUI.skin.label);
                    sigStyle.fontSize = 14;
                    sigStyle.fontStyle = FontStyle.Bold;
                    sigStyle.alignment = TextAnchor.UpperLeft;
                    sigStyle.richText = false;
                }

                Rect r = new Rect(8f, 4f, 240f, 22f);
                Color prev = GUI.color;
                // A dark copy one pixel down and right acts as a drop shadow under the label.
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), "QMVRZ", sigStyle);
                GUI.color = new Color(1f, 1f, 1f, 0.62f);
                GUI.Label(r, "QMVRZ", sigStyle);
                GUI.color = prev;
            }
            catch { }
        }

        /// <summary>
        /// 自检面板的文本：采集情况、链条状态，以及拉人的每个条件过没过。
        /// </summary>
        string BuildSelfCheckText()
        {
            // Built from live state on each call; the diagnostics section reuses the text DiagTick
            // last produced.
            StringBuilder sb = new StringBuilder();

            bool held = false;
            try { held = Plugin.PullKey != null && SafeInput.GetKey(Plugin.PullKey.Value); }
            catch { }

            sb.AppendLine("按键通道：" + SafeInput.Status + "　右键：" + (held ? "已按下" : "未按") + "　F9：" + (Plugin.Enabled != null && Plugin.Enabled.Value ? "开" : "关"));
            sb.AppendLine("本机生效：" + (active ? "是" : "否") + "　大厅：" + (ch.inAirport ? "是(大厅内不生效)" : "否") + "　可连角色：" + players.Count + " 人");
            sb.AppendLine("链条开关：" + (Plugin.DrawChain != null && Plugin.DrawChain.Value ? "开" : "关") + "　物理链条：" + (Plugin.ChainPhysics != null && Plugin.ChainPhysics.Value ? "开" : "关") + "　拓扑：" + (Plugin.ChainTopology != null ? Plugin.ChainTopology.Value.ToString() : "-"));
            sb.AppendLine("本帧画面里的链：" + (pairBuf.Count / 2) + " 条　我的链对象：" + (nearest != null ? nearestDist.ToString("F1") + " 米" : "无"));
            sb.AppendLine("采集明细：游戏内角色 " + lastRawCount + " 个 → 剔掉 机器人" + lastBotCount + " / 灵魂" + lastGhostCount + " / 未激活" + lastInactiveCount + " → 可连 " + players.Count + " 人　宽松采集：" + (Plugin.LooseCollect != null && Plugin.LooseCollect.Value ? "开" : "关"));
            if (players.Count < 2)
            {
                sb.AppendLine("→ 少于 2 人：锁链整体不生效（含大厅）。这是设计如此。");
                if (lastRawCount >= 2) sb.AppendLine("  注意：游戏里明明有 " + lastRawCount + " 个角色，却被剔到只剩 " + players.Count + " 个 —— 把「宽松采集队友」打开就能绕过剔除。");
            }

            string aimText = aimHint != null ? "已对准(" + Name(aimHint) + ")" : "没指着链";
            sb.AppendLine("拉人开关：" + (Plugin.EnablePull != null && Plugin.EnablePull.Value ? "开" : "关") + "　拉人键：" + (Plugin.PullKey != null ? Plugin.PullKey.Value.ToString() : "-") + "　对准：" + aimText);
            if (aimHint != null && ch != null)
            {
                float drop = ch.Center.y - aimHint.Center.y;
                float needDrop = Plugin.PullMinDrop != null ? Plugin.PullMinDrop.Value : 1.2f;
                float dist = Vector3.Distance(ch.Center, aimHint.Center);
                float limit = Plugin.PullMaxDistance != null ? Plugin.PullMaxDistance.Value : 18f;
                float stam = ch.GetTotalStamina();
                float need = Plugin.PullMinStamina != null ? Plugin.PullMinStamina.Value : 8f;
                sb.AppendLine("  高度差 " + drop.ToString("F1") + " / 需 " + needDrop.ToString("F1") + " 米" + (drop >= needDrop ? " 过" : " 没过(他得比你低)"));
                sb.AppendLine("  距离 " + dist.ToString("F1") + " / 上限 " + limit.ToString("F0") + " 米" + (dist <= limit ? " 过" : " 没过"));
                sb.AppendLine("  体力 " + stam.ToString("F0") + " / 门槛 " + need.ToString("F0") + (stam > need ? " 过" : " 没过"));
            }
            else sb.AppendLine("  按住右键并把准星对着某条链，这里就会逐项报出过没过。");

            float hardLimit = (Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 30f)
                * (Plugin.HardLimitScale != null ? Plugin.HardLimitScale.Value : 1f);
            sb.AppendLine("硬性拉回：" + (Plugin.HardTether != null && Plugin.HardTether.Value ? "开" : "关")
                + "　硬限 " + hardLimit.ToString("F0") + " 米"
                + "　最近距离 " + (nearest != null ? nearestDist.ToString("F1") + " 米" : "-"));

            sb.AppendLine("⑤ 诊断（每 2 秒刷新，专门查「链条定格」）");
            sb.AppendLine(diagPanelText);
            sb.AppendLine("判读：更新在涨、进绘制/绘制完成不涨 = 绘制那一步被异常或提前 return 掐掉了；");
            sb.AppendLine("　　　三者都在涨但链端点坐标不变 = 链条挂在了不动的角色上（配错人）。");
            sb.AppendLine("调试读数文件：BepInEx\\fatebound-debug.txt　诊断：BepInEx\\fatebound-diag.txt");
            return sb.ToString();
        }

        /// <summary>诊断用的角色名：「队友 #actor 号」。</summary>
        static string Name(Character c)
        {
            try
            {
                // Uses the Photon owner actor number; any failure returns the plain label.
                if (c != null && c.photonView != null) return "队友 #" + c.photonView.OwnerActorNr;
            }
            catch { }
            return "队友";
        }

        /// <summary>坐标保留一位小数。</summary>
        static string P3(Vector3 v)
        {
            return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + "," + v.z.ToString("F1") + ")";
        }

        /// <summary>异常堆栈的第一行，最多 160 字。</summary>
        static string FirstStackLine(Exception e)
        {
            try
            {
                string st = e.StackTrace;
                if (string.IsNullOrEmpty(st)) return "-";
                // Keeps the text up to the first newline, trimmed, at most 160 characters.
                int nl = st.IndexOf('\n');
                string line = (nl > 0 ? st.Substring(0, nl) : st).Trim();
                return line.Length > 160 ? line.Substring(0, 160) : line;
            }
            catch { return "-"; }
        }

        /// <summary>每 2 秒汇总一次诊断：写到面板、每 3 次写一次日志，并追加到 BepInEx/fatebound-diag.txt。</summary>
        void DiagTick()
        {
            try
            {
                // Unscaled time keeps the 2 s window running even when the time scale is zero.
                diagT += Time.unscaledDeltaTime;
                if (diagT < 2f) return;
                diagT = 0f;

                StringBuilder s = new StringBuilder();
                s.Append("【诊断 " + DateTime.Now.ToString("HH:mm:ss") + "】每 2 秒：更新 " + diagUpd
                    + " 帧 / 进绘制 " + diagDrawEnter + " / 绘制完成 " + diagDrawDone + " / 网格重建 " + diagMeshBuilds);
                // The window counters start again from zero.
                diagUpd = diagDrawEnter = diagDrawDone = diagMeshBuilds = 0;

                s.Append("\n采集 " + players.Count + " 人（原始 " + lastRawCount
                    + "，剔掉 未激活 " + lastInactiveCount + " / 灵魂 " + lastGhostCount + " / 机器人 " + lastBotCount + "）"
                    + "本帧链 " + (pairBuf.Count / 2) + " 条");

                for (int i = 0; i + 1 < pairBuf.Count; i += 2)
                {
                    Character A = pairBuf[i], B = pairBuf[i + 1];
                    s.Append("\n链" + (i / 2) + "：");
                    if (A == null || B == null) { s.Append("端点空引用"); continue; }

                    Vector3 pa = A.Center, pb = B.Center;
                    s.Append((A == ch ? "我" : Name(A)) + P3(pa) + " ↔ " + (B == ch ? "我" : Name(B)) + P3(pb));

                    int li = i / 2;
                    // Pairs whose link slot does not exist yet show only their endpoints.
                    if (li >= links.Count || links[li] == null) continue;
                    ChainLink LK = links[li];

                    // 物理链首尾两点的实际位置
                    string renderDesc = "无解";
                    if (LK.chain != null)
                    {
                        Vector3[] pts = LK.chain.Points;
                        if (pts != null && pts.Length >= 2)
                            renderDesc = P3(pts[0]) + "→" + P3(pts[pts.Length - 1]);
                    }
                    string vis = LK.linkRend != null && LK.linkRend.enabled ? "环" : (LK.line != null && LK.line.enabled ? "线" : "没画");
                    s.Append("　渲染 " + renderDesc + "　显示=" + vis);
                }

                s.Append("\n最近异常：" + diagLastError + "　异常帧累计 " + diagErrCount);
                diagPanelText = s.ToString();

                diagConsoleSkip++;
                // Every third window, about every 6 s, goes to the log.
                if (diagConsoleSkip >= 3)
                {
                    diagConsoleSkip = 0;
                    Plugin.LogLine(diagPanelText);
                }

                try
                {
                    string dir = null;
                    try { dir = BepInEx.Paths.BepInExRootPath; } catch { }
                    if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx");
                    System.IO.Directory.CreateDirectory(dir);
                    // Every window is appended to the file, separated by a blank line.
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "fatebound-diag.txt"),
                        diagPanelText + Environment.NewLine + Environment.NewLine);
                }
                catch { }
            }
            catch { }
        }

        void Hide()
        {
            for (int i = 0; i < links.Count; i++) HideLink(links[i]);
        }

        void HideLink(ChainLink L)
        {
            if (L.line != null) L.line.enabled = false;
            if (L.linkRend != null) L.linkRend.enabled = false;
            // Clearing a and b makes DrawOne treat the next use as a new pair and reset its
            // physics chain.
            L.a = null;
            L.b = null;
        }

        /// <summary>
        /// 程序生成的 64×64 链环贴图。
        /// </summary>
        static Texture2D ChainLinkTexture()
        {
            if (chainLinkTex != null) return chainLinkTex;

            int W = 64, H = 64;
            Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.name = "FateBound_ChainLink";

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Samples at pixel centres.
                    float u = (x + 0.5f) / W;
                    float v = (y + 0.5f) / H;

                    // 椭圆环
                    float nu = (u - 0.5f) / 0.46f, nv = (v - 0.5f) / 0.50f;
                    // Distance from an ellipse with UV radii 0.46 and 0.50; alpha falls to zero
                    // 0.34 away from it and is squared for a softer edge.
                    float r = Mathf.Abs(Mathf.Sqrt(nu * nu + nv * nv) - 1f);
                    float ring = Mathf.Clamp01(1f - r / 0.34f); ring *= ring;

                    // cap is a horizontal band peaking on the centre row, giving up to 0.85 alpha
                    // there, and the larger of the two is kept.
                    float cap = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) / 0.50f);
                    ring = Mathf.Max(ring, cap * cap * 0.85f);

                    // 金属明暗
                    float metal = Mathf.Clamp01(0.35f + Mathf.Cos((u - 0.35f) * Mathf.PI) * 0.5f + 0.25f);

                    // RGB brightens with metal, from about 0.62–0.66 up to 0.92–0.96, with the
                    // ring value as alpha.
                    t.SetPixel(x, y, new Color(0.62f + 0.30f * metal, 0.63f + 0.30f * metal, 0.66f + 0.30f * metal, ring));
                }
            }

            t.Apply();
            chainLinkTex = t;
            return t;
        }

        // ---- 实心链环网格 ----

        /// <summary>
        /// 沿 pts[from..to] 按固定间距摆一串圆环，相邻的环转 90 度。
        /// </summary>
        void BuildLinkMesh(ChainLink L, Vector3[] pts, int from, int to)
        {
            diagMeshBuilds++;
            if (L.linkRend == null || L.linkMesh == null) return;

            float d = Plugin.LinkDiameter != null ? Plugin.LinkDiameter.Value : 0.14f;
            float w = Plugin.LinkWire != null ? Plugin.LinkWire.Value : 0.035f;
            d = Mathf.Clamp(d, 0.02f, 0.60f);
            w = Mathf.Clamp(w, 0.005f, d * 0.45f);
            // Ring radius measured to the tube centre; the defaults 0.14 and 0.035 give 0.0525.
            float majorR = d * 0.5f - w * 0.5f;
            if (majorR < 0.005f) { L.linkRend.enabled = false; return; }

            // 可见部分的总长
            float dist = 0f;
            for (int i = from + 1; i <= to; i++) dist += Vector3.Distance(pts[i], pts[i - 1]);
            if (dist < 0.001f) { L.linkRend.enabled = false; return; }
            float pitch = d * LinkPitchScale;
            // Example: 5 m of visible chain at a 0.157 m pitch gives 31 tori, spaced evenly at 5 /
            // 31 ≈ 0.161 m.
            int nLinks = Mathf.Clamp(Mathf.Max(1, Mathf.FloorToInt(dist / pitch)), 1, MaxLinkMeshes);
            float step = dist / nLinks;

            linkVerts.Clear();
            linkNorms.Clear();
            linkTris.Clear();

            int segI = from + 1;
            float spent = 0f;
            float segLen = Vector3.Distance(pts[from], pts[from + 1]);

            for (int a = 0; a < nLinks; a++)
            {
                // 第 a 个环的中心和朝向
                float target = step * (a + 0.5f);
                // Targets only increase, so the segment walk only moves forward.
                while (segI < to && spent + segLen < target)
                {
                    spent += segLen;
                    segI++;
                    segLen = Vector3.Distance(pts[segI], pts[segI - 1]);
                }
                float segT = segLen > 0.0001f ? Mathf.Clamp01((target - spent) / segLen) : 0f;
                Vector3 center = Vector3.Lerp(pts[segI - 1], pts[segI], segT);
                Vector3 tangent = segI < to ? pts[segI] - pts[segI - 1] : pts[to] - pts[to - 1];
                if (tangent.sqrMagnitude < 1e-7f) continue;

                // Odd-numbered tori are rolled 90 degrees so neighbours alternate orientation.
                AppendLinkTorus(center, tangent.normalized, majorR, w * 0.5f, (a & 1) == 1 ? 90f : 0f);
            }

            if (linkTris.Count == 0) { L.linkRend.enabled = false; return; }

            L.linkMesh.Clear();
            L.linkMesh.SetVertices(linkVerts);
            L.linkMesh.SetNormals(linkNorms);
            L.linkMesh.SetTriangles(linkTris, 0);
            L.linkMesh.RecalculateBounds();
            L.linkRend.enabled = true;
        }

        /// <summary>
        /// 在 linkVerts / linkNorms / linkTris 里追加一个圆环（LinkMajorSegs × LinkMinorSegs）。
        /// </summary>
        static void AppendLinkTorus(Vector3 center, Vector3 axis, float major, float minor, float rollDeg)
        {
            // Picks a helper axis that is not nearly parallel to the torus axis, so the cross
            // product is not near zero.
            Vector3 helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 e1 = Vector3.Cross(axis, helper).normalized;
            if (e1.sqrMagnitude < 0.0001f) e1 = Vector3.right;
            Vector3 e2 = Vector3.Cross(axis, e1).normalized;

            // 绕轴转 rollDeg 度
            float ag = rollDeg * Mathf.Deg2Rad;
            float cr = Mathf.Cos(ag), sr = Mathf.Sin(ag);
            Vector3 u1 = e1 * cr + e2 * sr;
            Vector3 u2 = e2 * cr - e1 * sr;

            int baseIdx = linkVerts.Count;

            for (int i = 0; i < LinkMajorSegs; i++)
            {
                float th = 2f * Mathf.PI * i / LinkMajorSegs;
                Vector3 ringDir = u1 * Mathf.Cos(th) + u2 * Mathf.Sin(th);

                for (int j = 0; j < LinkMinorSegs; j++)
                {
                    float ph = 2f * Mathf.PI * j / LinkMinorSegs;
                    float cp = Mathf.Cos(ph), sp = Mathf.Sin(ph);
                    // Each vertex is the centre plus the ring direction times (major + minor cos
                    // φ), plus the axis times minor sin φ, so the torus lies in the plane
                    // perpendicular to the axis.
                    linkVerts.Add(center + ringDir * (major + minor * cp) + axis * (minor * sp));
                    linkNorms.Add(ringDir * cp + axis * sp);
                }
            }

            for (int i = 0; i < LinkMajorSegs; i++)
            {
                // Indices wrap in both directions to close the torus, and each grid cell becomes
                // two triangles.
                int ni = (i + 1) % LinkMajorSegs;
                for (int j = 0; j < LinkMinorSegs; j++)
                {
                    int nj = (j + 1) % LinkMinorSegs;
                    int a = baseIdx + i * LinkMinorSegs + j;
                    int b = baseIdx + i * LinkMinorSegs + nj;
                    int c = baseIdx + ni * LinkMinorSegs + nj;
                    int d = baseIdx + ni * LinkMinorSegs + j;

                    linkTris.Add(a); linkTris.Add(c); linkTris.Add(b);
                    linkTris.Add(a); linkTris.Add(d); linkTris.Add(c);
                }
            }
        }

        /// <summary>
        /// 按顺序尝试几种 shader，用第一个能建出材质的。
        /// </summary>
        static Material CreateLinkMaterial()
        {
            // Tried in order: URP Lit, built-in Standard, Legacy Diffuse, then the sprite shader;
            // the result is null when none is found.
            string[] shaderNames = new string[]
            {
                "Universal Render Pipeline/Lit",
                "Standard",
                "Legacy Shaders/Diffuse",
                "Sprites/Default",
            };

            foreach (string n in shaderNames)
            {
                Shader sh = Shader.Find(n);
                if (sh == null) continue;

                Material m;
                try { m = new Material(sh); }
                catch { continue; }
                return m;
            }
            return null;
        }

        void OnDestroy()
        {
            // Releases what each link created: the physics chain, the line and mesh objects, the
            // mesh and the material. The mesh object is not a child of the character, so it has to
            // be destroyed here explicitly.
            for (int i = 0; i < links.Count; i++)
            {
                ChainLink L = links[i];
                if (L.chain != null) { L.chain.Dispose(); L.chain = null; }

                if (L.line != null && L.line.gameObject != null)
                    Destroy(L.line.gameObject);

                if (L.linkRend != null && L.linkRend.gameObject != null)
                    Destroy(L.linkRend.gameObject);

                if (L.linkMesh != null) Destroy(L.linkMesh);
                if (L.linkMat != null) Destroy(L.linkMat);
                L.linkMesh = null;
                L.linkMat = null;
            }
            links.Clear();
        }

        /// <summary>
        /// Per-pair state reused across frames. DrawOne compares lastA/lastB and a/b separately to
        /// reset the physics chain when the ends change, and HideLink clears only a and b.
        /// </summary>
        private class ChainLink
        {
            public LineRenderer line;
            public Character lastA;
            public Character lastB;
            public PhysicsChain chain;
            public Character a;
            public Character b;
            public MeshFilter linkFilter;
            public MeshRenderer linkRend;
            public Mesh linkMesh;
            public Material linkMat;
        }
    }
}
