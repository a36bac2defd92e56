// Stand-in for BoneLib's Player (BoneLib.Player): the player's rig and its parts, read from the
// stand-in game's player rig (StandIn.Game.Player). Like BoneLib, it forgets them when its
// RigManager-destroyed handler runs (Hooking.OnRigManagerDestroyed), until a new player rig is in.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        static RigManager forgotten;

        public static RigManager RigManager
        {
            get
            {
                RigManager rig = StandIn.Game.Player;
                return rig == null || ReferenceEquals(rig, forgotten) ? null : rig;
            }
        }

        public static OpenControllerRig ControllerRig
        {
            get
            {
                RigManager rig = RigManager;
                return rig != null && rig.ControllerRig != null ? rig.ControllerRig : null;
            }
        }

        public static Transform Head
        {
            get
            {
                PhysicsRig body = Body;
                return body != null && body.m_head != null ? body.m_head : null;
            }
        }

        public static Hand LeftHand
        {
            get
            {
                PhysicsRig body = Body;
                return body != null && body.leftHand != null ? body.leftHand : null;
            }
        }

        public static Hand RightHand
        {
            get
            {
                PhysicsRig body = Body;
                return body != null && body.rightHand != null ? body.rightHand : null;
            }
        }

        /// <summary>The component of type T on what the hand holds (or above it), or null.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            if (hand == null) return null;
            GameObject held = hand.m_CurrentAttachedGO;
            if (held == null) return null;
            T found = held.GetComponentInParent<T>();
            return found != null ? found : null;
        }

        static PhysicsRig Body
        {
            get
            {
                RigManager rig = RigManager;
                return rig != null && rig.physicsRig != null ? rig.physicsRig : null;
            }
        }

        /// <summary>BoneLib's handler forgets the player's rig as it stands now.</summary>
        internal static void Forget() { forgotten = StandIn.Game.Player; }
    }
}
