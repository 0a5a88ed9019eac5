/*
 * Simulates a rope of points strung between two moving endpoints and keeps it out of world
 * geometry. Step is the per-frame entry point. It rebuilds the arrays through Reset when the
 * needed point count drifts, reseeds from last frame's solved shape, relaxes the link lengths with
 * smoothing and a few gravity passes, and clamps the sag. It then pushes points out of colliders
 * and above ground, measures tension, and eases a separate render array toward the solved points.
 * Only Reset reallocates points, render and scratch, so all three keep one length. A lazily built
 * hidden sphere collider serves penetration tests and is released by Dispose.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FateBound
{
    public enum FateChainTopology { Ring, NearestWeb, AllPairs }

    public enum FateDifficulty { Easy, Normal, Hell, Custom }

    internal sealed class PhysicsChain : IDisposable
    {
        private const int MinIterations = 6;
        private const int IterationsPerLink = 1;
        private const int MaxIterations = 24;
        /// <summary>
        /// Number of collision passes per Step; only the last one also runs the costly
        /// inside-geometry test.
        /// </summary>
        private const int ProjectPasses = 2;
        private const int GravityPasses = 3;
        /// <summary>
        /// Lowered from every interior point in each of the first GravityPasses relaxation
        /// iterations, interleaved with the length and smoothing passes.
        /// </summary>
        private const float GravityDrop = 0.012f;
        private const float Smoothing = 0.35f;
        private const float MoveEpsilon = 0.0005f;
        private const float TensionSmoothing = 0.25f;
        /// <summary>
        /// Stretch excess is multiplied by this to get the raw tension target, which is then eased
        /// by TensionSmoothing.
        /// </summary>
        private const float TensionBaseGain = 600f;
        /// <summary>
        /// Caps the extra rope length so long spans do not hang arbitrarily low; see
        /// TotalLengthFor.
        /// </summary>
        private const float MaxExtraSlack = 0.25f;
        private const float MaxColliderRadius = 0.5f;
        private const float MaxSagCeiling = 2f;
        /// <summary>
        /// Normal ground probe runs from 0.6 above the point to 0.6 below it; the rescue probe runs
        /// from 3 above to 6 below.
        /// </summary>
        private const float GroundProbeUp = 0.6f;
        private const float GroundProbeDown = 0.6f;
        private const float GroundRescueUp = 3f;
        private const float GroundRescueDown = 6f;
        /// <summary>
        /// Hits whose normal has a y component under this are treated as walls, not ground.
        /// </summary>
        private const float GroundNormalMinY = 0.35f;
        private const float InsideProbeLength = 60f;
        private const float RenderSmoothing = 0.45f;
        /// <summary>
        /// Step rebuilds only when the target count differs from the current count by more than
        /// this.
        /// </summary>
        private const int CountHysteresis = 1;
        /// <summary>
        /// Largest distance a single ProjectOut correction may move a point.
        /// </summary>
        private const float MaxExitStep = 2f;
        /// <summary>
        /// If either endpoint jumps farther than this between steps, the remembered shape is
        /// dropped for a straight seed.
        /// </summary>
        private const float ReseedMaxEndpointMove = 3f;
        /// <summary>
        /// Shape memory from the last completed Step, used by SeedWithMemory to continue from the
        /// previous solution.
        /// </summary>
        private Vector3 prevStart, prevEnd;
        private bool hasPrev;
        private int prevCount;

        private readonly float spacing;
        private readonly float radius;
        private readonly int maxPoints;
        private readonly float slack;
        private readonly float maxSag;

        private int count;
        private float tension, pullStart, pullEnd;
        private Collider probe;
        private GameObject probeGo;

        public int Count => count;
        public Vector3[] Points => render;
        public float Tension => tension;
        public float PullAtStart => pullStart;
        public float PullAtEnd => pullEnd;
        /// <summary>
        /// points holds the solved positions and render the eased positions exposed through Points;
        /// scratch is a copy used while resampling points in place.
        /// </summary>
        private Vector3[] scratch = Array.Empty<Vector3>();
        private Vector3[] points = Array.Empty<Vector3>();
        private Vector3[] render = Array.Empty<Vector3>();
        /// <summary>
        /// Fixed buffers for the non-allocating queries; hits beyond a buffer's length are not
        /// returned.
        /// </summary>
        private readonly RaycastHit[] hitBuffer = new RaycastHit[8];
        private readonly RaycastHit[] insideBuffer = new RaycastHit[24];
        private readonly Collider[] overlapBuffer = new Collider[16];
        /// <summary>
        /// Probe rays: the six axes plus two opposite-leaning diagonals.
        /// </summary>
        private static readonly Vector3[] ProbeDirs =
        {
            Vector3.up, Vector3.down, Vector3.left, Vector3.right,
            Vector3.forward, Vector3.back,
            new Vector3( 0.577f,  0.577f,  0.577f).normalized,
            new Vector3( 0.577f, -0.577f, -0.577f).normalized,
        };
        /// <summary>
        /// Every layer except layer 2.
        /// </summary>
        private static readonly int CollisionMask = ~(1 << 2);

        /// <summary>
        /// Inputs are sanitized: for example spacing 0.01 becomes 0.05, radius is held to
        /// 0.02..0.5, and at least 3 points are allowed.
        /// </summary>
        public PhysicsChain(float spacing, float radius, int maxPoints,
            float slack, float friction, float deadZone, float maxSag)
        {
            this.spacing = Mathf.Max(0.05f, spacing);
            this.radius = Mathf.Clamp(radius, 0.02f, MaxColliderRadius);
            this.maxPoints = Mathf.Max(3, maxPoints);
            this.slack = Mathf.Max(0f, slack);
            this.maxSag = Mathf.Clamp(maxSag, 0f, MaxSagCeiling);
        }

        /// <summary>
        /// For example slack 0.1 and distance 4 give extra min(0.4, 0.25) = 0.25 and a total of
        /// 4.25; a very short span still gets at least two spacings of rope.
        /// </summary>
        private float TotalLengthFor(float distance)
        {
            float extra = Mathf.Min(slack * distance, MaxExtraSlack);
            return Mathf.Max(distance + extra, spacing * 2f);
        }

        /// <summary>
        /// With total 4.25 and spacing 0.3: ceil(14.17) = 15, plus 1 gives 16 points, then clamped
        /// to 3..maxPoints.
        /// </summary>
        private int CountFor(float totalLength)
        {
            int n = Mathf.CeilToInt(totalLength / spacing) + 1;
            return Mathf.Clamp(n, 3, maxPoints);
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        private bool HasInvalidPoint()
        {
            for (int i = 0; i < count; i++)
                if (!IsFinite(points[i])) return true;
            return false;
        }

        public void Reset(Vector3 start, Vector3 end)
        {
            Reset(start, end, false);
        }

        /// <summary>
        /// Reallocates the arrays only when the point count changes. With keepShape, the old finite
        /// polyline is resampled onto the new count, its ends moved to start and end. Otherwise,
        /// including a same-size Reset, the rope is laid out straight. Tension and pulls are always
        /// zeroed.
        /// </summary>
        public void Reset(Vector3 start, Vector3 end, bool keepShape)
        {
            float dist = Vector3.Distance(start, end);
            int n = CountFor(TotalLengthFor(dist));

            bool resampled = false;
            if (points.Length != n)
            {
                Vector3[] oldPoints = points;
                int oldCount = count;
                points = new Vector3[n];
                render = new Vector3[n];
                scratch = new Vector3[n];

                // A resample needs at least 3 old points, all finite.
                if (keepShape && oldCount >= 3 && oldPoints.Length >= oldCount)
                {
                    bool invalid = false;
                    for (int i = 0; i < oldCount && !invalid; i++)
                        invalid = !IsFinite(oldPoints[i]);
                    if (!invalid)
                        resampled = ResamplePolyline(oldPoints, oldCount, points, n, start, end);
                }
                if (!resampled)
                {
                    for (int i = 0; i < n; i++)
                        points[i] = Vector3.Lerp(start, end, (float)i / (n - 1));
                }
                for (int i = 0; i < n; i++) render[i] = points[i];
            }

            count = n;
            tension = 0f;
            pullStart = 0f;
            pullEnd = 0f;
            // A kept shape stays the memory the next step starts from.
            hasPrev = resampled;
            prevCount = resampled ? n : 0;
            for (int i = 0; i < count && !resampled; i++)
            {
                points[i] = Vector3.Lerp(start, end, (float)i / (count - 1));
                render[i] = points[i];
            }
        }

        /// <summary>
        /// Arc-length resampling: walks src segments until the cumulative length reaches each
        /// evenly spaced target and lerps within that segment. For example, srcLen 3 and n 4 give
        /// targets 1 and 2. Returns false for fewer than 3 points or near-zero total length; dst
        /// ends are replaced by start and end, not src's ends.
        /// </summary>
        private static bool ResamplePolyline(Vector3[] src, int srcCount, Vector3[] dst,
            int n, Vector3 start, Vector3 end)
        {
            if (srcCount < 3 || n < 3) return false;
            float srcLen = 0f;
            for (int i = 1; i < srcCount; i++) srcLen += Vector3.Distance(src[i], src[i - 1]);
            if (srcLen < 0.0001f) return false;

            dst[0] = start;
            dst[n - 1] = end;
            int seg = 1;
            float segStart = 0f;
            float segLen = Vector3.Distance(src[0], src[1]);
            for (int i = 1; i < n - 1; i++)
            {
                float target = srcLen * ((float)i / (n - 1));
                while (seg < srcCount - 1 && segStart + segLen < target)
                {
                    segStart += segLen;
                    seg++;
                    segLen = Vector3.Distance(src[seg], src[seg - 1]);
                }
                // A zero-length segment takes its start point instead of dividing by zero.
                float t = segLen > 0.0001f ? Mathf.Clamp01((target - segStart) / segLen) : 0f;
                dst[i] = Vector3.Lerp(src[seg - 1], src[seg], t);
            }
            return true;
        }

        private void StraightSeed(Vector3 start, Vector3 end, int n)
        {
            for (int i = 0; i < n; i++)
                points[i] = Vector3.Lerp(start, end, (float)i / (n - 1));
        }

        /// <summary>
        /// Redistributes last step's solved points evenly by arc length and snaps only the ends to
        /// the new endpoints; interior points keep their previous world positions. Falls back to a
        /// straight seed when the Plugin.ChainMemory setting exists and is false, when no matching
        /// memory exists, or when the stored shape is non-finite, degenerate or its endpoints moved
        /// too far.
        /// </summary>
        private void SeedWithMemory(Vector3 start, Vector3 end, int n)
        {
            if (Plugin.ChainMemory != null && !Plugin.ChainMemory.Value)
            {
                StraightSeed(start, end, n);
                return;
            }
            if (!hasPrev || prevCount != n || points.Length != n || scratch.Length != n
                || HasInvalidPoint())
            {
                StraightSeed(start, end, n);
                return;
            }
            // Squared distances are compared, so the threshold is 3 units, checked as 9.
            if ((prevStart - start).sqrMagnitude > ReseedMaxEndpointMove * ReseedMaxEndpointMove
                || (prevEnd - end).sqrMagnitude > ReseedMaxEndpointMove * ReseedMaxEndpointMove)
            {
                StraightSeed(start, end, n);
                return;
            }

            // points is rewritten while being read, so the source shape is copied first.
            for (int i = 0; i < n; i++) scratch[i] = points[i];

            float len = 0f;
            for (int i = 1; i < n; i++) len += Vector3.Distance(scratch[i], scratch[i - 1]);
            if (len < 0.0001f)
            {
                StraightSeed(start, end, n);
                return;
            }

            int seg = 1;
            float segStart = 0f;
            float segLen = Vector3.Distance(scratch[0], scratch[1]);
            for (int i = 1; i < n - 1; i++)
            {
                float target = len * ((float)i / (n - 1));
                while (seg < n - 1 && segStart + segLen < target)
                {
                    segStart += segLen;
                    seg++;
                    segLen = Vector3.Distance(scratch[seg], scratch[seg - 1]);
                }
                float t = segLen > 0.0001f ? Mathf.Clamp01((target - segStart) / segLen) : 0f;
                points[i] = Vector3.Lerp(scratch[seg - 1], scratch[seg], t);
            }
            points[0] = start;
            points[n - 1] = end;
        }

        public void Step(Vector3 start, Vector3 end, float dt)
        {
            // A non-finite endpoint skips the whole step and leaves the previous state untouched.
            if (!IsFinite(start) || !IsFinite(end)) return;
            float distance = Vector3.Distance(start, end);
            float total = TotalLengthFor(distance);
            int n = CountFor(total);

            // With count 16, a target of 17 keeps the arrays and a target of 18 rebuilds them; a
            // broken state rebuilds straight instead of keeping its shape.
            bool brokenState = count < 3 || HasInvalidPoint();
            bool needsRebuild = brokenState
                || (n > count + CountHysteresis)
                || (n < count - CountHysteresis);
            if (needsRebuild) Reset(start, end, keepShape: !brokenState);

            int liveN = count;
            // The current count can differ from the ideal by the hysteresis, so the rest length is
            // stretched to fit, for example 4.25 / 15 = 0.283.
            float segmentLen = total / (liveN - 1);
            SeedWithMemory(start, end, liveN);

            // One iteration per point, held to 6..24.
            int iterations = Mathf.Clamp(liveN, MinIterations, MaxIterations);
            for (int iter = 0; iter < iterations; iter++)
            {
                // Each link is corrected halfway toward the rest length from both sides, while the
                // pinned endpoints never move. With length 0.4 and rest 0.3, err is 0.125 and each
                // side moves 0.05. Next to an endpoint, only the free point takes its half.
                for (int i = 1; i < liveN; i++)
                {
                    Vector3 delta = points[i] - points[i - 1];
                    float m = delta.magnitude;
                    if (m < MoveEpsilon) continue;
                    float err = (m - segmentLen) / m * 0.5f;
                    Vector3 correction = delta * err;
                    if (i > 1) points[i - 1] += correction;
                    if (i < liveN - 1) points[i] -= correction;
                }

                // Pulls each interior point 35% toward the midpoint of its neighbors; the left
                // neighbor is already updated in this pass.
                for (int i = 1; i < liveN - 1; i++)
                {
                    Vector3 avg = (points[i - 1] + points[i + 1]) * 0.5f;
                    points[i] = Vector3.Lerp(points[i], avg, Smoothing);
                }

                if (iter < GravityPasses)
                {
                    for (int i = 1; i < liveN - 1; i++)
                        points[i] = new Vector3(points[i].x, points[i].y - GravityDrop, points[i].z);
                }
            }

            ClampSag(start, end);

            // Backface hits are enabled so rays starting inside a mesh still register its
            // surfaces, which the inside parity test relies on; the finally block restores the
            // global setting even if a query throws.
            bool prevBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                for (int pass = 0; pass < ProjectPasses; pass++)
                {
                    bool sideTest = pass == ProjectPasses - 1;
                    for (int i = 1; i < liveN - 1; i++)
                    {
                        ProjectOut(i, sideTest);
                        PushOut(i);
                    }
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = prevBackfaces;
            }

            // Ground clamping runs after collision, so it wins over any downward push.
            ClampAboveGround();
            MeasureTension(segmentLen);

            // Render points move 45% of the way to the solved points each step; the ends snap
            // exactly.
            for (int i = 1; i < liveN - 1; i++)
                render[i] = Vector3.Lerp(render[i], points[i], RenderSmoothing);
            render[0] = start;
            render[liveN - 1] = end;

            // The visible chain always renders with backface hits on, regardless of
            // the global physics state.
            bool rBack = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                for (int i = 1; i < liveN - 1; i++)
                    PushRenderOut(i);
            }
            finally
            {
                Physics.queriesHitBackfaces = rBack;
            }

            // Recorded only after a full step, so an early-returned step does not replace the
            // memory.
            prevStart = start;
            prevEnd = end;
            prevCount = liveN;
            hasPrev = true;
        }

        /// <summary>
        /// Finds the nearest non-player surface within radius along the probe rays and moves the
        /// point halfway toward surface plus normal times radius, capped at MaxExitStep. When the
        /// inside test is allowed and the point lies inside geometry, long rays cast from the
        /// pre-correction position choose the nearest exit. The point is then set to that position
        /// plus hit distance plus radius, capped, replacing the first correction.
        /// </summary>
        private void ProjectOut(int i, bool allowInsideTest)
        {
            Vector3 world = points[i];
            float bestDist = float.MaxValue;
            Vector3 escapeDir = Vector3.zero;
            RaycastHit bestHit = default;
            bool found = false;

            for (int d = 0; d < ProbeDirs.Length; d++)
            {
                Vector3 dir = ProbeDirs[d];
                if (Physics.Raycast(world, dir, out RaycastHit hit, radius, CollisionMask, QueryTriggerInteraction.Ignore))
                {
                    if (IsPlayerCollider(hit.collider)) continue;
                    if (hit.distance < bestDist)
                    {
                        bestDist = hit.distance;
                        escapeDir = dir;
                        bestHit = hit;
                        found = true;
                    }
                }
            }

            // For example, radius 0.2 and a hit at 0.05 give 0.15 of penetration, enough to
            // correct.
            if (found && (radius - bestDist) > MoveEpsilon)
            {
                Vector3 target = bestHit.point + bestHit.normal * radius;
                Vector3 fix = (target - world) * 0.5f;
                float fm = fix.magnitude;
                if (fm > MaxExitStep) fix *= MaxExitStep / fm;
                points[i] = world + fix;
            }

            if (!allowInsideTest) return;

            if (!IsInsideGeometry(points[i])) return;

            // Without any short-range hit the default exit is upward; it is replaced when a long
            // ray hits.
            Vector3 push = escapeDir.sqrMagnitude > 0f ? escapeDir : Vector3.up;
            float insideBest = float.MaxValue;
            for (int d = 0; d < ProbeDirs.Length; d++)
            {
                Vector3 dir = ProbeDirs[d];
                if (Physics.Raycast(world, dir, out RaycastHit hit, InsideProbeLength, CollisionMask, QueryTriggerInteraction.Ignore))
                {
                    if (IsPlayerCollider(hit.collider)) continue;
                    if (hit.distance < insideBest)
                    {
                        insideBest = hit.distance;
                        push = dir;
                    }
                }
            }
            if (insideBest < float.MaxValue)
            {
                Vector3 fix = push * (insideBest + radius);
                float fmag = fix.magnitude;
                if (fmag > MaxExitStep) fix *= MaxExitStep / fmag;
                points[i] = world + fix;
            }
        }

        /// <summary>
        /// Parity test: an odd number of surfaces both above and below means the point is enclosed.
        /// For example, 1 up and 1 down is inside, while 0 or 2 up is outside.
        /// </summary>
        private bool IsInsideGeometry(Vector3 p)
        {
            if ((CountSurfaces(p, Vector3.up) & 1) == 0) return false;
            return (CountSurfaces(p, Vector3.down) & 1) == 1;
        }

        private int CountSurfaces(Vector3 p, Vector3 dir)
        {
            int n = Physics.RaycastNonAlloc(p, dir, insideBuffer, InsideProbeLength,
                CollisionMask, QueryTriggerInteraction.Ignore);
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                if (IsPlayerCollider(insideBuffer[i].collider)) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Same short-range probe as ProjectOut but on the render copy: it snaps fully onto the
        /// surface offset, with no half step, no cap and no inside test.
        /// </summary>
        private void PushRenderOut(int i)
        {
            Vector3 p = render[i];
            float bestDist = float.MaxValue;
            RaycastHit bestHit = default;
            bool found = false;

            for (int d = 0; d < ProbeDirs.Length; d++)
            {
                if (Physics.Raycast(p, ProbeDirs[d], out RaycastHit hit, radius, CollisionMask, QueryTriggerInteraction.Ignore))
                {
                    if (IsPlayerCollider(hit.collider)) continue;
                    if (hit.distance < bestDist)
                    {
                        bestDist = hit.distance;
                        bestHit = hit;
                        found = true;
                    }
                }
            }

            if (found && (radius - bestDist) > MoveEpsilon)
            {
                render[i] = bestHit.point + bestHit.normal * radius;
            }
        }

        /// <summary>
        /// Floor is the lower endpoint's height minus maxSag, with 0 meaning the 2-unit ceiling.
        /// For example, ends at y 5 and 3 with maxSag 1 floor interior points at y 2.
        /// </summary>
        private void ClampSag(Vector3 start, Vector3 end)
        {
            float maxSagBelow = maxSag <= 0f ? MaxSagCeiling : Mathf.Min(maxSag, MaxSagCeiling);
            float floor = Mathf.Min(start.y, end.y) - maxSagBelow;
            for (int i = 1; i < count - 1; i++)
            {
                if (points[i].y < floor)
                    points[i] = new Vector3(points[i].x, floor, points[i].z);
            }
        }

        /// <summary>
        /// float.MinValue means no ground was found, and the point is left alone.
        /// </summary>
        private void ClampAboveGround()
        {
            for (int i = 1; i < count - 1; i++)
            {
                Vector3 p = points[i];
                float ground = FindGroundUnder(p);
                if (ground == float.MinValue) continue;

                float minY = ground + radius;
                if (p.y < minY)
                    points[i] = new Vector3(p.x, minY, p.z);
            }
        }

        /// <summary>
        /// Tries the narrow window first and widens only when it finds nothing.
        /// </summary>
        private float FindGroundUnder(Vector3 p)
        {
            float ground = ProbeGround(p, GroundProbeUp, GroundProbeUp + GroundProbeDown);
            if (ground != float.MinValue) return ground;
            return ProbeGround(p, GroundRescueUp, GroundRescueUp + GroundRescueDown);
        }

        /// <summary>
        /// Returns the highest walkable hit along a downward ray that starts above the point, so a
        /// floor slightly above a buried point also counts, and the point is lifted onto it.
        /// </summary>
        private float ProbeGround(Vector3 p, float up, float down)
        {
            Vector3 origin = new Vector3(p.x, p.y + up, p.z);
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, hitBuffer, up + down,
                CollisionMask, QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (IsPlayerCollider(hitBuffer[i].collider)) continue;
                if (hitBuffer[i].normal.y < GroundNormalMinY) continue;
                if (hitBuffer[i].point.y > best) best = hitBuffer[i].point.y;
            }
            return best;
        }

        /// <summary>
        /// Only stretched links add to the excess. Tension eases 25% toward excess times 600, so an
        /// excess of 0.01 targets 6 and moves from 0 to 1.5. The end pulls are the stretch of the
        /// first and last links, clamped to 0..1.
        /// </summary>
        private void MeasureTension(float rest)
        {
            float excess = 0f;
            for (int i = 1; i < count; i++)
            {
                float gap = Vector3.Distance(points[i], points[i - 1]) - rest;
                if (gap > 0f) excess += gap;
            }
            tension = Mathf.Lerp(tension, excess * TensionBaseGain, TensionSmoothing);
            pullStart = Mathf.Clamp01(Vector3.Distance(points[0], points[1]) - rest);
            pullEnd = Mathf.Clamp01(Vector3.Distance(points[count - 1], points[count - 2]) - rest);
        }

        /// <summary>
        /// Colliders under a Character are ignored by every query in this class.
        /// </summary>
        private static bool IsPlayerCollider(Collider collider)
        {
            return collider != null && collider.GetComponentInParent<Character>() != null;
        }

        /// <summary>
        /// Resolves overlaps with ComputePenetration using the probe sphere at the point's
        /// position. Non-convex mesh colliders are skipped, corrections accumulate across
        /// colliders, and exceptions from any single collider are swallowed.
        /// </summary>
        private void PushOut(int index)
        {
            Vector3 pos = points[index];
            int hits = Physics.OverlapSphereNonAlloc(pos, radius, overlapBuffer,
                CollisionMask, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < hits; h++)
            {
                Collider col = overlapBuffer[h];
                if (col == null) continue;
                if (IsPlayerCollider(col)) continue;
                if (col is MeshCollider mc && !mc.convex) continue;
                try
                {
                    if (Physics.ComputePenetration(
                        Probe, pos, Quaternion.identity,
                        col, col.transform.position, col.transform.rotation,
                        out Vector3 dir, out float dist))
                    {
                        pos += dir * dist;
                        points[index] = pos;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Built on first use with the chain radius, hidden and not saved; ComputePenetration takes
        /// the pose explicitly, so the far-away transform does not affect results.
        /// </summary>
        private Collider Probe
        {
            get
            {
                if (probe == null)
                {
                    probeGo = new GameObject("FateBound_ChainProbe");
                    probeGo.hideFlags = HideFlags.HideAndDontSave;
                    probeGo.transform.SetPositionAndRotation(new Vector3(0f, -50000f, 0f), Quaternion.identity);
                    SphereCollider sc = probeGo.AddComponent<SphereCollider>();
                    sc.radius = radius;
                    probe = sc;
                }
                return probe;
            }
        }

        /// <summary>
        /// Destroys the probe object; a later Probe access would create a new one.
        /// </summary>
        public void Dispose()
        {
            if (probeGo != null)
            {
                Object.Destroy(probeGo);
                probeGo = null;
                probe = null;
            }
        }
    }
}
