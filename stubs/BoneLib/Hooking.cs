// Stand-in for BoneLib's Hooking (BoneLib.Hooking): the game events BoneLib hands on to mods. The
// stand-in game calls GripAttached / GripDetached when a hand takes hold of a grip or lets go, and
// RigDestroyed when any RigManager is destroyed (from RigManager.OnDestroy).
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace BoneLib
{
    public static partial class Hooking
    {
        public static event Action<Grip, Hand> OnGripAttached;
        public static event Action<Grip, Hand> OnGripDetached;

        /// <summary>From the game: a hand has taken hold of a grip.</summary>
        public static void GripAttached(Grip grip, Hand hand) => Fire(OnGripAttached, grip, hand, nameof(OnGripAttached));

        /// <summary>From the game: a hand has let go of a grip.</summary>
        public static void GripDetached(Grip grip, Hand hand) => Fire(OnGripDetached, grip, hand, nameof(OnGripDetached));

        /// <summary>
        /// From the game: a RigManager is being destroyed. BoneLib's handler does not ask which
        /// one: it takes any for the player's.
        /// </summary>
        public static void RigDestroyed(RigManager rig) => OnRigManagerDestroyed();

        /// <summary>BoneLib's own bookkeeping when a RigManager goes: the player's references are dropped.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnRigManagerDestroyed()
        {
            Player.Forget();
        }

        /// <summary>Each handler is called in turn; one that throws is logged and the others still run.</summary>
        static void Fire(Action<Grip, Hand> handlers, Grip grip, Hand hand, string name)
        {
            if (handlers == null) return;
            foreach (Action<Grip, Hand> h in handlers.GetInvocationList())
            {
                try { h(grip, hand); }
                catch (Exception e) { MelonLogger.Error("BoneLib " + name + ": " + e); }
            }
        }
    }
}
