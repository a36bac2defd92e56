// Stand-in for the Marrow SDK's player rig (Il2CppSLZ.Marrow): RigManager with its physics rig
// (pelvis, chest, head, feet, hands), its controller rig (headset, controllers, vrRoot), inventory
// slots, health and avatar. Built by RigBuilder (Game folder). A rig's OnEarlyUpdate moves it by
// what the XR devices say: headset and controller poses, and the left stick walks it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public OpenControllerRig controllerRig;
        public OpenControllerRig ControllerRig => controllerRig;
        public Inventory inventory;
        public Health health;
        public RemapRig remapHeptaRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Seat activeSeat;
        public Grip worldGrip;
        public AvatarCrateReference _avatarCrate;
        public AvatarCrateReference AvatarCrate => _avatarCrate;

        public void SwapAvatar(Il2CppSLZ.VRMK.Avatar a)
        {
            if (avatar != null && avatar != a) Destroy(avatar.gameObject);
            avatar = a;
            a.transform.SetParent(transform, false);
        }
        public void Teleport(Vector3 feet, bool zeroVelocity)
        {
            // The rig is moved so its feet stand at the spot.
            Vector3 by = feet - physicsRig.feet.transform.position;
            transform.position += by;
            if (zeroVelocity) foreach (Rigidbody b in GetComponentsInChildren<Rigidbody>()) b.velocity = Vector3.zero;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { BoneLib.Hooking.RigDestroyed(this); }
        internal override void Kill()
        {
            if (!destroyed) OnDestroy();
            base.Kill();
        }
    }

    public partial class Rig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_head;
        public Transform m_chest;
        public Transform m_pelvis;
    }

    public partial class PhysicsRig : Rig
    {
        public Hand leftHand;
        public Hand rightHand;
        public GameObject feet;
        public MarrowEntity marrowEntity;
        public bool ballLocoEnabled = true;
        public bool shutdown, ragdolled;
        /// <summary>
        /// These four methods only set or clear the shutdown and ragdolled flags in this stub,
        /// whereas the game's versions change the physics body itself.
        /// </summary>
        public void TurnOnRig() { shutdown = false; }
        public void ShutdownRig() { shutdown = true; }
        public void RagdollRig() { ragdolled = true; }
        public void UnRagdollRig() { ragdolled = false; }
    }

    public enum Handedness { UNDEFINED, LEFT, RIGHT, BOTH }

    public partial class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public RigManager manager;
        public BaseController Controller;
        public Rigidbody rb;
        public Transform palmPositionTransform;
        public GameObject m_CurrentAttachedGO;
        public InventorySlotReceiver _mHoveringReceiver;
        internal Grip held;
        internal Vector3 heldPos;
        internal Quaternion heldRot;
        public Grip AttachedReceiver => held;
        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
        public void OnLevelLoad() { }
        public override string ToString() => name;

        /// <summary>Takes hold of a grip: what it holds follows the hand (as a fixed joint would). A thing
        /// in a slot comes out of it; a grip with a target is held in its pose, the target in the hand.</summary>
        public void AttachObject(Grip g)
        {
            if (g == null || held == g) return;
            if (held != null) DetachObject();
            g.GetComponentInParent<InventorySlotReceiver>()?.DropWeapon();
            held = g;
            m_CurrentAttachedGO = g.gameObject;
            Transform body = g.Body;
            Transform at = g is TargetGrip t && !g.ignoreGripTargetOnAttach && t.targetTransform != null ? t.targetTransform : transform;
            heldRot = Quaternion.Inverse(at.rotation) * body.rotation;
            heldPos = Quaternion.Inverse(at.rotation) * (body.position - at.position);
            g.attachedHands.Add(this);
            BoneLib.Hooking.GripAttached(g, this);
        }
        public void DetachObject()
        {
            Grip g = held;
            if (g == null) return;
            held = null;
            m_CurrentAttachedGO = null;
            g.attachedHands.Remove(this);
            BoneLib.Hooking.GripDetached(g, this);
        }
        /// <summary>Moves what the hand holds with it.</summary>
        internal void Carry()
        {
            if (held == null) return;
            if (!held) { held = null; m_CurrentAttachedGO = null; return; }
            Transform body = held.Body;
            if (Turn(body)) return;
            if (body.GetComponentInParent<RigManager>() != null && held.GetComponentInParent<Rigidbody>() != null
                && held.GetComponentInParent<Rigidbody>().isKinematic) return;
            body.SetPositionAndRotation(transform.position + transform.rotation * heldPos, transform.rotation * heldRot);
        }
    }

    public partial class Grip : MonoBehaviour
    {
        public List<Hand> attachedHands = new List<Hand>();
        public Il2CppReferenceArray<Collider> gripColliders = new Il2CppReferenceArray<Collider>(0);
        public InteractableHost Host => GetComponentInParent<InteractableHost>(true);
        public bool isThrowable = true;
        public float radius = 0.08f;
        public bool HasAttachedHands() => attachedHands.Count > 0;
        public void ForceDetach() { foreach (Hand h in attachedHands.ToArray()) h.DetachObject(); }
        /// <summary>What moves when the grip is held: its rigidbody's object, else the grip's root.</summary>
        internal Transform Body
        {
            get
            {
                Rigidbody b = GetComponentInParent<Rigidbody>(true);
                return b != null ? b.transform : transform.root;
            }
        }
        /// <summary>How far a palm is from taking hold of this grip.</summary>
        internal float DistanceTo(Vector3 p)
        {
            float best = (transform.position - p).magnitude - radius;
            foreach (Collider c in GetComponents<Collider>()) best = Mathf.Min(best, (c.ClosestPoint(p) - p).magnitude);
            return Mathf.Max(0f, best);
        }
    }
    public partial class HandPose : UnityEngine.Object { }
    public partial class BoxGrip : Grip { }
    public partial class CylinderGrip : TargetGrip { }
    public partial class WorldGrip : Grip { }

    public partial class InteractableHost : MonoBehaviour
    {
        public Rigidbody Rb => GetComponentInParent<Rigidbody>(true);
        public List<Hand> _hands = new List<Hand>();
        public bool HasHands => GetComponentsInChildren<Grip>(true).Length > 0 && Array.Exists(GetComponentsInChildren<Grip>(true), g => g.HasAttachedHands());
    }

    public partial class RemapRig : MonoBehaviour
    {
        public bool jumpEnabled = true;
        public bool doubleJump = true;
        public int vertState;
    }

    public partial class Haptor : MonoBehaviour
    {
        public bool hapticsAllowed = true;
    }

    public partial class BaseController : MonoBehaviour
    {
        public Handedness handedness;
        public OpenControllerRig contRig;
        public Haptor haptor;
        public float _processedIndex, _processedMiddle, _processedRing, _processedPinky, _processedThumb;
        public float _solvedGrip;
        public bool _thumbstick, _aButton, _bButton, _primaryInteractionButton, _secondaryInteractionButton;
        internal XRController device;
    }

    public partial class OpenController : BaseController
    {
        public static float grabThreshold = 0.6f;
        /// <summary>
        /// HapticAction has an empty body in this stub, so no vibration is played and all four
        /// arguments are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HapticAction(float delay, float duration, float frequency, float amplitude) { }
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public partial struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }
}
