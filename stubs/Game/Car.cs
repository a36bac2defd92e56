// Stand-in for a car of the game: it goes by what its seated driver's controls say, plainly. The
// right stick's y is the throttle (ahead up to the top speed, back when pulled). The steering wheel,
// turned by the hands that hold it about its joint's axis (which points ahead of the driver), steers
// as the driver takes it (DoppelBot.StartHands): a turn the positive way about that axis turns the
// car right. The front wheels turn a third of the steering wheel's turn, up to 35°, 2.6 m ahead of
// the back ones.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StandIn
{
    public class Car : MonoBehaviour
    {
        public Transform wheel;
        public float topSpeed = 14f;
        public float speed;

        /// <summary>Drives the car one frame by the driver's throttle and its steering wheel (called from the driver's early update).</summary>
        public void Drive(float throttle)
        {
            float dt = Time.deltaTime;
            speed = Mathf.MoveTowards(speed, Mathf.Clamp(throttle, -1f, 1f) * topSpeed, 8f * dt);
            // It turns on an arc of curvature tan(front wheels' angle) / wheelbase.
            float front = Mathf.Clamp(WheelTurn() / 3f, -35f, 35f) * Mathf.Deg2Rad;
            transform.Rotate(Vector3.up, speed * Mathf.Tan(front) / 2.6f * Mathf.Rad2Deg * dt, Space.World);
            Vector3 step = transform.forward * (speed * dt);
            Rigidbody body = GetComponent<Rigidbody>();
            if (Blocked(step)) { speed = 0f; body.velocity = Vector3.zero; return; }
            transform.position += step;
            body.velocity = transform.forward * speed;
        }

        /// <summary>The steering wheel's turn about its joint's axis from its rest (square in the car), in degrees.</summary>
        float WheelTurn()
        {
            ConfigurableJoint j = wheel != null ? wheel.GetComponent<ConfigurableJoint>() : null;
            if (j == null) return 0f;
            Quaternion q = wheel.localRotation;
            Vector3 a = j.axis.normalized;
            return Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(q.x * a.x + q.y * a.y + q.z * a.z, q.w) * Mathf.Rad2Deg);
        }

        /// <summary>A fixed or kinematic thing in the way of the step (the ground, loose things and people aside).</summary>
        bool Blocked(Vector3 step)
        {
            if (step.sqrMagnitude < 1e-10f) return false;
            foreach (RaycastHit h in Physics.SphereCastAll(transform.position + Vector3.up * 0.9f, 0.8f, step.normalized, 1.2f + step.magnitude, -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = h.collider.attachedRigidbody;
                if (h.collider.transform.IsChildOf(transform) || h.normal.y > 0.7f || rb != null && !rb.isKinematic
                    || h.collider.GetComponentInParent<RigManager>() != null) continue;
                return true;
            }
            return false;
        }
    }
}
