// Stand-in for the game's physics on loose things in flight: each frame a loose body that moves
// and that no hand holds (a root with a non-kinematic Rigidbody, on no rig) flies by its velocity
// under gravity and comes to rest on what is under it. A body at rest stays where it is.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StandIn
{
    public static partial class Game
    {
        static void Fly()
        {
            float dt = Time.deltaTime;
            foreach (Rigidbody b in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (b.isKinematic || b.velocity.sqrMagnitude < 1e-6f || b.transform.parent != null || b.GetComponent<RigManager>() != null) continue;
                if (System.Array.Exists(b.GetComponentsInChildren<Grip>(), g => g.HasAttachedHands())) continue;
                Collider[] own = b.GetComponentsInChildren<Collider>();
                if (own.Length == 0) continue;
                float bottom = float.PositiveInfinity;
                foreach (Collider c in own) bottom = Mathf.Min(bottom, c.bounds.min.y);
                float floor = Under(b, own, bottom);
                if (b.useGravity) b.velocity += Physics.gravity * dt;
                Vector3 step = b.velocity * dt;
                if (bottom + step.y <= floor)
                {
                    // It lands: on the top of what is under it, and stays.
                    step.y = floor - bottom;
                    b.velocity = Vector3.zero;
                    b.angularVelocity = Vector3.zero;
                }
                b.transform.position += step;
            }
        }

        /// <summary>The height of the fixed top under a body's lowest point (far down when none).</summary>
        static float Under(Rigidbody b, Collider[] own, float bottom)
        {
            Vector3 from = b.worldCenterOfMass;
            from.y = Mathf.Max(from.y, bottom + 0.01f);
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 100f, -1, QueryTriggerInteraction.Ignore))
            {
                if (System.Array.IndexOf(own, h.collider) >= 0 || h.collider.GetComponentInParent<RigManager>() != null) continue;
                if (h.point.y > bottom + 0.01f) continue;
                return h.point.y;
            }
            return -1000f;
        }
    }
}
