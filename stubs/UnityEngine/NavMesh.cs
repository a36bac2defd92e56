// Stand-in for UnityEngine.AI's navmesh (AIModule). The walkable surface is the tops of the level's
// fixed, upright boxes, laid out as a grid of cells (a cell is walkable where a body fits above it);
// paths are A* over the grid, pulled straight where the way is clear.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    /// <summary>
    /// Every query reaches Build through Nearest, and Build lays the grid again only when the set
    /// of fixed boxes, their bounds or their rotations differ from the last call. SamplePosition,
    /// CalculatePath and FindClosestEdge then all read the same static grid. Unity's navmesh, by
    /// contrast, is baked and does not follow boxes moved at runtime, while this one follows the
    /// scene's boxes as they stand at each query.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public partial class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        public int GetCornersNonAlloc(Vector3[] r) { int n = Math.Min(r.Length, points.Length); Array.Copy(points, r, n); return n; }
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        const float Cell = 0.5f, Step = 0.45f, Clear = 1.6f, Radius = 0.2f;
        static string builtFor;   // the fixed boxes the grid was laid over
        static float minX, minZ;
        static int nx, nz;
        static List<float>[] cells = new List<float>[0];

        struct Node { public int x, z, k; public Node(int x, int z, int k) { this.x = x; this.z = z; this.k = k; } }

        static bool Walkable(BoxCollider b) =>
            b.Live && !b.isTrigger && b.attachedRigidbody == null && Vector3.Dot(b.transform.up, Vector3.up) > 0.95f;

        static void Build()
        {
            var boxes = Object.FindObjectsOfType<BoxCollider>().Where(b => b.Live && !b.isTrigger && b.attachedRigidbody == null).ToList();
            // Laid out again only when the fixed boxes change; nothing else moves the navmesh.
            string layout = string.Join(";", boxes.Select(b => b.GetInstanceID() + "@" + b.bounds + b.transform.rotation));
            if (layout == builtFor) return;
            builtFor = layout;
            var floors = boxes.Where(Walkable).ToList();
            if (floors.Count == 0) { nx = nz = 0; cells = new List<float>[0]; return; }
            Bounds all = floors[0].bounds;
            foreach (BoxCollider b in floors) all.Encapsulate(b.bounds);
            minX = all.min.x; minZ = all.min.z;
            nx = Math.Min(600, Mathf.CeilToInt(all.size.x / Cell) + 1);
            nz = Math.Min(600, Mathf.CeilToInt(all.size.z / Cell) + 1);
            cells = new List<float>[nx * nz];
            for (int x = 0; x < nx; x++)
                for (int z = 0; z < nz; z++)
                {
                    Vector3 c = Centre(x, z, 0f);
                    var hs = new List<float>();
                    foreach (BoxCollider f in floors)
                    {
                        Bounds fb = f.bounds;
                        Vector3 top = new Vector3(c.x, fb.max.y + 0.01f, c.z);
                        Vector3 l = f.transform.InverseTransformPoint(top) - f.center;
                        Vector3 half = f.size * 0.5f;
                        if (Mathf.Abs(l.x) > half.x + 1e-3f || Mathf.Abs(l.z) > half.z + 1e-3f) continue;
                        float h = fb.max.y;
                        // A body must fit above the top: no fixed box within the agent's radius.
                        bool free = true;
                        foreach (BoxCollider o in boxes)
                        {
                            if (o == f) continue;
                            for (float y = 0.1f; y <= Clear && free; y += 0.3f)
                            {
                                Vector3 p = new Vector3(c.x, h + y, c.z);
                                if ((o.ClosestPoint(p) - p).sqrMagnitude < Radius * Radius) free = false;
                            }
                            if (!free) break;
                        }
                        if (free && !hs.Any(e => Mathf.Abs(e - h) < 0.05f)) hs.Add(h);
                    }
                    cells[x * nz + z] = hs;
                }
        }

        static Vector3 Centre(int x, int z, float y) => new Vector3(minX + x * Cell, y, minZ + z * Cell);
        static Vector3 At(Node n) => Centre(n.x, n.z, cells[n.x * nz + n.z][n.k]);
        static bool In(int x, int z) => x >= 0 && z >= 0 && x < nx && z < nz;

        static bool Nearest(Vector3 p, float max, out Node best, out Vector3 pos)
        {
            Build();
            best = default; pos = p;
            float bestD = float.PositiveInfinity;
            int r = Mathf.CeilToInt(max / Cell) + 1;
            int cx = Mathf.RoundToInt((p.x - minX) / Cell), cz = Mathf.RoundToInt((p.z - minZ) / Cell);
            for (int x = cx - r; x <= cx + r; x++)
                for (int z = cz - r; z <= cz + r; z++)
                {
                    if (!In(x, z)) continue;
                    List<float> hs = cells[x * nz + z];
                    for (int k = 0; k < hs.Count; k++)
                    {
                        Vector3 c = Centre(x, z, hs[k]);
                        // The nearest point of the cell's square.
                        Vector3 q = new Vector3(Mathf.Clamp(p.x, c.x - Cell / 2, c.x + Cell / 2), hs[k], Mathf.Clamp(p.z, c.z - Cell / 2, c.z + Cell / 2));
                        float d = (q - p).magnitude;
                        if (d < bestD && d <= max) { bestD = d; best = new Node(x, z, k); pos = q; }
                    }
                }
            return bestD < float.PositiveInfinity;
        }

        /// <summary>
        /// areaMask is ignored here and every hit reports mask 1, whereas Unity samples only areas
        /// in the mask and reports the area bit of the polygon it hit.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool ok = Nearest(p, maxDistance, out _, out Vector3 pos);
            hit = ok ? new NavMeshHit { position = pos, normal = Vector3.up, distance = (pos - p).magnitude, hit = true, mask = 1 }
                     : new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return ok;
        }

        static IEnumerable<Node> Next(Node n)
        {
            float h = cells[n.x * nz + n.z][n.k];
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0 || !In(n.x + dx, n.z + dz)) continue;
                    List<float> hs = cells[(n.x + dx) * nz + n.z + dz];
                    for (int k = 0; k < hs.Count; k++)
                        if (Mathf.Abs(hs[k] - h) <= Step) yield return new Node(n.x + dx, n.z + dz, k);
                }
        }

        /// <summary>
        /// areaMask is ignored here, unlike Unity, which keeps the path to the areas in the mask.
        /// </summary>
        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Nearest(from, 1f, out Node a, out Vector3 start)) return false;
            bool endOn = Nearest(to, 1f, out Node b, out Vector3 end);
            if (!endOn && !Nearest(to, 50f, out b, out end)) return false;
            var came = new Dictionary<Node, Node>();
            var cost = new Dictionary<Node, float> { [a] = 0f };
            var open = new PriorityQueue<Node, float>();
            open.Enqueue(a, 0f);
            Node closest = a;
            float closestD = (At(a) - At(b)).magnitude;
            bool found = false;
            while (open.Count > 0)
            {
                Node n = open.Dequeue();
                if (n.Equals(b)) { found = true; break; }
                float d = (At(n) - At(b)).magnitude;
                if (d < closestD) { closestD = d; closest = n; }
                foreach (Node m in Next(n))
                {
                    float c = cost[n] + (At(m) - At(n)).magnitude;
                    if (cost.TryGetValue(m, out float old) && old <= c) continue;
                    cost[m] = c; came[m] = n;
                    open.Enqueue(m, c + (At(m) - At(b)).magnitude);
                }
            }
            Node last = found ? b : closest;
            var nodes = new List<Node> { last };
            while (!nodes[0].Equals(a)) nodes.Insert(0, came[nodes[0]]);
            var pts = new List<Vector3> { start };
            int i = 0;
            while (i < nodes.Count - 1)
            {
                int j = nodes.Count - 1;
                while (j > i + 1 && !Straight(nodes[i], nodes[j])) j--;
                if (j < nodes.Count - 1) pts.Add(At(nodes[j]));
                i = j;
            }
            pts.Add(found && endOn ? end : At(last));
            path.points = pts.ToArray();
            path.status = found && endOn ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // The way between two cells is clear when every cell on the line is walkable at a close height.
        static bool Straight(Node a, Node b)
        {
            Vector3 pa = At(a), pb = At(b);
            int steps = Mathf.CeilToInt((pb - pa).magnitude / (Cell * 0.5f));
            float h = pa.y;
            for (int s = 1; s <= steps; s++)
            {
                Vector3 p = Vector3.Lerp(pa, pb, s / (float)steps);
                int x = Mathf.RoundToInt((p.x - minX) / Cell), z = Mathf.RoundToInt((p.z - minZ) / Cell);
                if (!In(x, z)) return false;
                List<float> hs = cells[x * nz + z];
                int k = hs.FindIndex(e => Mathf.Abs(e - h) <= Step);
                if (k < 0) return false;
                h = hs[k];
            }
            return true;
        }

        /// <summary>
        /// areaMask is ignored here, unlike Unity, which searches only the areas in the mask.
        /// </summary>
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!Nearest(p, 2f, out Node n, out Vector3 on)) return false;
            var seen = new HashSet<Node> { n };
            var q = new Queue<Node>();
            q.Enqueue(n);
            while (q.Count > 0)
            {
                Node c = q.Dequeue();
                List<Node> next = Next(c).ToList();
                if (next.Count < 8)
                {
                    Vector3 e = At(c);
                    hit = new NavMeshHit { position = e, normal = (new Vector3(on.x - e.x, 0, on.z - e.z)).normalized, distance = (e - on).magnitude, hit = true, mask = 1 };
                    return true;
                }
                foreach (Node m in next) if (seen.Add(m)) q.Enqueue(m);
            }
            return false;
        }
    }
}
