// Stand-in for the Marrow SDK's grips as ValvaRel sets them up (Il2CppSLZ.Marrow): the settings a
// grip carries (axes, break forces, priority, hand poses, extra colliders), the box grip's faces,
// edges and corners, the target and cylinder grips of handles, the force pull, and the host that
// takes in the grips made under it.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    [Flags] public enum InteractionOptions { }

    public partial class Grip
    {
        public bool ignoreGripTargetOnAttach;
        public Vector3 primaryMovementAxis = Vector3.forward;
        public Vector3 secondaryMovementAxis = Vector3.up;
        public InteractionOptions gripOptions;
        public float priority = 1f;
        public float minBreakForce = float.PositiveInfinity;
        public float maxBreakForce = float.PositiveInfinity;
        public float defaultGripDistance = float.PositiveInfinity;
        public float rotationLimit = 180f;
        public float rotationPriorityBuffer;
        public bool targetFlipOnPrimaryAxis;
        public bool targetFlipOnTertiaryAxis;
        public AnimationCurve handleAmplifyCurve;
        /// <summary>Solid colliders of the item that also count as this grip.</summary>
        public Il2CppReferenceArray<Collider> additionalGripColliders = new Il2CppReferenceArray<Collider>(0);
        public MarrowEntity _marrowEntity;
    }

    public partial class BoxGrip
    {
        [Flags] public enum Faces { }
        [Flags] public enum Edges { }
        [Flags] public enum Corners { }
        public float sandwichSize;
        public float edgePadding;
        public HandPose sandwichHandPose, edgeHandPose, cornerHandPose, faceHandPose;
        public float edgeHandPoseRadius, cornerHandPoseRadius, faceHandPoseRadius;
        public bool canBeSandwichedGrabbed, canBeEdgeGrabbed, canBeCornerGrabbed, canBeFaceGrabbed;
        public Faces enabledFaces, forceGrabFace, forceGrabTop;
        public Edges enabledEdges;
        public Corners enabledCorners;
        public BoxCollider _boxCollider;
    }

    /// <summary>A grip the hand takes at its target, in its hand pose.</summary>
    public partial class TargetGrip : Grip
    {
        public HandPose handPose;
        public Transform targetTransform;
    }

    /// <summary>A grip the hand slides along, up to limit either way from its centre.</summary>
    public partial class CylinderGrip
    {
        public float dynamicFriction, staticFriction, limit;
        public bool hasCapA, hasCapB, ignoreFlipOnZ, variableRadius;
        public float rotationalFrictionMult = 1f;
        public float aspectRatio = 1f;
        public AnimationCurve RadiusCurve;
    }

    /// <summary>Lets a hand pull its grip to itself from afar.</summary>
    public partial class ForcePullGrip : MonoBehaviour
    {
        public Grip _grip;
        public float maxSpeed;
    }

    public partial class InteractableHost
    {
        /// <summary>The grips the host answers for.</summary>
        public List<Grip> _grips = new List<Grip>();

        /// <summary>Takes in every grip under the transform that the host does not have yet.</summary>
        public void DecorateHostOnChildGrips(Transform under)
        {
            if (under == null) return;
            foreach (Grip g in under.GetComponentsInChildren<Grip>(true))
                if (!_grips.Contains(g)) _grips.Add(g);
        }
    }
}
