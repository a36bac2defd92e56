// Stand-in for the game itself: the level (a floor and the boxes placed in it), the player's rig in
// it, the warehouse's crates, and the frame loop that calls the loaded mods' callbacks and every
// rig's OnEarlyUpdate. The host example and the tests drive a mod through it.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static partial class Game
    {
        /// <summary>The player's rig in the level.</summary>
        public static RigManager Player { get; internal set; }
        /// <summary>The loaded mods, whose callbacks the frame loop calls.</summary>
        public static List<MelonBase> Mods { get; } = new List<MelonBase>();
        public static int LevelsLoaded { get; private set; }

        /// <summary>Loads a level: the warehouse (once), a floor, the player's rig standing at the origin.</summary>
        public static void Load(string level = "Stand-in level")
        {
            if (AssetWarehouse.Instance == null) Catalog.Fill();
            SceneManager.LoadStandIn(level);
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f)).name = "Floor";
            Player = RigBuilder.Build("[RigManager (Blank)]");
            Player.transform.position = Vector3.zero;
            Stand();
            Player.ControllerRig.OnEarlyUpdate();
            LevelsLoaded++;
            foreach (MelonBase m in Mods.ToArray()) m.OnSceneWasLoaded(LevelsLoaded, level);
            foreach (MelonBase m in Mods.ToArray()) m.OnSceneWasInitialized(LevelsLoaded, level);
        }

        /// <summary>The player's devices as a player standing still holds them: head up, hands in front, nothing pressed.</summary>
        static void Stand()
        {
            var xr = Il2CppSLZ.Marrow.Utilities.MarrowGame.xr;
            foreach (Il2CppSLZ.Marrow.Input.XRDevice d in new Il2CppSLZ.Marrow.Input.XRDevice[] { xr.HMD, xr.LeftController, xr.RightController })
                foreach (var p in d.GetType().GetProperties())
                    if (p.Name.EndsWith("_k__BackingField") && p.CanWrite) p.SetValue(d, Activator.CreateInstance(p.PropertyType));
            xr.HMD._Position_k__BackingField = new Vector3(0f, 1.7f, 0f);
            xr.LeftController._Position_k__BackingField = new Vector3(-0.25f, 1.2f, 0.3f);
            xr.RightController._Position_k__BackingField = new Vector3(0.25f, 1.2f, 0.3f);
            foreach (Il2CppSLZ.Marrow.Input.XRDevice d in new Il2CppSLZ.Marrow.Input.XRDevice[] { xr.HMD, xr.LeftController, xr.RightController })
            {
                d._Rotation_k__BackingField = Quaternion.identity;
                d._IsConnected_k__BackingField = d._IsTracking_k__BackingField = true;
            }
        }

        /// <summary>A level change: the mods are told, and what the old level held is gone.</summary>
        public static void Unload()
        {
            string was = SceneManager.GetActiveScene().name;
            foreach (MelonBase m in Mods.ToArray()) m.OnSceneWasUnloaded(LevelsLoaded, was);
            UnityEngine.Object.FlushDestroyed();
            SceneManager.LoadStandIn("");
            Player = null;
        }

        /// <summary>A fixed box in the level (walkable where its top is free).</summary>
        public static GameObject Box(Vector3 centre, Vector3 size)
        {
            var g = new GameObject("Box");
            g.transform.position = centre;
            g.AddComponent<BoxCollider>().size = size;
            g.AddComponent<MeshRenderer>();
            return g;
        }

        /// <summary>One frame of the game.</summary>
        public static void Frame()
        {
            Time.Step();
            AssetLoads.Run();
            foreach (MelonBase m in Mods.ToArray()) m.OnUpdate();
            // Every rig's early update, the player's first.
            foreach (OpenControllerRig r in UnityEngine.Object.FindObjectsOfType<OpenControllerRig>()
                         .OrderBy(r => r.manager == Player ? 0 : 1).ToArray())
                if (r) r.OnEarlyUpdate();
            foreach (Seat s in UnityEngine.Object.FindObjectsOfType<Seat>()) s.Ride();
            Fly();
            foreach (MelonBase m in Mods.ToArray()) m.OnLateUpdate();
            UnityEngine.Object.FlushDestroyed();
            // A press or let-go is seen for one frame.
            foreach (var d in new[] { Il2CppSLZ.Marrow.Utilities.MarrowGame.xr.LeftController, Il2CppSLZ.Marrow.Utilities.MarrowGame.xr.RightController })
            {
                d._AButtonDown_k__BackingField = d._AButtonUp_k__BackingField = d._BButtonDown_k__BackingField = d._BButtonUp_k__BackingField = false;
                d._GripButtonDown_k__BackingField = d._GripButtonUp_k__BackingField = d._TriggerButtonDown_k__BackingField = d._TriggerButtonUp_k__BackingField = false;
                d._JoystickButtonDown_k__BackingField = d._JoystickButtonUp_k__BackingField = d._MenuButtonDown_k__BackingField = d._MenuButtonUp_k__BackingField = false;
            }
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
    }
}
