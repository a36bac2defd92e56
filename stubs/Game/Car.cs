// Stand-in for a car of the game: it goes by what its seated driver's controls say, plainly. The
// left stick's y is the throttle, the steering wheel's turn about its axis (or else the right
// stick's x) the steering.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StandIn
{
    public class Car : MonoBehaviour
    {
        public Transform wheel;
        public float topSpeed = 14f;
        public float speed;

        /// <summary>Drives the car one frame by the driver's devices (called from the driver's early update).</summary>
        public void Drive(float throttle, float steerStick)
        {
            float dt = Time.deltaTime;
            speed = Mathf.MoveTowards(speed, throttle * topSpeed, 8f * dt);
            float turn = steerStick;
            if (wheel != null)
            {
                float a = Mathf.DeltaAngle(0f, wheel.localEulerAngles.z);
                if (Mathf.Abs(a) > 2f) turn = Mathf.Clamp(-a / 90f, -1f, 1f);
            }
            transform.Rotate(Vector3.up, turn * 40f * dt * Mathf.Clamp(speed / 4f, -1f, 1f), Space.World);
            Vector3 step = transform.forward * (speed * dt);
            // A car stops at what it would drive into (a fixed thing, not its own parts).
            foreach (RaycastHit h in Physics.RaycastAll(transform.position + Vector3.up * 0.6f, step.normalized, 2.1f + step.magnitude, -1, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(transform) && h.collider.attachedRigidbody == null) { speed = 0f; return; }
            transform.position += step;
            GetComponent<Rigidbody>().velocity = transform.forward * speed;
        }
    }
}
