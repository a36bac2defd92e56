using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel
{
    public static partial class GameGrips
    {
        // A pass begins when the hand takes hold of one of our items and ends PassLingers seconds
        // later, once the hand is in place. The grip held is remembered, so holding on to it does
        // not begin another pass; letting go and taking hold again does.
        private static void Track(Hand hand, Pass pass)
        {
            if (pass.body != null && Time.time >= pass.endAt) End(pass);
            var held = hand != null ? hand.m_CurrentAttachedGO : null;
            var now = held != null ? held.Pointer : System.IntPtr.Zero;
            if (now == pass.held) return;
            pass.held = now;
            var body = held != null ? held.GetComponentInParent<Rigidbody>() : null;
            if (body == null || !Ours(body)) return;
            End(pass);
            pass.body = body;
            pass.endAt = Time.time + PassLingers;
            foreach (var c in hand.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger) pass.hand.Add(c);
            // The same solids the box grip is given: the body's own, enabled and not triggers.
            foreach (var c in body.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger && c.enabled && c.attachedRigidbody == body) pass.solids.Add(c);
            Set(pass, true);
        }
    }
}
