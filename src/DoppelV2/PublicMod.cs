/*
 * Connects the mod to MelonLoader's lifecycle and hands every callback to Entry. On initialize it
 * creates a BoneMenu root page and passes it to Entry.Start. Each frame it calls Entry.Update and
 * then Entry.LateUpdate, and it calls Entry.SceneUnloaded on scene unload and Entry.Stop on
 * deinitialize.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu.Elements;
using HarmonyLib;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Zones;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

using Log = DoppelV2.Log;
[assembly: MelonInfo(typeof(DoppelV2.PublicMod), "Doppel v2", "2.0.0", "SampleMaker")]
[assembly: MelonGame]
namespace DoppelV2
{
    public class PublicMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            // The page is created here once and given to Entry, which fills in its contents.
            Entry.Start(BoneLib.BoneMenu.Page.Root.CreatePage("Doppel v2", Color.cyan, 0, true));
            MelonLogger.Msg("Doppel v2 ready (BoneMenu > Doppel v2)");
        }

        public override void OnUpdate()
        {
            Entry.Update();
        }

        public override void OnLateUpdate()
        {
            Entry.LateUpdate();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            Entry.SceneUnloaded();
        }

        public override void OnDeinitializeMelon()
        {
            Entry.Stop();
        }
    }
}
