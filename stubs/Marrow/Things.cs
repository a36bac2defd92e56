// Stand-in for the Marrow SDK's guns and seats (Il2CppSLZ.Marrow): a gun with its state machines,
// its chamber and magazine (a spawned copy has its own), that fires a ray from its fire point, hurts the
// body part it hits and logs the shot;
// slide and pump controllers; a seat a rig gets into and out of, and the car it belongs to.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class CartridgeData : UnityEngine.Object
    {
        public float damage = 30f;
    }
    public partial class MagazineData : UnityEngine.Object
    {
        public int rounds = 12;
    }
    public partial class MagazineState
    {
        public int AmmoCount { get; set; }
    }
    public partial class Magazine : MonoBehaviour
    {
        public MagazineState magazineState = new MagazineState();
    }

    public partial class Gun : MonoBehaviour
    {
        public enum CartridgeStates { NONE, SPENT, UNSPENT }
        public enum SlideStates { RETURNED, PULLING, LOCKED, RETURNING }
        public enum HammerStates { UNCOCKED, COCKED }
        public SlideStates slideState { get; set; }
        public HammerStates hammerState { get; set; } = HammerStates.COCKED;
        public CartridgeStates cartridgeState { get; set; } = CartridgeStates.UNSPENT;
        public bool isCharged { get; set; } = true;
        public bool hasFiredOnce { get; set; }
        public bool _hasMagState { get; set; }
        public MagazineState _magState { get; set; }
        public CartridgeData chamberedCartridge { get; set; }
        public CartridgeData defaultCartridge { get; set; }
        public MagazineData defaultMagazine { get; set; }
        public Transform firePointTransform;
        public float range = 100f;

        /// <summary>A spawned copy has a magazine of its own, as the game's guns do.</summary>
        internal override void Awoken()
        {
            if (_magState != null) _magState = new MagazineState { AmmoCount = _magState.AmmoCount };
        }

        /// <summary>
        /// Fires the chambered round: a ray from the fire point, and the body part it hits (if
        /// any) takes the round's damage; the next round comes up from the magazine.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            if (cartridgeState != CartridgeStates.UNSPENT || chamberedCartridge == null) return;
            cartridgeState = CartridgeStates.SPENT;
            hasFiredOnce = true;
            Transform from = firePointTransform != null ? firePointTransform : transform;
            var mine = GetComponentsInChildren<Collider>(true);
            string hit = "nothing";
            foreach (RaycastHit h in Physics.RaycastAll(from.position, from.forward, range, -1, QueryTriggerInteraction.Ignore))
            {
                if (Array.IndexOf(mine, h.collider) >= 0) continue;
                Transform root = h.collider.transform.root;
                hit = root.name + (root != h.collider.transform ? "/" + h.collider.name : "");
                var part = h.collider.GetComponentInParent<PlayerDamageReceiver>();
                part?.ReceiveAttack(new Attack
                {
                    damage = chamberedCartridge.damage, origin = h.point, direction = from.forward, normal = h.normal,
                    attackType = AttackType.Piercing, collider = h.collider,
                });
                break;
            }
            if (_hasMagState && _magState != null && _magState.AmmoCount > 0)
            {
                _magState.AmmoCount--;
                cartridgeState = CartridgeStates.UNSPENT;
            }
            else chamberedCartridge = null;
            MelonLoader.MelonLogger.Msg($"[game] {name} fires: hits {hit}, {(_magState != null ? _magState.AmmoCount : 0)} left in its magazine");
        }
    }

    public partial class SlideVirtualController : MonoBehaviour
    {
        public float _currentPerc { get; set; }
        public bool _isFrozen { get; set; }
    }
    public partial class PumpShotgunVirtualController : MonoBehaviour
    {
        public float _currentPerc { get; set; }
        public float _virtualPerc { get; set; }
        public float _lastDeltaMag { get; set; }
        public float _slideDistance { get; set; }
        public bool _isFrozen { get; set; }
        public float pullDistance { get; set; } = 0.1f;
    }

    public partial class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public Rigidbody seatRb;
        public Transform egressPoint;

        /// <summary>The rig sits: its feet go to the seat and it rides along with it.</summary>
        public void IngressRig(RigManager rig)
        {
            if (rig == null || rigManager != null) return;
            rigManager = rig;
            rig.activeSeat = this;
            rig.Teleport(transform.position, true);
        }

        /// <summary>The rig gets out, beside the seat (or at its egress point).</summary>
        public void EgressRig(bool keepVelocity)
        {
            RigManager rig = rigManager;
            if (rig == null) return;
            rigManager = null;
            rig.activeSeat = null;
            Vector3 at = egressPoint != null ? egressPoint.position : transform.position - transform.right * 1.2f;
            at.y = transform.root.position.y;
            rig.Teleport(at, !keepVelocity);
        }

        /// <summary>The seated rig rides with the seat (the frame loop calls this after the car has moved).</summary>
        public void Ride()
        {
            if (rigManager == null) return;
            if (!rigManager) { rigManager = null; return; }
            Vector3 feet = rigManager.physicsRig.feet.transform.position;
            if ((feet - transform.position).sqrMagnitude > 1e-6f) rigManager.Teleport(transform.position, false);
        }
    }
}
