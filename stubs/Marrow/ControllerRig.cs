// Stand-in for the Marrow SDK's controller rig (Il2CppSLZ.Marrow.OpenControllerRig). Its
// OnEarlyUpdate (called by the stand-in game's frame loop for every rig) does plainly what the game
// does for these callers: it poses the headset and controllers from the XR devices, walks the rig by
// the left stick, turns it by the right, jumps on A, keeps its feet on the floor, lays the physics
// rig over that, and lets each hand take hold of the grip its fist closes on.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class ControllerRig : Rig
    {
        public Transform vrRoot;
        public Transform headset;
        public BaseController leftController;
        public BaseController rightController;
        public SimpleTransform leftHandOffset = new SimpleTransform { rotation = Quaternion.identity, scale = Vector3.one };
        public SimpleTransform rightHandOffset = new SimpleTransform { rotation = Quaternion.identity, scale = Vector3.one };
    }

    public partial class OpenControllerRig : ControllerRig
    {
        public enum DirectionMode { HeadDirection, ControllerDirection }
        public enum CurveMode { Linear, Curved }
        public enum VertState { Default, Crouch }
        public static Il2CppSystem.Action<bool> OnPauseStateChange;
        public DirectionMode directionMode;
        public CurveMode curveMode;
        public VertState vrVertState;
        public bool isRightHanded = true;
        public float degreesPerSnap = 30f;
        public float snapDegreesPerFrame = 30f;
        public float maxVelocity = 3f;
        public bool quickmenuEnabled = true;
        public bool _timeInput = true;
        public Il2CppReferenceArray<Camera> cameras = new Il2CppReferenceArray<Camera>(0);
        public System.Action onLastCameraUpdate;
        public Il2CppSLZ.VRMK.Avatar _player => manager != null ? manager.avatar : null;
        float fall;
        bool snapped;

        public void ProcessesWristOffset() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeginCameraRendering() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEarlyUpdate()
        {
            var xr = MarrowGame.xr;
            if (manager == null || xr == null) return;
            float dt = Time.deltaTime;
            PhysicsRig body = manager.physicsRig;
            Transform[] laid = { body.feet.transform, body.m_pelvis, body.m_chest, body.m_head };
            Vector3[] was = Array.ConvertAll(laid, t => t.position);
            headset.localPosition = xr.HMD.Position;
            headset.localRotation = xr.HMD.Rotation;
            Pose(leftController, xr.LeftController);
            Pose(rightController, xr.RightController);
            Transform root = manager.transform;

            // Turning: the right stick's x snaps the rig round the headset.
            Vector2 turn = xr.RightController.Joystick2DAxis;
            ProcessSecondaryThumbstick(ref turn);

            Hand lh = manager.physicsRig.leftHand, rh = manager.physicsRig.rightHand;
            // Seated: the car goes by the right stick and the wheel, and the rig rides in it.
            Vector3? pinned = manager.activeSeat != null ? null : Pinned(lh, leftController) ?? Pinned(rh, rightController);
            if (manager.activeSeat != null)
            {
                manager.activeSeat.GetComponentInParent<StandIn.Car>()?.Drive(xr.RightController.Joystick2DAxis.y);
                manager.activeSeat.Ride();
            }
            else if (pinned.HasValue)
            {
                // A hand pinned to a wall: the body is pulled so the controller comes to the hand.
                root.position += pinned.Value;
                fall = 0f;
            }
            else
            {
                // Walking: the left stick, along the head's (or the left controller's) heading.
                Vector2 stick = Walk(xr.LeftController.Joystick2DAxis);
                Transform dir = directionMode == DirectionMode.ControllerDirection ? leftController.transform : headset;
                Vector3 fwd = Flat(dir.forward), right = Flat(dir.right);
                Vector3 move = (fwd * stick.y + right * stick.x) * (maxVelocity * dt);
                Vector3 feet = Feet();
                if (move.sqrMagnitude > 1e-10f)
                {
                    if (Free(feet + move)) root.position += move;
                    else if (Free(feet + new Vector3(move.x, 0, 0))) root.position += new Vector3(move.x, 0, 0);
                    else if (Free(feet + new Vector3(0, 0, move.z))) root.position += new Vector3(0, 0, move.z);
                }
                // Standing, falling and jumping.
                feet = Feet();
                float floor = Floor(feet, out bool found);
                bool grounded = found && feet.y - floor < 0.05f && fall <= 0f;
                if (grounded && xr.RightController.AButtonDown && (manager.remapHeptaRig == null || manager.remapHeptaRig.jumpEnabled)) fall = 4.6f;
                if (grounded && fall <= 0f) { root.position += Vector3.up * (floor - feet.y); fall = 0f; }
                else
                {
                    fall -= 9.81f * dt;
                    float y = feet.y + fall * dt;
                    if (found && y <= floor && fall <= 0f) { y = floor; fall = 0f; }
                    root.position += Vector3.up * (y - feet.y);
                }
            }
            Lay(laid, was, dt);
            Hands(lh, leftController);
            Hands(rh, rightController);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.zero; }

        void Pose(BaseController c, XRController d)
        {
            if (c == null) return;
            c.device = d;
            c.transform.localPosition = d.Position;
            c.transform.localRotation = d.Rotation;
            c._solvedGrip = d.Grip;
            c._processedIndex = d.IndexFinger; c._processedMiddle = d.MiddleFinger; c._processedRing = d.RingFinger;
            c._processedPinky = d.PinkyFinger; c._processedThumb = d.ThumbFinger;
            c._thumbstick = d.JoystickButton; c._aButton = d.AButton; c._bButton = d.BButton;
            c._primaryInteractionButton = d.TriggerButton; c._secondaryInteractionButton = d.GripButton;
        }

        /// <summary>The feet: the floor point under the headset, at the physics rig's feet height.</summary>
        Vector3 Feet()
        {
            Vector3 f = manager.physicsRig.feet.transform.position;
            return new Vector3(headset.position.x, f.y, headset.position.z);
        }

        bool Own(Collider c) => c.GetComponentInParent<RigManager>() == manager;

        bool Free(Vector3 feet)
        {
            foreach (Collider c in Physics.OverlapCapsule(feet + Vector3.up * 0.55f, feet + Vector3.up * 1.5f, 0.2f, -1, QueryTriggerInteraction.Ignore))
            {
                if (Own(c)) continue;
                Rigidbody b = c.attachedRigidbody;
                if (b == null || b.isKinematic) return false;
            }
            return true;
        }

        float Floor(Vector3 feet, out bool found)
        {
            found = false;
            float best = float.NegativeInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(feet + Vector3.up * 0.5f, Vector3.down, 50f, -1, QueryTriggerInteraction.Ignore))
            {
                if (Own(h.collider) || h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
                if (h.point.y > best) { best = h.point.y; found = true; }
            }
            return best;
        }

        // Where the physics rig's body parts go: the head at the headset, the feet on the floor
        // under it, pelvis and chest between, all facing the head's heading. Each moves at the
        // speed of its move since the frame began (was: where the laid bodies were then).
        void Lay(Transform[] laid, Vector3[] was, float dt)
        {
            PhysicsRig p = manager.physicsRig;
            Vector3 feet = Feet();
            Vector3 face = Flat(headset.forward);
            Quaternion yaw = face == Vector3.zero ? root.rotation : Quaternion.LookRotation(face);
            float height = Mathf.Max(0.4f, headset.position.y - feet.y);
            if (p.ragdolled)
            {
                // Limp: the body lies on the floor along its heading, and comes to rest there.
                foreach (Rigidbody b in p.GetComponentsInChildren<Rigidbody>()) if (!b.isKinematic) b.velocity = Vector3.zero;
                Quaternion flat = yaw * Quaternion.Euler(-90f, 0f, 0f);
                p.m_pelvis.SetPositionAndRotation(feet + Vector3.up * 0.15f, flat);
                p.m_chest.SetPositionAndRotation(feet + Vector3.up * 0.15f + face * 0.4f, flat);
                p.m_head.SetPositionAndRotation(feet + Vector3.up * 0.15f + face * 0.75f, flat);
                return;
            }
            p.feet.transform.SetPositionAndRotation(feet, yaw);
            p.m_pelvis.SetPositionAndRotation(feet + Vector3.up * (height * 0.55f), yaw);
            p.m_chest.SetPositionAndRotation(feet + Vector3.up * (height * 0.78f), yaw);
            p.m_head.SetPositionAndRotation(headset.position, headset.rotation);
            for (int i = 0; i < laid.Length; i++)
            {
                Rigidbody b = laid[i].GetComponent<Rigidbody>();
                if (b != null && !b.isKinematic && dt > 0f) b.velocity = (laid[i].position - was[i]) / dt;
            }
        }
        Transform root => manager.transform;

        static ConfigurableJoint Pin(Hand h)
        {
            if (h == null || h.rb == null) return null;
            foreach (ConfigurableJoint j in h.rb.GetComponents<ConfigurableJoint>())
                if (j.connectedBody == null && j.xMotion == ConfigurableJointMotion.Locked) return j;
            return null;
        }

        // How far the body must move for the controller to meet its pinned hand; null when no hand is pinned.
        static Vector3? Pinned(Hand h, BaseController c)
        {
            ConfigurableJoint j = Pin(h);
            if (j == null || c == null) return null;
            Vector3 palm = h.rb.transform.TransformPoint(j.anchor);
            return j.connectedAnchor - (c.transform.position + (palm - h.transform.position));
        }

        void Hands(Hand h, BaseController c)
        {
            if (h == null || c == null) return;
            ConfigurableJoint pin = Pin(h);
            if (pin == null) h.transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
            else
            {
                // A pinned hand turns with the controller but its palm stays at the pin.
                h.transform.rotation = c.transform.rotation;
                h.transform.position += pin.connectedAnchor - h.transform.TransformPoint(pin.anchor);
            }
            // A closed fist takes the nearest grip within reach of the palm; an opened one lets go.
            bool fist = c._solvedGrip >= OpenController.grabThreshold;
            if (!fist && h.held != null) h.DetachObject();
            if (!fist) h.takenFrom = false;
            if (fist && h.held == null && !h.takenFrom && Pin(h) == null && c.device != null && c.device.GripButtonDown | c._solvedGrip >= 0.99f)
            {
                Vector3 palm = h.palmPositionTransform != null ? h.palmPositionTransform.position : h.transform.position;
                Grip best = null;
                float bestD = 0.12f;
                foreach (Grip g in FindObjectsOfType<Grip>())
                {
                    // Not its own body; what hangs in its own slots is drawn by the grip.
                    if (g.GetComponentInParent<RigManager>() == manager && g.GetComponentInParent<InventorySlotReceiver>() == null) continue;
                    float d = g.DistanceTo(palm);
                    if (d < bestD) { bestD = d; best = g; }
                }
                if (best != null)
                {
                    // Another body's hold is taken over; this body's other hand holds it with this one.
                    foreach (Hand other in best.attachedHands.ToArray())
                        if (other.manager != manager) { other.takenFrom = true; other.DetachObject(); }
                    h.AttachObject(best);
                }
            }
            h.Carry();
            // A trigger pulled on a held gun fires it.
            if (h.held != null && c.device != null && c.device.TriggerButtonDown) h.held.GetComponentInParent<Gun>()?.Fire();
        }
    }
}
