using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    /// Doppel's walls. While a hand is in a fist with nothing held, closing it
    /// next to a static surface pins it there: a world-space joint with its
    /// position locked and its rotation free, held until the fist opens.
    public static class WallGrab
    {
        private class Held
        {
            public Hand hand;
            public ConfigurableJoint joint;
        }
        /// <summary>
        /// Both maps are keyed by the hand's native pointer, so one entry stands for one hand
        /// across frames.
        /// </summary>
        private static readonly Dictionary<nint, Held> held = new();
        private static readonly Dictionary<nint, float> closedAt = new();

        // The player's own hands are left alone when the older "Bot Player"
        // mod is loaded.
        private static bool? oldMod;
        private static bool OldMod
        {
            get
            {
                if (!oldMod.HasValue)
                {
                    // Set before the scan so the loaded-mod list is walked only once.
                    oldMod = false;
                    foreach (var m in MelonMod.RegisteredMelons)
                        if (m.Info.Name == "Bot Player") oldMod = true;
                }
                return oldMod.Value;
            }
        }

        public static bool Holding(Hand hand) =>
            hand != null && held.ContainsKey(hand.Pointer);

        public static void Update()
        {
            // Turning the setting off releases every hold at once rather than leaving joints in
            // place.
            if (Tuning.F("wallgrab", 1f) < 0.5f) { DropAll(); return; }
            try
            {
                if (!OldMod && BoneLib.Player.RigManager != null)
                {
                    Watch(BoneLib.Player.LeftHand,  BoneLib.Player.ControllerRig?.leftController);
                    Watch(BoneLib.Player.RightHand, BoneLib.Player.ControllerRig?.rightController);
                }

                foreach (var d in Doppel.All)
                {
                    var rig = d.Rig;
                    if (rig == null || rig.physicsRig == null || rig.ControllerRig == null) continue;
                    Watch(rig.physicsRig.leftHand,  rig.ControllerRig.leftController);
                    Watch(rig.physicsRig.rightHand, rig.ControllerRig.rightController);
                }

                // Forget any hold whose hand or joint is gone.
                List<nint> dead = null;
                foreach (var kv in held)
                {
                    if (kv.Value.hand == null || kv.Value.joint == null)
                        (dead ??= []).Add(kv.Key);
                }
                if (dead != null) foreach (var k in dead) held.Remove(k);
            }
            catch (Exception)
            {
            }
        }

        private static void Watch(Hand hand, BaseController c)
        {
            if (hand == null || c == null) return;
            bool made = c._solvedGrip >= OpenController.grabThreshold
                        && hand.m_CurrentAttachedGO == null;
            // Opening the fist clears its start time, so the next close starts a fresh window.
            if (!made) { closedAt.Remove(hand.Pointer); Release(hand); return; }
            if (!closedAt.TryGetValue(hand.Pointer, out var since)) closedAt[hand.Pointer] = since = Time.time;
            // Only a fist that has just closed grabs: after a short wait, and
            // not once it has been closed for a while.
            if (!Holding(hand) && Time.time - since > Tuning.F("wallgrab.wait", 0.08f)
                && Time.time - since < 0.6f)
                Take(hand);
        }

        private static bool Take(Hand hand)
        {
            Rigidbody b = hand.rb;
            if (b == null) return false;
            Vector3 pos = hand.palmPositionTransform != null
                ? hand.palmPositionTransform.position : hand.transform.position;

            // Something static near the palm that is not part of a rig: a
            // collider with no rigidbody or a kinematic one.
            bool wall = false;
            // Triggers are ignored, and anything under a rig is skipped so a hand cannot pin
            // itself to its own or another body.
            foreach (var col in Physics.OverlapSphere(pos, Tuning.F("wallgrab.reach", 0.1f), -1, QueryTriggerInteraction.Ignore))
            {
                if (col == null || col.GetComponentInParent<RigManager>() != null) continue;
                var body = col.attachedRigidbody;
                // A collider without a rigidbody, or with a kinematic one, counts as static.
                if (body == null || body.isKinematic) { wall = true; break; }
            }
            if (!wall) return false;

            var joint = b.gameObject.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false;
            // The anchor is the palm point in the hand body's local space, and with no connected
            // body the connected anchor is the same point in world space, so the joint starts with
            // no offset to pull.
            joint.anchor = b.transform.InverseTransformPoint(pos);
            joint.connectedAnchor = pos;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            // Position is locked and rotation left free, so the hand can turn about the pinned
            // point.
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            // Infinite break limits keep the joint until Release or DropAll destroys it.
            joint.breakForce = float.PositiveInfinity;
            joint.breakTorque = float.PositiveInfinity;
            held[hand.Pointer] = new Held { hand = hand, joint = joint };
            return true;
        }

        private static void Release(Hand hand)
        {
            if (hand == null || !held.TryGetValue(hand.Pointer, out var h)) return;
            // Removed from the map before the joint is destroyed, so a failed destroy cannot leave
            // a stale entry.
            held.Remove(hand.Pointer);
            if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
        }

        public static void DropAll()
        {
            foreach (var h in held.Values)
                if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
            held.Clear();
            // Clearing start times means a fist already closed must open and close again before it
            // grabs.
            closedAt.Clear();
        }

        public static bool OnWorld(Hand hand, RigManager rig)
        {
            if (hand == null) return false;
            if (Holding(hand)) return true;
            try
            {
                var att = hand.m_CurrentAttachedGO;
                // The rig's own world grip.
                if (att != null && rig != null && rig.worldGrip != null
                    && att == rig.worldGrip.gameObject) return true;
                // Attached to something that does not move on its own.
                if (att != null)
                {
                    // An attachment with no rigidbody above it, or a kinematic one, counts as the
                    // world.
                    var rb = att.GetComponentInParent<Rigidbody>();
                    if (rb == null || rb.isKinematic) return true;
                }
                // A world-space joint with locked position on the hand.
                foreach (var j in hand.rb.GetComponents<ConfigurableJoint>())
                {
                    if (j != null && j.connectedBody == null &&
                        j.xMotion == ConfigurableJointMotion.Locked &&
                        !j.autoConfigureConnectedAnchor) return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
