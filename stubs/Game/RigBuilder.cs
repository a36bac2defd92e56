// Stand-in for the game's player rig prefab: builds a whole RigManager (physics rig with pelvis,
// chest, head, feet and hands with damage receivers and colliders; controller rig with vrRoot,
// headset and two controllers; inventory slots; health; avatar). The level's player rig and the
// warehouse's player-rig crate are both made by it.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace StandIn
{
    public static class RigBuilder
    {
        static GameObject Child(Transform parent, string name, Vector3 local)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;
            return g;
        }

        static T Part<T>(Transform parent, string name, Vector3 local, PlayerDamageReceiver.BodyPart part, float mass) where T : Collider
        {
            GameObject g = Child(parent, name, local);
            g.AddComponent<Rigidbody>().mass = mass;
            T c = g.AddComponent<T>();
            g.AddComponent<PlayerDamageReceiver>().bodyPart = part;
            return c;
        }

        public static RigManager Build(string name)
        {
            var root = new GameObject(name);
            var rig = root.AddComponent<RigManager>();
            root.AddComponent<PlayerAvatarArt>();
            rig.remapHeptaRig = root.AddComponent<RemapRig>();
            var health = Child(root.transform, "Health", Vector3.zero).AddComponent<Player_Health>();
            health._rigManager = rig;
            health.Vignetter = Child(health.transform, "Vignetter", Vector3.zero);
            health.Vignetter.AddComponent<SkinnedMeshRenderer>();
            rig.health = health;

            // The controller rig: vrRoot, headset, controllers.
            var cr = Child(root.transform, "ControllerRig", Vector3.zero).AddComponent<OpenControllerRig>();
            cr.gameObject.AddComponent<MarrowEntity>();
            cr.manager = rig;
            rig.controllerRig = cr;
            cr.vrRoot = Child(cr.transform, "VRRoot", Vector3.zero).transform;
            cr.headset = Child(cr.vrRoot, "Headset", new Vector3(0f, 1.7f, 0f)).transform;
            cr.headset.tag = "MainCamera";
            cr.headset.gameObject.AddComponent<Camera>();
            cr.headset.gameObject.AddComponent<AudioListener>();
            cr.leftController = Controller(cr, "LeftController", Handedness.LEFT);
            cr.rightController = Controller(cr, "RightController", Handedness.RIGHT);
            Child(cr.transform, "Tracker", Vector3.zero).AddComponent<Tracker>();

            // The physics rig: the body parts, laid out each frame by the controller rig.
            var pr = Child(root.transform, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
            pr.manager = rig;
            rig.physicsRig = pr;
            var entity = pr.gameObject.AddComponent<MarrowEntity>();
            entity.Tags.Tags.Add(new BoneTagReference(Catalog.PlayerTag));
            pr.marrowEntity = entity;
            pr.m_pelvis = Part<CapsuleCollider>(pr.transform, "Pelvis", new Vector3(0, 0.95f, 0), PlayerDamageReceiver.BodyPart.Pelvis, 12f).transform;
            pr.m_chest = Part<BoxCollider>(pr.transform, "Chest", new Vector3(0, 1.35f, 0), PlayerDamageReceiver.BodyPart.Chest, 20f).transform;
            pr.m_chest.GetComponent<BoxCollider>().size = new Vector3(0.35f, 0.45f, 0.22f);
            pr.m_head = Part<SphereCollider>(pr.transform, "Head", new Vector3(0, 1.7f, 0), PlayerDamageReceiver.BodyPart.Head, 5f).transform;
            pr.m_head.GetComponent<SphereCollider>().radius = 0.11f;
            pr.m_head.gameObject.AddComponent<HeadSFX>();
            var pelvis = pr.m_pelvis.GetComponent<CapsuleCollider>();
            pelvis.radius = 0.15f; pelvis.height = 0.4f;
            Part<CapsuleCollider>(pr.m_pelvis, "LegUpperLeft", new Vector3(-0.1f, -0.4f, 0), PlayerDamageReceiver.BodyPart.LegUpperLeft, 8f).radius = 0.08f;
            Part<CapsuleCollider>(pr.m_pelvis, "LegUpperRight", new Vector3(0.1f, -0.4f, 0), PlayerDamageReceiver.BodyPart.LegUpperRight, 8f).radius = 0.08f;
            pr.feet = Child(pr.transform, "Feet", Vector3.zero);
            var feetBody = pr.feet.AddComponent<Rigidbody>();
            feetBody.isKinematic = true;
            pr.leftHand = Hand(pr, rig, cr.leftController, "Hand (left)", Handedness.LEFT, PlayerDamageReceiver.BodyPart.HandLeft);
            pr.rightHand = Hand(pr, rig, cr.rightController, "Hand (right)", Handedness.RIGHT, PlayerDamageReceiver.BodyPart.HandRight);

            // Inventory: hip and back slots on the body.
            var inv = root.AddComponent<Inventory>();
            inv.bodySlots = new[]
            {
                Slot(pr.m_pelvis, "SideLf", new Vector3(-0.2f, 0f, 0f), -90f),
                Slot(pr.m_pelvis, "SideRt", new Vector3(0.2f, 0f, 0f), 90f),
                Slot(pr.m_chest, "BackLf", new Vector3(-0.15f, 0.1f, -0.15f), -150f),
                Slot(pr.m_chest, "BackRt", new Vector3(0.15f, 0.1f, -0.15f), 150f),
            };
            inv.specialItems = new[] { Slot(pr.m_pelvis, "Ammo", new Vector3(0f, 0f, 0.15f), 0f) };
            inv.specialItems[0].gameObject.AddComponent<InventoryAmmoReceiver>();
            rig.inventory = inv;
            // Each damage receiver reports to the rig's health.
            foreach (PlayerDamageReceiver r in root.GetComponentsInChildren<PlayerDamageReceiver>(true)) r.health = health;

            var avatar = Child(root.transform, "Avatar", Vector3.zero).AddComponent<Avatar>();
            avatar.surfaceData = new Il2CppSLZ.Data.SurfaceData { name = "Flesh" };
            rig.avatar = avatar;
            rig._avatarCrate = new AvatarCrateReference(Catalog.Avatar);
            return rig;
        }

        static BaseController Controller(OpenControllerRig cr, string name, Handedness side)
        {
            float x = side == Handedness.LEFT ? -0.25f : 0.25f;
            var c = Child(cr.vrRoot, name, new Vector3(x, 1.2f, 0.3f)).AddComponent<OpenController>();
            c.handedness = side;
            c.contRig = cr;
            c.haptor = c.gameObject.AddComponent<Haptor>();
            c.gameObject.AddComponent<UIControllerInput>();
            return c;
        }

        static Hand Hand(PhysicsRig pr, RigManager rig, BaseController c, string name, Handedness side, PlayerDamageReceiver.BodyPart part)
        {
            float x = side == Handedness.LEFT ? -0.25f : 0.25f;
            var box = Part<BoxCollider>(pr.transform, name, new Vector3(x, 1.2f, 0.3f), part, 1f);
            box.size = new Vector3(0.06f, 0.1f, 0.16f);
            var hand = box.gameObject.AddComponent<Hand>();
            hand.handedness = side;
            hand.manager = rig;
            hand.Controller = c;
            hand.rb = box.GetComponent<Rigidbody>();
            hand.palmPositionTransform = Child(hand.transform, "Palm", new Vector3(0f, -0.03f, 0.04f)).transform;
            return hand;
        }

        static InventorySlotReceiver Slot(Transform on, string name, Vector3 local, float degrees)
        {
            var s = Child(on, name, local).AddComponent<InventorySlotReceiver>();
            s.degreesFromCenter = degrees;
            return s;
        }
    }
}
