// Stand-in for the Marrow SDK's body parts of a rig and what hangs on them (Il2CppSLZ.Marrow,
// Il2CppSLZ.VRMK, Il2CppSLZ.Data, .Audio, .Combat, .Interaction, .AI, Il2CppSLZ.Bonelab): health
// that takes damage, damage receivers by body part, inventory slots, the avatar, surfaces and
// sounds, and the bits a rig carries that the mod switches off.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public partial class Health : MonoBehaviour
    {
        public enum HealthMode { Normal, Mortal, Invincible }
        public HealthMode healthMode = HealthMode.Mortal;
        public float max_Health = 100f;
        public float curr_Health = 100f;
        public bool deathIsImminent;
        public bool alive = true;
        public RigManager _rigManager;
    }

    public partial class Player_Health : Health
    {
        public bool reloadLevelOnDeath = true;
        public bool slowMoOnDeath = true;
        public GameObject Vignetter;

        /// <summary>A hit on a body part, as the game's damage receivers report it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            if (attack != null) TAKEDAMAGE(attack.damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage)
        {
            if (healthMode == HealthMode.Invincible || !alive) return;
            curr_Health = Mathf.Max(0f, curr_Health - damage);
            if (curr_Health <= 0f && healthMode == HealthMode.Mortal) { alive = false; deathIsImminent = true; }
        }
    }

    public partial class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Neck, Chest, Spine, Pelvis, ArmUpperLeft, ArmLowerLeft, HandLeft, ArmUpperRight, ArmLowerRight, HandRight, LegUpperLeft, LegLowerLeft, LegUpperRight, LegLowerRight }
        public BodyPart bodyPart;
        public Player_Health health;

        /// <summary>An attack that lands on this part goes to the rig's health.</summary>
        public void ReceiveAttack(Attack attack)
        {
            var h = health != null ? health : GetComponentInParent<Player_Health>();
            if (h != null) h.OnReceivedDamage(attack, bodyPart);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            // A hard blow hurts a little, as the game's own receivers do.
            if (collision != null && collision.impulse.magnitude > 20f) (health != null ? health : GetComponentInParent<Player_Health>())?.TAKEDAMAGE(collision.impulse.magnitude * 0.01f);
        }
    }

    public partial class Inventory : MonoBehaviour
    {
        public InventorySlotReceiver[] bodySlots = new InventorySlotReceiver[0];
        public InventorySlotReceiver[] specialItems = new InventorySlotReceiver[0];
    }

    public partial class WeaponSlot : MonoBehaviour
    {
        public InteractableHost interactableHost;
    }

    public partial class InventorySlotReceiver : MonoBehaviour
    {
        public WeaponSlot _slottedWeapon;
        public float degreesFromCenter;
        public int bodyRegion;
        public bool isInUIMode;

        /// <summary>Puts a thing with a weapon slot in: it hangs on the slot until taken out.</summary>
        public bool InsertInSlot(InteractableHost host)
        {
            if (host == null || _slottedWeapon != null) return false;
            var ws = host.GetComponentInChildren<WeaponSlot>(true);
            if (ws == null) return false;
            foreach (Grip g in host.GetComponentsInChildren<Grip>(true)) g.ForceDetach();
            ws.interactableHost = host;
            _slottedWeapon = ws;
            Rigidbody b = host.GetComponentInParent<Rigidbody>();
            if (b != null) b.isKinematic = true;
            Transform t = b != null ? b.transform : host.transform;
            t.SetParent(transform, false);
            t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity;
            return true;
        }
        public void DropWeapon()
        {
            if (_slottedWeapon == null) return;
            Rigidbody b = _slottedWeapon.GetComponentInParent<Rigidbody>();
            Transform t = b != null ? b.transform : _slottedWeapon.transform;
            t.SetParent(null, true);
            if (b != null) b.isKinematic = false;
            _slottedWeapon = null;
        }
    }

    public partial class InventoryAmmoReceiver : MonoBehaviour { }
    // Named by an alias of the mod's; nothing of it is used.
    public static partial class BuildInfo { }
    public partial class HeadSFX : MonoBehaviour
    {
        /// <summary>
        /// Counts calls to the three voice methods below. In this stub they play nothing and only
        /// add one here, where the game's head sound effects play a voice clip. SmallDamageVocal
        /// ignores its argument.
        /// </summary>
        public int vocals;
        public void DeathVocal() { vocals++; }
        public void BigDamageVocal() { vocals++; }
        public void SmallDamageVocal(float v) { vocals++; }
    }
    public partial class PlayerAvatarArt : MonoBehaviour { }
    public partial class UIControllerInput : MonoBehaviour { }
    public partial class Tracker : MonoBehaviour { }
    public partial class MarrowBody : MonoBehaviour { }

    public partial class ImpactProperties : MonoBehaviour
    {
        public enum DecalType { None, Bullet, Blunt }
        public DataCardReference<SurfaceDataCard> SurfaceDataCard;
        public SurfaceData surfaceData;
        public SurfaceData _cachedSurfaceData;
        public bool _isSurfaceDataLoaded;
        public DecalType decalType;
    }

    public static partial class Audio3dManager
    {
        public static int hardInteraction = 1;
        public static int played;
        public static void PlayAtPoint(AudioClip[] clips, Vector3 at, int mixer, float volume, float pitch,
            Il2CppSystem.Nullable<float> minDistance, Il2CppSystem.Nullable<float> spatial, Il2CppSystem.Nullable<float> dopplerLevel)
        {
            // Plays no sound in this stub. A call with at least one clip only adds one to played,
            // and the point, mixer, volume, pitch and the three optional settings are ignored,
            // whereas the game plays one of the clips at the point.
            if (clips != null && clips.Length > 0) played++;
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None, Piercing, Blunt, Fire, Explosive, Stabbing, Slicing }
    public partial class Attack
    {
        public float damage;
        public Vector3 normal;
        public Vector3 origin;
        public Vector3 direction;
        public bool backFacing;
        public AttackType attackType;
        public Collider collider;
        public Il2CppSLZ.Marrow.Interaction.TriggerRefProxy proxy;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public partial class TriggerRefProxy : MonoBehaviour { }

    public partial class TagList
    {
        public List<BoneTagReference> Tags = new List<BoneTagReference>();
        public int cached = -1;
        public void UpdateCache(bool force) { cached = Tags.Count; }
    }

    public partial class MarrowEntity : MonoBehaviour
    {
        public TagList Tags = new TagList();
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public partial class AIBrain : MonoBehaviour
    {
        public bool isDead;
    }
}

namespace Il2CppSLZ.Data
{
    public partial class SurfaceData : UnityEngine.Object
    {
        public float PenetrationResistance = 0.5f;
        public float megaPascal = 1f;
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public partial class AudioVarianceData : UnityEngine.Object
    {
        public AudioClip[] audioClips = new AudioClip[0];
    }
}

namespace Il2CppSLZ.VRMK
{
    public partial class Avatar : MonoBehaviour
    {
        public float _heightPercent = 1f;
        public float realWorldHeight = 1.76f;
        public float chest, underbust, waist, hips;
        public SurfaceData surfaceData;
        public AudioVarianceData dead, dying, bigPain, smallPain;
        public void SetTorsoFromCircumferences(float chest, float underbust, float waist, float hips)
        {
            this.chest = chest; this.underbust = underbust; this.waist = waist; this.hips = hips;
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public partial class BodyVitals : UnityEngine.Object
    {
        public float realWorldHeight = 1.76f;
        public float chestCircumference = 0.95f, underbustCircumference = 0.8f, waistCircumference = 0.8f, hipsCircumference = 0.95f;
    }
    public partial class PlayerRefs : MonoBehaviour
    {
        public static PlayerRefs Instance { get; set; }
        public BodyVitals _bodyVitals;
    }
}

namespace UnityEngine
{
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public partial class AudioListener : Behaviour { }
    public partial class Camera
    {
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
    }
    public partial class RenderTexture : Texture { }
}
