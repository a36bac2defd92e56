// The ValvaRel example: a small mod that uses the library as a calling mod does (its patches, two
// things on the Spawn menu with a shell, grips and a handle, a BoneMenu page), run on the stand-in
// game: a level, a spawn, the stick blocked, a level change.
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using StandIn;
using UnityEngine;
using ValvaRel;

[assembly: MelonInfo(typeof(ValvaRel.Example.ExampleMod), "ValvaRel Example", "1.0.0", "JalnoRex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace ValvaRel.Example
{
    public class ExampleMod : MelonMod
    {
        /// <summary>The things' barcodes, as they were registered.</summary>
        public static string Block, Bar;
        public static Page Page;
        static Texture2D blockTexture;

        public override void OnInitializeMelon()
        {
            var harmony = new Harmony("JalnoRex.ValvaRel.Example");
            InputBlock.Apply(harmony);
            MenuGrid.Apply(harmony);
            SpawnGuard.Apply(harmony);
            blockTexture = AssetFiles.ReadTexture("packed:textures/block.png");
            // The block is in the pallet the mod ships; the bar is newer than it, so it is made on
            // the game's baseball and shows its own preview on its Spawn card.
            Spawnables.Add("Block", "A plain block.", (thing, body) => Build(thing, body, false), b => Block = b);
            Spawnables.Add("Bar", "A block with a handle.", (thing, body) => Build(thing, body, true), b => Bar = b,
                () => AssetFiles.ReadMesh("packed:models/bar.mesh", "Bar"));

            Page = Page.Root.CreatePage("ValvaRel Example", Color.white);
            Page.CreateFunction("Spawn a bar", Color.white, () =>
            {
                Transform head = BoneLib.Player.Head;
                Spawnables.Spawn(Bar, head.position + head.forward * 0.6f, Quaternion.identity);
            });
            Page.CreateBool("Block the stick", Color.white, false, on => InputBlock.Blocked = on);
            Page.CreateBool("Block turning", Color.white, false, on => InputBlock.TurnBlocked = on);
            Page.CreateBool("Pop-ups", Color.white, Spawnables.Popups, on => Spawnables.Popups = on);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName) => Spawnables.Register();

        public override void OnUpdate()
        {
            Spawnables.Update();
            GameGrips.Update();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            Spawnables.Clear();
            GameGrips.ForgetLevel();
            Handles.ForgetLevel();
            PropShell.ForgetLevel();
        }

        /// <summary>A spawned block or bar: a shell round the body, a box piece, a handle on the bar, and grips.</summary>
        static void Build(GameObject thing, Rigidbody body, bool handle)
        {
            var shell = new PropShell(thing, body, 1f, 2f, "ValneLioParts");
            var look = PropShell.MakeMatte(shell.template, new Color(0.8f, 0.5f, 0.2f), blockTexture);
            var box = PropShell.MakeBox(shell.parts, Vector3.zero, Quaternion.identity, new Vector3(0.3f, 0.15f, 0.15f), look, shell.layer, true);
            if (handle)
                Handles.Fixed(body, shell.parts, new Vector3(0f, 0.14f, 0f), Vector3.right, Vector3.up, 0.015f, 0.1f, box.GetComponents<Collider>());
            shell.HideBallGrip();
            shell.RecalculateMass();
            Spawnables.Notify((handle ? "A bar" : "A block") + " is built at " + body.position);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Loader.Load(typeof(ExampleMod).Assembly);
            Game.Load();
            Game.Frames(2);
            MelonLogger.Msg("Registered: " + Spawnables.Ready + "; the block " + ExampleMod.Block + (Spawnables.IsReal(ExampleMod.Block) ? " (from the pallet)" : "") + ", the bar " + ExampleMod.Bar);

            Menu.OpenPage(ExampleMod.Page);
            ExampleMod.Page.Find("Spawn a bar").Press();
            Game.Frames(2);
            foreach (var grip in Object.FindObjectsOfType<Il2CppSLZ.Marrow.Grip>())
                if (grip.name.StartsWith("ValneLio")) MelonLogger.Msg("Grip " + grip.name + " (" + grip.GetType().Name + ") on " + grip.transform.root.name);

            // The stick pushed forward, blocked and then not.
            var stick = Il2CppSLZ.Marrow.Utilities.MarrowGame.xr.LeftController;
            foreach (bool blocked in new[] { true, false })
            {
                ExampleMod.Page.Find("Block the stick").SetValue(blocked ? "on" : "off");
                Vector3 from = Game.Player.transform.position;
                stick._Joystick2DAxis_k__BackingField = Vector2.up;
                Game.Frames(45);
                stick._Joystick2DAxis_k__BackingField = Vector2.zero;
                MelonLogger.Msg("Stick " + (blocked ? "blocked" : "free") + ": the player walked " + (Game.Player.transform.position - from).magnitude.ToString("0.00") + " m");
            }

            Game.Unload();
            Game.Load("Another level");
            Game.Frames(2);
            Loader.Quit();
        }
    }
}
