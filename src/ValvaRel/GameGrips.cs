/*
 * Builds a trigger box grip around an item and parents it under the item's parts, so the item can
 * be grabbed on any face, edge or corner. Add clears any earlier grip for the same rigidbody,
 * measures the item in the parts transform's local space, and passes the result to Box. Box
 * configures the grip and records it in a per-rigidbody list. Clear detaches hands and destroys
 * the recorded grips. There is also per-hand state, one slot each for the left and right hands,
 * that Update refreshes every frame; ForgetLevel only resets these records.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel
{
    // Every item we take possession of gets a box grip around its whole shape, which is what
    // the game's own crates have, and we take it away again when the item is cleared.
    public static partial class GameGrips
    {
        // The game's grip layer.
        private const int GripLayer = 15;
        private const float PassLingers = 0.25f;

        /// <summary>
        /// Keyed by the rigidbody's native pointer; each value holds the grips Box made for that
        /// body. Clear removes an entry and destroys its grips, while ForgetLevel only empties the
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<System.IntPtr, List<Grip>> made = new();

        /// <summary>
        /// Matches only the exact name Box gives its grip object, so handle objects made by
        /// Handles, named "ValneLioHandle", do not count.
        /// </summary>
        public static bool IsOurs(GameObject held) => held != null && held.name == "ValneLioBoxGrip";

        public static void Add(Rigidbody body, Transform parts)
        {
            // An InteractableHost above the body is required, because the new grip is registered
            // with it through DecorateHostOnChildGrips.
            if (body == null || parts == null) return;
            var host = body.GetComponentInParent<InteractableHost>();
            if (host == null) return;
            // Clearing first means calling Add again for the same body replaces its grip instead
            // of stacking a second one.
            Clear(body);
            try
            {
                // No grip is made when Bounds finds no qualifying solid collider, even if the item
                // has visible meshes.
                if (!Bounds(body, parts, out var box, out var solids)) return;
                Box(body, host, parts, box.center, box.size, solids);
            }
            catch (System.Exception e) { MelonLogger.Warning("Game grips: an item could not be given a grip: " + e.Message); }
        }

        // Only enabled, solid colliders on the item's own rigidbody count, and our own colliders
        // are left out of the rendered shape.
        private static bool Bounds(Rigidbody body, Transform parts, out Bounds box, out List<Collider> solids)
        {
            // Both outputs are set up front, so a false return still leaves default bounds and an
            // empty list.
            box = new Bounds(); solids = new List<Collider>();
            var any = false;
            // The box follows the model's own renderers where there are any; the colliders decide
            // whether the item gets a box at all and are the solids the grip is given.
            var renderedBox = new Bounds(); var renderedAny = false;
            foreach (var f in parts.GetComponentsInChildren<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null) continue;
                var r = f.GetComponent<Renderer>();
                if (r == null || !r.enabled || f.name.StartsWith("ValneLioCollider", System.StringComparison.Ordinal)) continue;
                var lb = f.sharedMesh.bounds;
                // Each i from 0 to 7 picks one corner: bits 0, 1 and 2 choose the sign on x, y and
                // z. For example, i = 5 (binary 101) gives (+x, -y, +z).
                for (var i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes to world space and then into the parts transform's space,
                    // so the box stays aligned to the parts axes even when a child mesh is
                    // rotated.
                    var p = parts.InverseTransformPoint(f.transform.TransformPoint(corner));
                    // The first point seeds a zero-size box; a default Bounds would wrongly
                    // include the local origin.
                    if (!renderedAny) { renderedBox = new Bounds(p, Vector3.zero); renderedAny = true; }
                    else renderedBox.Encapsulate(p);
                }
            }
            foreach (var c in parts.GetComponentsInChildren<Collider>())
            {
                // Skips colliders attached to any other rigidbody nested under the parts
                // transform.
                if (c == null || c.isTrigger || !c.enabled || c.attachedRigidbody != body) continue;
                Vector3 centre, half;
                // Only the first matching shape is cast. Each later TryCast runs only when the
                // earlier ones failed.
                var b = c.TryCast<BoxCollider>();
                var k = b == null ? c.TryCast<CapsuleCollider>() : null;
                var o = b == null && k == null ? c.TryCast<SphereCollider>() : null;
                // For a capsule, every half extent is the radius, except along its direction axis,
                // where it is the larger of half the height and the radius. For example, height 1,
                // radius 0.1 and direction 1 give (0.1, 0.5, 0.1). Any other collider type, such
                // as a mesh collider, neither becomes a solid nor widens the box.
                if (b != null) { centre = b.center; half = b.size * 0.5f; }
                else if (k != null) { centre = k.center; var l = Mathf.Max(k.height * 0.5f, k.radius); half = new Vector3(k.radius, k.radius, k.radius); half[k.direction] = l; }
                else if (o != null) { centre = o.center; half = Vector3.one * o.radius; }
                else continue;
                solids.Add(c);
                for (var i = 0; i < 8; i++)
                {
                    var local = centre + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    var p = parts.InverseTransformPoint(c.transform.TransformPoint(local));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            // The rendered box replaces the collider box only when both exist. Colliders alone
            // keep their own box.
            if (renderedAny && any)
                box = renderedBox;
            return any;
        }

        private static void Box(Rigidbody body, InteractableHost host, Transform parts, Vector3 centre, Vector3 size, List<Collider> solids)
        {
            // Each side is at least 2 cm, so a flat item still gets a grabbable volume.
            size = Vector3.Max(size, Vector3.one * 0.02f);
            var go = new GameObject("ValneLioBoxGrip");
            // Unity defers Awake and OnEnable of components added to an inactive object until it
            // is activated, which happens only after every field below is set.
            go.SetActive(false);
            go.layer = GripLayer;
            // Keeping local values puts the box at the centre found in parts space. The identity
            // rotation lines it up with the parts axes the bounds were measured on.
            go.transform.SetParent(parts, false);
            go.transform.localPosition = centre;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var col = go.AddComponent<BoxCollider>();
            // A trigger detects hands without physically pushing against the item or the hand.
            col.isTrigger = true;
            col.size = size;
            var g = go.AddComponent<BoxGrip>();
            g.isThrowable = true;
            g.ignoreGripTargetOnAttach = false;
            g.primaryMovementAxis = Vector3.forward;
            g.secondaryMovementAxis = Vector3.up;
            g.gripOptions = (InteractionOptions)1;
            g.priority = 1f;
            g.minBreakForce = float.PositiveInfinity;
            g.maxBreakForce = float.PositiveInfinity;
            g.defaultGripDistance = float.PositiveInfinity;
            g.rotationLimit = 180f;
            g.rotationPriorityBuffer = 20f;
            g.targetFlipOnPrimaryAxis = true;
            g.targetFlipOnTertiaryAxis = false;
            g.sandwichSize = 0.12f;
            // For example, size (0.3, 0.02, 0.2) has a least side of 0.02, a quarter is 0.005, and
            // this clamps up to 0.01. A least side of 0.2 gives 0.05, which clamps down to 0.03.
            var clamp = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            // A quarter of the item's least dimension, kept between 1 and 3 cm, so a thin item
            // still takes a hand on its broad side.
            g.edgePadding = Mathf.Clamp(clamp * 0.25f, 0.01f, 0.03f);
            g.sandwichHandPose = Handles.Pose("BoxSandwichGrip");
            g.canBeSandwichedGrabbed = false;
            g.edgeHandPose = Handles.Pose("BoxEdgeGrip");
            g.edgeHandPoseRadius = 0.05f;
            // Handles.Pose returns null for a shape it cannot find, so edge and corner grabs stay
            // off without their pose.
            g.canBeEdgeGrabbed = g.edgeHandPose != null;
            g.cornerHandPose = Handles.Pose("BoxCornerGrip");
            g.cornerHandPoseRadius = 0.05f;
            g.canBeCornerGrabbed = g.cornerHandPose != null;
            g.faceHandPose = Handles.Pose("BoxFaceGrip");
            g.faceHandPoseRadius = 1f;
            g.canBeFaceGrabbed = true;
            // Every face, edge and corner.
            g.enabledFaces = unchecked((BoxGrip.Faces)(-1));
            g.enabledEdges = unchecked((BoxGrip.Edges)(-1));
            g.enabledCorners = unchecked((BoxGrip.Corners)(-1));
            g.forceGrabFace = (BoxGrip.Faces)2;
            g.forceGrabTop = (BoxGrip.Faces)4;
            g._boxCollider = col;
            // The item's own solids go to additionalGripColliders instead, copied one by one into
            // an Il2Cpp array.
            g.gripColliders = new Il2CppReferenceArray<Collider>(0);
            var add = new Il2CppReferenceArray<Collider>(solids.Count);
            for (var i = 0; i < solids.Count; i++) add[i] = solids[i];
            g.additionalGripColliders = add;
            // The curve is zero at -180, 0 and 180.
            var curve = new AnimationCurve();
            curve.AddKey(-180f, 0f);
            curve.AddKey(0f, 0f);
            curve.AddKey(180f, 0f);
            g.handleAmplifyCurve = curve;
            // The pull component is linked to this grip and has no speed cap.
            var pull = go.AddComponent<ForcePullGrip>();
            pull._grip = g;
            pull.maxSpeed = float.PositiveInfinity;
            go.SetActive(true);
            // The entity is looked up from the parents only when activation left it unset.
            if (g._marrowEntity == null) g._marrowEntity = body.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            host.DecorateHostOnChildGrips(go.transform);
            // Recording under the body's pointer is how Clear later finds this grip.
            if (!made.TryGetValue(body.Pointer, out var list)) made[body.Pointer] = list = new List<Grip>();
            list.Add(g);
        }

        public static void Clear(Rigidbody body)
        {
            if (body == null || !made.TryGetValue(body.Pointer, out var list)) return;
            // The entry is removed before the loop, so the next Add for this body starts from an
            // empty record.
            made.Remove(body.Pointer);
            var host = body.GetComponentInParent<InteractableHost>();
            foreach (var item in list)
            {
                if (item == null) continue;
                try
                {
                    // Held grips are detached first. The grip is then taken out of the host's
                    // _grips list so the host's list no longer holds it.
                    if (item.attachedHands != null && item.attachedHands.Count > 0) item.ForceDetach();
                    if (host != null && host._grips != null) host._grips.Remove(item);
                }
                catch (System.Exception e) { MelonLogger.Warning("Game grips: a grip did not let go cleanly. " + e.Message); }
                // The destroy runs outside the try, so the object is removed even when detaching
                // threw.
                Object.Destroy(item.gameObject);
            }
        }

        // While a hand is being placed on one of our items, the item's colliders stop being
        // obstacles to that hand.

        private class Pass
        {
            /// <summary>
            /// Native pointer value. ForgetLevel resets it to zero.
            /// </summary>
            public System.IntPtr held;
            public Rigidbody body;
            /// <summary>
            /// -1 is the value End and ForgetLevel reset it to.
            /// </summary>
            public float endAt = -1f;
            /// <summary>
            /// Set pairs every collider in this list with every collider in solids.
            /// </summary>
            public readonly List<Collider> hand = new();
            public readonly List<Collider> solids = new();
        }
        /// <summary>
        /// Index 0 is driven by the left hand and index 1 by the right, as Update passes them.
        /// </summary>
        private static readonly Pass[] passes = { new(), new() };   // left, right

        public static void Update()
        {
            // Any exception from either hand is swallowed, so this per-frame call never throws out
            // to its caller.
            try
            {
                Track(Player.LeftHand, passes[0]);
                Track(Player.RightHand, passes[1]);
            }
            catch { }
        }

        // An item is ours when one of its children carries our name prefix.
        private static bool Ours(Rigidbody body)
        {
            // Only direct children are checked. The "ValneLio" prefix covers the box grip, the
            // handle and the collider objects these files name.
            if (body == null) return false;
            var t = body.transform;
            for (var i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (c != null && c.name.StartsWith("ValneLio", System.StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Makes one IgnoreCollision call per hand and solid pair. For example, 2 hand colliders
        /// and 3 solids give 6 calls.
        /// </summary>
        private static void Set(Pass pass, bool ignore)
        {
            foreach (var h in pass.hand)
            {
                if (h == null) continue;
                foreach (var k in pass.solids)
                    if (k != null) Physics.IgnoreCollision(h, k, ignore);
            }
        }

        private static void End(Pass pass)
        {
            // Collisions are restored only while the body still exists; a destroyed Unity object
            // compares equal to null.
            if (pass.body != null) Set(pass, false);
            pass.body = null;
            pass.endAt = -1f;
            pass.hand.Clear();
            pass.solids.Clear();
        }

        // At level changes the scene, and the things in it, are gone, so what we kept about
        // them is dropped.
        public static void ForgetLevel()
        {
            // Grips are not destroyed here, and ignored collisions are not restored; only the
            // records are dropped.
            made.Clear();
            foreach (var pass in passes)
            {
                pass.held = System.IntPtr.Zero;
                pass.body = null;
                pass.endAt = -1f;
                pass.hand.Clear();
                pass.solids.Clear();
            }
        }
    }
}
