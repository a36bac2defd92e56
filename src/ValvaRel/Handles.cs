/*
 * Makes handle grips under an item: a TargetGrip that holds the hand where it grabs, or a
 * CylinderGrip the hand can slide along. Fixed and Sliding both go through Make. Make looks up the
 * hand shape with Pose, builds a trigger capsule and its target child, configures the grip, and
 * records it per rigidbody. Pose caches shapes it finds and remembers names it could not find. It
 * searches loaded assets first, then the game's hand-pose bundles. Clear destroys one body's
 * handles, and ForgetLevel drops the records and any cached shape that no longer exists.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValvaRel
{
    // Handles made from the game's own grips: a TargetGrip for one the hand holds where it takes
    // it, or a CylinderGrip for one the hand slides along.
    public static class Handles
    {
        private const int GripLayer = 15;

        /// <summary>
        /// Every handle Make builds uses this shape.
        /// </summary>
        public const string HandleShape = "CylinderGripSmall";

        // The game's hand shapes found so far, by name.
        private static readonly Dictionary<string, HandPose> poses = new();
        // Per item, the handles made for its body.
        private static readonly Dictionary<System.IntPtr, List<Grip>> made = new();

        // The game's own HandPose asset of that name, taken from what is loaded, or else from the
        // game's hand-pose bundles on disk.
        public static HandPose Pose(string name)
        {
            // A cached shape that Unity has since destroyed compares equal to null, so it is
            // searched for again.
            if (poses.TryGetValue(name, out var pose) && pose != null) return pose;
            // A name that failed once is not searched again; ForgetLevel leaves this set alone.
            if (missing.Contains(name)) return null;
            try
            {
                foreach (var hp in Resources.FindObjectsOfTypeAll<HandPose>())
                    if (hp != null && string.Equals(hp.name, name, System.StringComparison.OrdinalIgnoreCase)) { pose = hp; break; }
                if (pose == null) pose = FromFile(name);
            }
            catch (System.Exception e) { MelonLogger.Warning("Handles: the hand shape " + name + " could not be read: " + e.Message); }
            if (pose == null) { missing.Add(name); MelonLogger.Warning("Handles: the game's hand shape " + name + " was not found; items keep their old grip"); return null; }
            // This flag keeps Resources.UnloadUnusedAssets from unloading the cached shape.
            pose.hideFlags = HideFlags.DontUnloadUnusedAsset;
            poses[name] = pose;
            MelonLogger.Msg("Handles: using the game's hand shape " + pose.name);
            return pose;
        }

        private static readonly HashSet<string> missing = new();

        private static HandPose FromFile(string name)
        {
            var folder = System.IO.Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", "deduped_assets_handpose");
            if (!System.IO.Directory.Exists(folder)) return null;
            // For example, "CylinderGripSmall" becomes the pattern "cylindergripsmall_*.bundle".
            // Only the first file found is used.
            var found = System.IO.Directory.GetFiles(folder, name.ToLowerInvariant() + "_*.bundle");
            if (found.Length == 0) return null;
            var bundle = AssetBundle.LoadFromFile(found[0]);
            if (bundle == null)
            {
                // The bundle may already be loaded by the game; look for the shape among the
                // loaded ones.
                var wanted = System.IO.Path.GetFileName(found[0]).ToLowerInvariant();
                // Falls back to any loaded bundle whose name contains the lowercased shape name,
                // and returns the first HandPose inside it.
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles_Native())
                    if (b != null && b.name.ToLowerInvariant().Contains(name.ToLowerInvariant()))
                    {
                        foreach (var p in b.LoadAllAssets()) { var hp = p != null ? p.TryCast<HandPose>() : null; if (hp != null) return hp; }
                    }
                MelonLogger.Warning("Handles: " + wanted + " could not be opened");
                return null;
            }
            HandPose pose = null;
            try { foreach (var p in bundle.LoadAllAssets()) { var hp = p != null ? p.TryCast<HandPose>() : null; if (hp != null) { pose = hp; break; } } }
            finally { bundle.Unload(false); }
            return pose;
        }


        public static Grip Fixed(Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids, bool eitherWay = true, bool forcePull = true)
        {
            return Make(false, body, parent, centre, axis, across, radius, halfLength, solids, eitherWay, forcePull);
        }

        /// <summary>
        /// A sliding handle always accepts either end of its axis.
        /// </summary>
        public static Grip Sliding(Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids, bool forcePull = true)
        {
            return Make(true, body, parent, centre, axis, across, radius, halfLength, solids, true, forcePull);
        }

        private static Grip Make(bool sliding, Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids, bool eitherWay, bool forcePull)
        {
            try
            {
                var host = body != null ? body.GetComponentInParent<InteractableHost>() : null;
                var pose = Pose(HandleShape);
                // A null body leads to a null host, so this also returns null for a missing body.
                if (host == null || pose == null || parent == null) return null;

                axis = axis.normalized;
                // Makes across perpendicular to the axis. If across was zero or parallel to the
                // axis, the projection normalizes to zero and fails the 0.5 check. The fallback
                // then uses up, or forward when the axis is nearly vertical; for example, axis (0,
                // 1, 0) has |y| = 1 and takes forward.
                across = Vector3.ProjectOnPlane(across, axis).normalized;
                if (across.sqrMagnitude < 0.5f) across = Vector3.ProjectOnPlane(Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward, axis).normalized;

                var go = new GameObject("ValneLioHandle");
                go.SetActive(false);
                go.layer = GripLayer;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = centre;
                // LookRotation sets local Z to across and local Y to axis, so the capsule's Y
                // direction runs along the handle.
                go.transform.localRotation = Quaternion.LookRotation(across, axis);
                go.transform.localScale = Vector3.one;

                // A little thicker than the handle, and as long as its run plus the rounded ends.
                var col = go.AddComponent<CapsuleCollider>();
                col.isTrigger = true;
                col.direction = 1;                  // local Y, the handle's run
                // For example, radius 0.02 and halfLength 0.1 give a collider radius of max(0.04,
                // 0.035) = 0.04 and a height of 0.2 + 0.08 = 0.28.
                col.radius = Mathf.Max(radius + 0.02f, 0.035f);
                col.height = halfLength * 2f + col.radius * 2f;

                var tgo = new GameObject("ValneLioHandleTarget");
                tgo.transform.SetParent(go.transform, false);
                // The target's forward is the handle's run and its up is the across direction.
                tgo.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

                TargetGrip grip;
                if (sliding)
                {
                    var cyl = go.AddComponent<CylinderGrip>();
                    cyl.dynamicFriction = 0.7f;
                    cyl.staticFriction = 0.9f;
                    // The hand can slide up to halfLength from the centre, with capped ends on
                    // both sides.
                    cyl.limit = halfLength;
                    cyl.hasCapA = true;
                    cyl.hasCapB = true;
                    cyl.ignoreFlipOnZ = false;
                    cyl.rotationalFrictionMult = 1f;
                    cyl.aspectRatio = 2f;
                    cyl.variableRadius = false;
                    cyl.RadiusCurve = new AnimationCurve();
                    grip = cyl;
                }
                else
                {
                    grip = go.AddComponent<TargetGrip>();
                }
                grip.isThrowable = true;
                grip.ignoreGripTargetOnAttach = false;
                grip.handPose = pose;
                grip.primaryMovementAxis = Vector3.forward;
                grip.secondaryMovementAxis = Vector3.up;
                grip.gripOptions = (InteractionOptions)8;
                // This is higher than the priority 1 that GameGrips.Box gives its box grip.
                grip.priority = 3f;
                grip.minBreakForce = float.PositiveInfinity;
                grip.maxBreakForce = float.PositiveInfinity;
                grip.defaultGripDistance = float.PositiveInfinity;
                grip.radius = radius;
                grip.targetTransform = tgo.transform;
                grip.rotationLimit = 180f;
                grip.rotationPriorityBuffer = 20f;
                grip.targetFlipOnPrimaryAxis = eitherWay;  // eitherWay: whichever end of the axis the hand reaches
                grip.targetFlipOnTertiaryAxis = false;
                // The curve is flat at -30 below -50 degrees and flat at 30 above 50 degrees, and
                // passes through 0 at 0.
                var curve = new AnimationCurve();
                curve.AddKey(-180f, -30f);
                curve.AddKey(-50f, -30f);
                curve.AddKey(0f, 0f);
                curve.AddKey(50f, 30f);
                curve.AddKey(180f, 30f);
                grip.handleAmplifyCurve = curve;

                // The item's solid colliders; triggers are left out.
                var solidList = new List<Collider>();
                // A null list gives an empty array.
                if (solids != null)
                    foreach (var sc in solids)
                        if (sc != null && !sc.isTrigger) solidList.Add(sc);
                var extra = new Il2CppReferenceArray<Collider>(solidList.Count);
                for (var i = 0; i < solidList.Count; i++) extra[i] = solidList[i];
                grip.additionalGripColliders = extra;
                grip.gripColliders = new Il2CppReferenceArray<Collider>(0);

                if (forcePull)
                {
                    var pull = go.GetComponent<ForcePullGrip>();
                    if (pull == null) pull = go.AddComponent<ForcePullGrip>();
                    pull._grip = grip;
                    pull.maxSpeed = float.PositiveInfinity;
                }
                go.SetActive(true);

                // The entity is looked up from the parents only when activation left it unset.
                if (grip._marrowEntity == null) grip._marrowEntity = body.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
                host.DecorateHostOnChildGrips(go.transform);
                // Recording under the body's pointer lets Clear find this handle.
                if (!made.TryGetValue(body.Pointer, out var list)) made[body.Pointer] = list = new List<Grip>();
                list.Add(grip);
                return grip;
            }
            catch (System.Exception e) { MelonLogger.Warning("Handles: a handle could not be made: " + e); return null; }
        }

        public static void Clear(Rigidbody body)
        {
            // Only handles made here are affected; box grips from GameGrips are tracked and
            // cleared separately.
            if (body == null || !made.TryGetValue(body.Pointer, out var list)) return;
            made.Remove(body.Pointer);
            var host = body.GetComponentInParent<InteractableHost>();
            foreach (var g in list)
            {
                if (g == null) continue;
                try
                {
                    // Held handles are detached and dropped from the host's list. The object is
                    // destroyed even if that step threw.
                    if (g.attachedHands != null && g.attachedHands.Count > 0) g.ForceDetach();
                    if (host != null && host._grips != null) host._grips.Remove(g);
                }
                catch (System.Exception e) { MelonLogger.Warning("Handles: a handle did not let go cleanly. " + e.Message); }
                Object.Destroy(g.gameObject);
            }
        }

        public static void ForgetLevel()
        {
            // Handle records are dropped without destroying anything. Cached shapes are evicted
            // only when Unity has destroyed them, while live shapes and missing names are kept.
            made.Clear();
            var stale = new List<string>();
            foreach (var p in poses) if (p.Value == null) stale.Add(p.Key);
            foreach (var s in stale) poses.Remove(s);
        }
    }
}
