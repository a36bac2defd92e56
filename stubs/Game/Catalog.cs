// Stand-in for the game's content: the warehouse's crates (the player rig, the baseball, a prop, a
// gun, an avatar, a car) and data cards, the Marrow settings that name the player rig, and the
// player's body measurements. Each crate's object is a plain prefab with what its kind needs.
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace StandIn
{
    public static class Catalog
    {
        public const string PlayerRig = "StandIn.Core.PlayerRig";
        public const string PlayerTag = "StandIn.Core.PlayerTag";
        public const string Baseball = "c1534c5a-837c-43ca-b4b5-33d842617365";
        public const string Prop = "StandIn.Props.Crate";
        public const string Gun = "StandIn.Guns.Pistol";
        public const string Avatar = "StandIn.Avatars.Plain";
        public const string Car = "StandIn.Vehicles.Car";
        public const string Blood = "SLZ.Backlot.SurfaceDataCard.Blood";

        public static void Fill()
        {
            // In the game the asset warehouse is filled with pallets found and loaded at start-up;
            // here one pallet is built in code, and each crate, the blood data card and the
            // settings are added to it by hand before anything asks for them.
            var w = AssetWarehouse.Instance = new AssetWarehouse();
            var pallet = new Pallet { Barcode = new Barcode("StandIn.Game"), Title = "Stand-in game" };
            w.AddPallet(pallet);
            Add(w, pallet, new SpawnableCrate(), PlayerRig, "Player Rig", Kept(RigBuilder.Build("[RigManager (Blank)]").gameObject));
            Add(w, pallet, new SpawnableCrate(), Baseball, "Baseball", Thing("Baseball", new Vector3(0.08f, 0.08f, 0.08f), 0.15f));
            Add(w, pallet, new SpawnableCrate(), Prop, "Crate", Thing("Crate", new Vector3(0.3f, 0.3f, 0.3f), 4f));
            Add(w, pallet, new SpawnableCrate(), Gun, "Pistol", Pistol());
            var avatar = new GameObject("Plain Avatar");
            var a = avatar.AddComponent<Avatar>();
            a.surfaceData = new Il2CppSLZ.Data.SurfaceData { name = "Flesh" };
            avatar.AddComponent<Animator>();
            Add(w, pallet, new AvatarCrate(), Avatar, "Plain Avatar", Kept(avatar));
            Add(w, pallet, new SpawnableCrate(), Car, "Car", CarPrefab());
            var blood = new SurfaceDataCard { Barcode = new Barcode(Blood), Title = "Blood", Pallet = pallet };
            blood.SurfaceData = new MarrowAssetT<Il2CppSLZ.Data.SurfaceData>(new Il2CppSLZ.Data.SurfaceData { name = "Blood", PenetrationResistance = 0.9f });
            w.AddDataCard(blood);
            // The hand poses the game's grips are held in, loaded with the game.
            foreach (string pose in new[] { "BoxSandwichGrip", "BoxEdgeGrip", "BoxCornerGrip", "BoxFaceGrip", "CylinderGripSmall" })
                new HandPose { name = pose, hideFlags = HideFlags.DontUnloadUnusedAsset };

            MarrowSettings.RuntimeInstance = new MarrowSettings
            {
                DefaultPlayerRig = new SpawnableCrateReference(PlayerRig),
                PlayerTag = new BoneTagReference(PlayerTag),
            };
            var refs = new GameObject("PlayerRefs");
            Object.DontDestroyOnLoad(refs);
            PlayerRefs.Instance = refs.AddComponent<PlayerRefs>();
            PlayerRefs.Instance._bodyVitals = new BodyVitals();
        }

        static void Add(AssetWarehouse w, Pallet p, SpawnableCrate c, string barcode, string title, GameObject prefab)
        {
            c.Barcode = new Barcode(barcode);
            c.Title = title;
            c.name = title;
            c.Pallet = p;
            // In Marrow a crate's main asset names its prefab by a GUID and is loaded from the
            // pallet when it is needed; here both the game object and the asset are made from the
            // prefab that is already in memory, so nothing is loaded.
            c.MainGameObject = new MarrowGameObject(prefab);
            c.MainAsset = new MarrowAsset(prefab);
            c.ColliderBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
            p.Crates.Add(c);
            w.AddCrate(c);
        }

        /// <summary>A prefab: switched off and kept across levels, as the warehouse's assets are.</summary>
        static GameObject Kept(GameObject g)
        {
            g.SetActive(false);
            g.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Object.DontDestroyOnLoad(g);
            return g;
        }

        /// <summary>A plain prop: a body, its box, a grip a hand can hold it by (a box grip, unless another kind is named).</summary>
        static GameObject Thing<TGrip>(string name, Vector3 size, float mass) where TGrip : Grip
        {
            var g = new GameObject(name);
            g.AddComponent<Rigidbody>().mass = mass;
            g.AddComponent<BoxCollider>().size = size;
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<InteractableHost>();
            var grip = g.AddComponent<TGrip>();
            grip.radius = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.5f + 0.05f;
            return Kept(g);
        }
        static GameObject Thing(string name, Vector3 size, float mass) => Thing<BoxGrip>(name, size, mass);

        /// <summary>A pistol: its handle is a target grip, so a hand holds it along the hand, barrel ahead.</summary>
        static GameObject Pistol()
        {
            GameObject g = Thing<TargetGrip>("Pistol", new Vector3(0.04f, 0.14f, 0.2f), 1f);
            var handle = new GameObject("Handle");
            handle.transform.SetParent(g.transform, false);
            g.GetComponent<TargetGrip>().targetTransform = handle.transform;
            g.AddComponent<WeaponSlot>();
            var gun = g.AddComponent<Gun>();
            var fire = new GameObject("FirePoint");
            fire.transform.SetParent(g.transform, false);
            fire.transform.localPosition = new Vector3(0f, 0.05f, 0.12f);
            gun.firePointTransform = fire.transform;
            gun.defaultCartridge = new CartridgeData { name = "9mm" };
            gun.chamberedCartridge = gun.defaultCartridge;
            gun.defaultMagazine = new MagazineData { name = "Pistol magazine" };
            gun._hasMagState = true;
            gun._magState = new MagazineState { AmmoCount = 12 };
            var slide = new GameObject("Slide");
            slide.transform.SetParent(g.transform, false);
            slide.AddComponent<SlideVirtualController>();
            return g;
        }

        /// <summary>A car: a body with a seat and a steering wheel the driver's hands can turn.</summary>
        static GameObject CarPrefab()
        {
            var g = new GameObject("Car");
            var body = g.AddComponent<Rigidbody>();
            body.mass = 900f;
            body.isKinematic = true;
            var box = g.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.6f, 0f);
            box.size = new Vector3(1.8f, 0.6f, 4f);
            var seatGo = new GameObject("Seat");
            seatGo.transform.SetParent(g.transform, false);
            seatGo.transform.localPosition = new Vector3(-0.4f, 0.9f, 0f);
            var seat = seatGo.AddComponent<Seat>();
            seat.seatRb = body;
            var wheel = new GameObject("Wheel");
            wheel.transform.SetParent(g.transform, false);
            wheel.transform.localPosition = new Vector3(-0.4f, 1.4f, 0.45f);
            wheel.AddComponent<Rigidbody>().isKinematic = true;
            var joint = wheel.AddComponent<ConfigurableJoint>();
            joint.connectedBody = body;
            joint.axis = Vector3.forward;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            var grip = wheel.AddComponent<CylinderGrip>();
            grip.radius = 0.2f;
            g.AddComponent<Car>().wheel = wheel.transform;
            return Kept(g);
        }
    }
}
