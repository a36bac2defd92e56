using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace DoppelV2
{
    /// <summary>
    /// The bot's own path finder: a navmesh path to a goal that may move, the flat way to the
    /// next corner, what the ground does just ahead, and whether it is getting anywhere.
    /// </summary>
    public class Navigator
    {
        readonly NavMeshPath path = new NavMeshPath();
        static readonly NavMeshPath probePath = new NavMeshPath();

        Vector3 goal;                 // the latest goal
        Vector3 plannedFor;           // the goal the held path was planned for
        Vector3[] corners;            // null: no path held
        int next;                     // the corner it walks to
        bool replan;
        float plannedAt = -10f;

        // stuck watch
        Vector3 stuckFrom;
        float pushedFor;
        bool steering;                // the last Steer gave a way to walk

        public bool HasGoal { get; private set; }
        public Vector3 Goal => goal;
        public int StuckCount { get; private set; }
        /// <summary>How far the ground falls away ahead (as the last Steer saw it).</summary>
        public float DropDepth { get; private set; }

        /// <summary>Called every frame; asks for a new plan only when the goal moved or no
        /// path is held. The plan itself is made in Steer, which knows where the feet are.</summary>
        public void SetGoal(Vector3 to)
        {
            goal = to;
            HasGoal = true;
            if (corners == null) { replan = true; return; }
            // moved noticeably: 0.75 m, or a tenth of the way for goals far off
            float far = corners.Length > 0 ? (plannedFor - corners[0]).magnitude : 0f;
            if ((to - plannedFor).magnitude > Mathf.Max(Tuning.F("nav.replan", 0.75f), far * 0.1f))
                replan = true;
        }

        public void Clear()
        {
            HasGoal = false;
            corners = null;
            replan = false;
            steering = false;
            StuckCount = 0;
            pushedFor = 0f;
            DropDepth = 0f;
        }

        void Plan(Vector3 feet)
        {
            replan = false;
            plannedAt = Time.time;
            plannedFor = goal;
            Vector3[] got = null;
            string how = "straight (no navmesh way)";
            try
            {
                if (NavMesh.SamplePosition(feet, out NavMeshHit from, 2f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(goal, out NavMeshHit to, 3f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path)
                    && path.status != NavMeshPathStatus.PathInvalid)
                {
                    Vector3[] c = path.corners;   // a fresh copy on every read
                    if (c.Length > 0) { got = c; how = path.status == NavMeshPathStatus.PathComplete ? "complete" : "partial"; }
                }
            }
            catch (System.Exception) { }   // no navmesh in the scene
            if (got == null) got = new[] { feet, goal };
            // the navmesh stops short of the goal (partial, or the goal is off it): walk the rest head on
            else if (Flat(goal - got[got.Length - 1]).magnitude > 0.5f)
            {
                System.Array.Resize(ref got, got.Length + 1);
                got[got.Length - 1] = goal;
            }
            corners = got;
            next = corners.Length > 1 ? 1 : 0;
            float length = 0f;
            for (int i = 1; i < corners.Length; i++) length += (corners[i] - corners[i - 1]).magnitude;
            Log.Event("nav: new path, " + how + ", " + corners.Length + " corners, " + length.ToString("0.0") + " m");
        }

        /// <summary>The flat unit way to the next corner, or zero with no path or on arrival.
        /// rise: the height of the step ahead; drop: the ground falls away ahead (DropDepth).</summary>
        public Vector3 Steer(Vector3 feet, Vector3 chest, Vector3 flatFacing, out float rise, out bool drop)
        {
            rise = 0f; drop = false; DropDepth = 0f; steering = false;
            if (!HasGoal) return Vector3.zero;
            // a moved goal is planned at most every 0.3 s; no path at all is planned at once
            if (corners == null || replan && Time.time - plannedAt > 0.3f) Plan(feet);

            // pass corners that are reached; the last one stays, so a bot pushed off it comes back
            float reach = Tuning.F("nav.reach", 0.3f);
            while (next < corners.Length - 1 && Flat(corners[next] - feet).magnitude < reach) next++;
            Vector3 to = Flat(corners[next] - feet);
            if (next == corners.Length - 1 && to.magnitude < Tuning.F("nav.arrive", 0.35f)) return Vector3.zero;
            Vector3 dir = to.normalized;
            steering = true;

            // the ground just ahead along the way it walks (not flatFacing: the stick walks it
            // sideways or back as well), from above chest height down well past the feet
            float top = Mathf.Max(chest.y, feet.y + 1f) + 0.3f;
            float deep = Tuning.F("nav.drop.look", 8f);
            Vector3 ahead = feet + dir * Tuning.F("nav.ahead", 0.7f);
            if (Floor(new Vector3(ahead.x, top, ahead.z), top - feet.y + deep, out Vector3 ground))
            {
                float h = ground.y - feet.y;
                if (h > 0f) rise = h;
                else if (-h > Tuning.F("nav.drop", 0.7f)) { drop = true; DropDepth = -h; }
            }
            else { drop = true; DropDepth = deep; }   // nothing under there as far as it looks
            return dir;
        }

        /// <summary>True when it has pushed to walk for a while without getting anywhere; each
        /// time, StuckCount goes up and the path is dropped so the next frame plans afresh.</summary>
        public bool CheckStuck(Vector3 feet, float walkSpeed, float dt)
        {
            if (!steering || walkSpeed < 0.05f) { pushedFor = 0f; stuckFrom = feet; return false; }
            pushedFor += dt;
            // a full push should make some 0.6 m in the window, a slow walk at least 0.3 m
            if (Flat(feet - stuckFrom).magnitude > Mathf.Max(0.3f, walkSpeed * 0.6f))
            {
                pushedFor = 0f; stuckFrom = feet; return false;
            }
            if (pushedFor < Tuning.F("nav.stuck.time", 1.5f)) return false;
            pushedFor = 0f; stuckFrom = feet;
            StuckCount++;
            corners = null;   // plan again from where it stands
            Log.Event("nav: stuck (" + StuckCount + ") at " + feet.ToString("F1") + ", " + Flat(goal - feet).magnitude.ToString("0.0") + " m from the goal");
            return true;
        }

        /// <summary>The point that many metres on along the path from the feet, at ground level.</summary>
        public Vector3 LookAhead(Vector3 feet, float metres)
        {
            if (corners == null) return HasGoal ? goal : feet;
            Vector3 at = feet;
            for (int i = next; i < corners.Length; i++)
            {
                float leg = (corners[i] - at).magnitude;
                if (leg >= metres) return at + (corners[i] - at) * (metres / Mathf.Max(leg, 0.001f));
                metres -= leg;
                at = corners[i];
            }
            return at;
        }

        /// <summary>A spot on the navmesh between min and max metres (flat) from around that a
        /// path reaches; false when none turns up.</summary>
        public static bool RandomPlace(Vector3 around, float min, float max, out Vector3 place)
        {
            place = around;
            try
            {
                bool fromOn = NavMesh.SamplePosition(around, out NavMeshHit from, 4f, NavMesh.AllAreas);
                for (int i = 0; i < 24; i++)
                {
                    Vector2 r = Random.insideUnitCircle.normalized * Random.Range(min, max);
                    Vector3 probe = around + new Vector3(r.x, 0f, r.y);
                    if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                    float d = Flat(hit.position - around).magnitude;
                    if (d < min || d > max) continue;
                    // reachable from around; with around off the navmesh, any navmesh spot does
                    if (fromOn && !(NavMesh.CalculatePath(from.position, hit.position, NavMesh.AllAreas, probePath)
                                    && probePath.status == NavMeshPathStatus.PathComplete)) continue;
                    place = hit.position;
                    return true;
                }
            }
            catch (System.Exception) { }   // no navmesh in the scene
            return false;
        }

        /// <summary>The navmesh point put on the real floor: of the fixed floors just above and
        /// below it, the one nearest nearY. The point itself when there is none.</summary>
        public static Vector3 Surface(Vector3 navPoint, float nearY)
        {
            Vector3 best = navPoint;
            float bestOff = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(navPoint + Vector3.up * 1f, Vector3.down, 2.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < 0.5f || h.collider.attachedRigidbody != null) continue;
                float off = Mathf.Abs(h.point.y - nearY);
                if (off < bestOff) { bestOff = off; best = new Vector3(navPoint.x, h.point.y, navPoint.z); }
            }
            return best;
        }

        // the highest fixed surface under a point; bodies (its own hands, props) don't count
        static bool Floor(Vector3 from, float length, out Vector3 at)
        {
            at = from;
            float nearest = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, length, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.attachedRigidbody != null || h.distance >= nearest) continue;
                nearest = h.distance;
                at = h.point;
            }
            return nearest < float.MaxValue;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
