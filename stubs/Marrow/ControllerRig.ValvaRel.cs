// Stand-in for the Marrow SDK's locomotion steps (Il2CppSLZ.Marrow: RemapRig.ApplyMovement and
// OpenControllerRig's thumbstick turning), the methods ValvaRel's InputBlock patches. A rig's
// OnEarlyUpdate walks by what ApplyMovement let through and turns through ProcessSecondaryThumbstick.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class RemapRig
    {
        /// <summary>The walk this frame's stick asks for (length up to 1).</summary>
        internal Vector2 move;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMovement(ref Vector2 axis, ref bool inputPressed)
        {
            move = inputPressed ? Vector2.ClampMagnitude(axis, 1f) : Vector2.zero;
        }
    }

    public partial class OpenControllerRig
    {
        /// <summary>The left stick as the remap rig takes it: what the body walks by.</summary>
        Vector2 Walk(Vector2 stick)
        {
            RemapRig remap = manager.remapHeptaRig;
            if (remap == null) return Vector2.ClampMagnitude(stick, 1f);
            bool pressed = stick.sqrMagnitude > 1e-6f;
            remap.ApplyMovement(ref stick, ref pressed);
            return remap.move;
        }

        /// <summary>The right stick: pushed past 0.7 sideways it snaps the rig round once, until let back under 0.3.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessSecondaryThumbstick(ref Vector2 axis)
        {
            if (Mathf.Abs(axis.x) > 0.7f && !snapped)
            {
                snapped = true;
                SnapRotate(Mathf.Sign(axis.x) * degreesPerSnap);
            }
            else if (Mathf.Abs(axis.x) < 0.3f) snapped = false;
        }

        /// <summary>Turns the rig round the headset by the degrees at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SnapRotate(float degrees)
        {
            manager.transform.RotateAround(headset.position, Vector3.up, degrees);
        }

        /// <summary>Turns the rig round the headset at degrees a second, for this frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SmoothRotate(float degreesPerSecond)
        {
            manager.transform.RotateAround(headset.position, Vector3.up, degreesPerSecond * Time.deltaTime);
        }
    }
}
