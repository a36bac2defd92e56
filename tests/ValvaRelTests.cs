/*
 * Tests the ValvaRel library through its example mod. The mod is loaded once into a static field
 * and then re-entered into Game.Mods by each test's constructor, which also loads a fresh level;
 * Dispose unloads the level and then the World. The World is made with load: false, so it only
 * provides a UserData folder, the environment variable and log capture. The tests cover packed
 * asset files, values shared between mods, input blocking, unlit materials, menu layout,
 * spawnables and requested parts, pop-ups, prop shells and grips that a hand passes through.
 */
using BoneLib;
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using ValvaRel;
using ValvaRel.Example;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// ValvaRel's jobs, through the example mod as it joins the library to the game: the mod is
    /// loaded once (as the game loads it once), and each test puts it in a new level.
    /// </summary>
    [Collection("game")]
    public class ValvaRelTests : IDisposable
    {
        /// <summary>
        /// Static, so it survives across the separate class instance xUnit makes for each test.
        /// </summary>
        static MelonBase mod;
        readonly World world = new World(load: false);

        public ValvaRelTests()
        {
            // World.Dispose runs Loader.Quit while Game.Mods is not empty, so later tests put the
            // same mod back into Game.Mods if it is gone, instead of loading it again.
            if (mod == null) mod = Loader.Load(typeof(ExampleMod).Assembly);
            else if (!Game.Mods.Contains(mod)) Game.Mods.Add(mod);
            Game.Load();
            Game.Frames(2);
        }

        public void Dispose()
        {
            // The level is unloaded first, so World.Dispose finds Game.Player null and does not
            // unload a second time.
            Game.Unload();
            world.Dispose();
        }

        /// <summary>
        /// Returns whatever SpawnCrate passes to its callback; callers use the result at once, so
        /// they count on the callback having run within SpawnCrate.
        /// </summary>
        static GameObject Spawn(string barcode, Vector3 at)
        {
            GameObject spawned = null;
            HelperMethods.SpawnCrate(barcode, at, Quaternion.identity, Vector3.one, false, g => spawned = g);
            return spawned;
        }

        [Fact]
        public void AssetFilesAreFoundByTheirFolderPathsReadAndDecoded()
        {
            const string pallet = "packed:pallet/JalnoRex.Mod/JalnoRex.Mod.pallet.json";
            Assert.Contains("JalnoRex.Mod.pallet.json", AssetFiles.PackedUnder("pallet/JalnoRex.Mod"));
            string text = AssetFiles.ReadAllText(pallet);
            // Backslashes and an upper-case folder name reach the same file, so path matching
            // ignores letter case and the kind of separator.
            Assert.Equal(text, System.Text.Encoding.UTF8.GetString(AssetFiles.ReadAllBytes("packed:\\PALLET\\JalnoRex.Mod\\JalnoRex.Mod.pallet.json")));
            string[] lines = AssetFiles.ReadAllLines(pallet);
            Assert.Equal(("{", "}"), (lines[0], lines[^1]));
            Assert.Contains(lines, l => l.Contains("\"JalnoRex.Mod.Spawnable.Block\""));

            Mesh mesh = AssetFiles.ReadMesh("packed:models/bar.mesh", "Bar");
            // 4 vertices and 6 triangle indices make two triangles: a quad 1 wide, 1 high and flat
            // in z.
            Assert.Equal((4, 6, new Vector3(1f, 1f, 0f)), (mesh.vertexCount, mesh.triangles.Length, mesh.bounds.size));
            Texture2D texture = AssetFiles.ReadTexture("packed:textures/block.png");
            Assert.Equal((2, 2, Color.white), (texture.width, texture.height, texture.GetPixel(1, 0)));
            AudioClip clip = AssetFiles.ReadWav("packed:sounds/knock.wav", "Knock");
            // 80 samples at 8000 Hz is one channel of 0.01 s.
            Assert.Equal((1, 8000, 80), (clip.channels, clip.frequency, clip.samples));

            // A missing file gives three different results: Exists is false, ReadMesh returns
            // null, and ReadAllBytes throws with this message.
            Assert.False(AssetFiles.Exists("packed:models/none.mesh"));
            Assert.Null(AssetFiles.ReadMesh("packed:models/none.mesh", "None"));
            var missing = Assert.Throws<FileNotFoundException>(() => AssetFiles.ReadAllBytes("packed:models/none.mesh"));
            Assert.Equal("Not in the mod: packed:models/none.mesh", missing.Message);
        }

        [Fact]
        public void ALayerAndABodysOfferedValuesAreSharedAndADestroyedBodyDropsOut()
        {
            // -1 means no mod has offered a layer yet.
            Assert.Equal(-1, CrossMod.CamcorderPanelLayer);
            CrossMod.CamcorderPanelLayer = 5;
            Assert.Equal(5, CrossMod.CamcorderPanelLayer);

            var body = new GameObject("Offered").AddComponent<Rigidbody>();
            float[] values = { 1f, 2f };
            // Offers a body's values by index: names, whether each can be written, a getter and a
            // setter.
            ScriptBus.Offer(body, new[] { "speed", "mass" }, new[] { true, false }, i => values[i], (i, v) => values[i] = v);
            Assert.True(ScriptBus.Find(body, out var names, out var writable, out var get, out var set));
            Assert.Equal(("mass", false, 2f), (names[1], writable[1], get(1)));
            set(0, 4f);
            Assert.Equal(4f, values[0]);
            Assert.Equal(new[] { body }, ScriptBus.Bodies());
            ScriptBus.Withdraw(body);
            // After Withdraw, Find no longer knows the body.
            Assert.False(ScriptBus.Find(body, out _, out _, out _, out _));

            // An offer may leave out the writable flags and the setter.
            ScriptBus.Offer(body, new[] { "speed" }, null, i => values[i], null);
            Object.Destroy(body.gameObject);
            // Unity destroys the object at the end of the frame, so one frame passes before
            // checking that the dead body has dropped out.
            Game.Frame();
            Assert.Empty(ScriptBus.Bodies());
            // The shared store lives in AppDomain data as a Dictionary<int, object[]>; it must be
            // empty too, not just the Bodies() list.
            Assert.Empty((Dictionary<int, object[]>)AppDomain.CurrentDomain.GetData("JalnoRex.ScriptBus.v1"));
        }

        [Fact]
        public void InputBlockStopsWalkingAndTurningOrOnlyTurning()
        {
            // Sets both menu toggles, pushes the left stick forward and the right stick right for
            // 30 frames, and returns how far the rig moved and how much its yaw changed.
            var xr = MarrowGame.xr;
            (float walked, float turned) Push(string blocked, string turnBlocked)
            {
                ExampleMod.Page.Find("Block the stick").SetValue(blocked);
                ExampleMod.Page.Find("Block turning").SetValue(turnBlocked);
                Transform rig = Game.Player.transform;
                Vector3 from = rig.position;
                float yaw = rig.eulerAngles.y;
                xr.LeftController._Joystick2DAxis_k__BackingField = Vector2.up;
                xr.RightController._Joystick2DAxis_k__BackingField = Vector2.right;
                Game.Frames(30);
                // Both sticks are zeroed and one more frame is run, so the next Push starts from
                // rest.
                xr.LeftController._Joystick2DAxis_k__BackingField = xr.RightController._Joystick2DAxis_k__BackingField = Vector2.zero;
                Game.Frame();
                return ((rig.position - from).magnitude, Mathf.Abs(Mathf.DeltaAngle(yaw, rig.eulerAngles.y)));
            }
            // The finally block clears the static block flags even if an assert fails, so input is
            // not left blocked for later tests.
            try
            {
                Assert.Equal((0f, 0f), Push("on", "off"));
                var (walked, turned) = Push("off", "on");
                Assert.True(walked > 0.9f, "walked " + walked);
                // Compared to 2 decimal places: no turn at all while only turning is blocked.
                Assert.Equal(0f, turned, 2);
                (walked, turned) = Push("off", "off");
                Assert.True(walked > 0.9f, "walked " + walked);
                // With nothing blocked, 30 frames of right stick turn the rig by 30 degrees.
                Assert.Equal(30f, turned, 2);
            }
            finally { InputBlock.Blocked = InputBlock.TurnBlocked = false; }
        }

        [Fact]
        public void UnlitIsSeeThroughOnTheFirstShaderTheLevelHasAndNullWithout()
        {
            var texture = new Texture2D(2, 2);
            // With no shader in the level, Unlit returns null.
            Assert.Null(Materials.Unlit(texture, 3100));
            var urp = new List<string> { "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite" };
            // Creating these Shader objects is what puts them in the level; both expose the same
            // URP properties.
            var shaders = new[] { new Shader { name = "Universal Render Pipeline/Unlit", properties = urp }, new Shader { name = "Universal Render Pipeline/Particles/Unlit", properties = urp } };
            // The finally block destroys the shaders so later tests again start with none.
            try
            {
                Material m = Materials.Unlit(texture, 3100);
                Assert.Equal("Universal Render Pipeline/Particles/Unlit", m.shader.name);
                // The queue passed in is kept, the RenderType tag is Transparent, and depth
                // writing is off.
                Assert.Equal((3100, "Transparent", 0f), (m.renderQueue, m.GetTag("RenderType", false), m.GetFloat("_ZWrite")));
                Assert.True(m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));
                Assert.Same(texture, m.GetTexture("_BaseMap"));
            }
            finally { foreach (Shader s in shaders) Object.DestroyImmediate(s); }
        }

        [Fact]
        public void AMenuPageIsLaidOutThreeToARowAndScrollsByRows()
        {
            // A fresh panel, as when the menu is first opened.
            foreach (GUIMenu old in Object.FindObjectsOfType<GUIMenu>(true)) Object.DestroyImmediate(old.gameObject);
            // Opening the page builds a new GUIMenu and logs its grid settings.
            BoneLib.BoneMenu.Menu.OpenPage(ExampleMod.Page);
            Assert.Contains("Menu grid: 3 to a row, rows 40 tall, 8 apart", world.Log);
            var menu = Object.FindObjectOfType<GUIMenu>();
            var grid = menu.GetComponentInChildren<GridLayoutGroup>();
            Assert.Null(menu.GetComponentInChildren<VerticalLayoutGroup>());
            // Three columns, each (300 - 32) / 3 ≈ 89.33 wide and 40 tall.
            Assert.Equal((3, (300f - 32f) / 3f, 40f), (grid.constraintCount, grid.cellSize.x, grid.cellSize.y));

            // Four elements make two rows of 40 and 8 apart: half of that is 48 a scroll.
            var scroll = menu.GetComponent<ScrollRect>();
            // One scroll step sets the ScrollRect's velocity to +48 going down and -48 going up.
            menu.ScrollDown();
            Assert.Equal(new Vector2(0f, 48f), scroll.velocity);
            menu.ScrollUp();
            Assert.Equal(new Vector2(0f, -48f), scroll.velocity);
        }

        [Fact]
        public void ThingsAreRegisteredAndASpawnedOneIsBuiltAFrameLaterItsBaseballHidden()
        {
            Assert.True(Spawnables.Ready);
            Assert.True(Spawnables.IsReal(ExampleMod.Block));
            // Bar belongs to the mod but is not a real spawnable, unlike Block.
            Assert.True(Spawnables.IsOurs(ExampleMod.Bar) && !Spawnables.IsReal(ExampleMod.Bar));
            var warehouse = AssetWarehouse.Instance;
            warehouse.TryGetCrate(new Barcode(ExampleMod.Bar), out SpawnableCrate bar);
            warehouse.TryGetCrate(new Barcode(Catalog.Baseball), out SpawnableCrate baseball);
            // Bar's crate uses the same main game object as Catalog.Baseball's crate, and gets its
            // own preview mesh.
            Assert.Same(baseball.MainGameObject, bar.MainGameObject);
            var preview = Assert.IsType<Mesh>(bar.PreviewMesh.Asset);
            Assert.Equal(("Bar", 4), (preview.name, preview.vertexCount));

            GameObject thing = Spawn(ExampleMod.Bar, new Vector3(1f, 1f, 1f));
            var ball = thing.GetComponent<MeshRenderer>();
            // Right after spawning, the borrowed renderer is forced off and no parts exist yet;
            // the bar is built on the next frame.
            Assert.True(ball.forceRenderingOff);
            Assert.Null(thing.transform.Find("ValneLioParts"));
            Game.Frame();
            Assert.Contains("A bar is built at (1.00, 1.00, 1.00)", world.Log);
            // After that frame, the visible part is the ValneLioCollider piece, not the hidden
            // ball.
            Assert.Contains(thing.GetComponentsInChildren<Renderer>(), r => r.isVisible && r.name == "ValneLioCollider");
            Assert.False(ball.isVisible);

            GameObject block = Spawn(ExampleMod.Block, new Vector3(-1f, 1f, 1f));
            Game.Frame();
            // Block also gets its ValneLioParts one frame after spawning.
            Assert.NotNull(block.transform.Find("ValneLioParts"));
        }

        [Fact]
        public void ARequestedPartIsHandedToItsBuilderAndOneNobodyAskedForIsDiscarded()
        {
            GameObject built = null;
            // RequestPart takes a position, a builder that receives the spawned prop and its body,
            // and a check; the next part spawned with PartBarcode goes to that builder.
            Assert.True(Spawnables.RequestPart(new Vector3(2f, 1f, 0f), (prop, body) => built = prop, () => true));
            // A part spawned with the same barcode that nobody requested ends up inactive.
            GameObject stray = Spawn(Spawnables.PartBarcode, new Vector3(-5f, 1f, 0f));
            Game.Frame();
            Assert.Equal(new Vector3(2f, 1f, 0f), built.transform.position);
            Assert.True(built.activeSelf);
            Assert.False(stray.activeSelf);

            // Releasing a part's body deactivates its GameObject.
            Spawnables.ReleasePart(built.GetComponent<Rigidbody>());
            Assert.False(built.activeSelf);
        }

        [Fact]
        public void NotifyLogsAndPopsUpWhilePopupsAreOn()
        {
            // The finally block turns Popups back on for later tests.
            try
            {
                Spawnables.Popups = true;
                Spawnables.Notify("First");
                Assert.Contains("[pop-up] Mod: First", world.Log);
                // Switching the menu toggle off also writes the setting to MelonPreferences.cfg,
                // as checked below.
                ExampleMod.Page.Find("Pop-ups").SetValue("off");
                Spawnables.Notify("Second");
                Assert.Contains("Second", world.Log);
                Assert.DoesNotContain("[pop-up] Mod: Second", world.Log);
                Assert.Contains("ValneLioMods.Popups = False", File.ReadAllText(Path.Combine(world.UserData, "MelonPreferences.cfg")));
            }
            finally { Spawnables.Popups = true; }
        }

        [Fact]
        public void APropBecomesAShellWithPiecesAndRestorePutsItBack()
        {
            GameObject prop = Spawn(Catalog.Prop, new Vector3(0f, 1f, 2f));
            var (body, box, look) = (prop.GetComponent<Rigidbody>(), prop.GetComponent<BoxCollider>(), prop.GetComponent<MeshRenderer>());
            // The prop is shelled with ValneLioParts as the parts name; the checks below show its
            // scale becomes 2 and its mass 1 after RecalculateMass.
            var shell = new PropShell(prop, body, 2f, 1f, "ValneLioParts");
            // A 0.2 box piece is added; its collider measures 0.2 in world space even though the
            // prop is scaled by 2.
            GameObject piece = PropShell.MakeBox(shell.parts, Vector3.zero, Quaternion.identity, Vector3.one * 0.2f, null, shell.layer, true);
            shell.RecalculateMass();
            // The shell hides the prop's own renderer and box collider.
            Assert.Equal((false, false, 1f), (look.enabled, box.enabled, body.mass));
            Assert.Equal(Vector3.one * 2f, prop.transform.localScale);
            Assert.Equal(Vector3.one * 0.2f, piece.GetComponent<BoxCollider>().bounds.size);
            Assert.Contains(prop.GetComponentsInChildren<BoxGrip>(), g => g.name == "ValneLioBoxGrip");

            shell.Restore();
            // The removed pieces and grips are destroyed at the end of the frame, so a frame runs
            // before they are checked.
            Game.Frame();
            // After Restore, the renderer and collider are back, the mass reads 4 and the scale 1.
            Assert.Equal((true, true, 4f), (look.enabled, box.enabled, body.mass));
            Assert.Equal(Vector3.one, prop.transform.localScale);
            Assert.Null(prop.transform.Find("ValneLioParts"));
            Assert.DoesNotContain(prop.GetComponentsInChildren<Grip>(), g => g.name.StartsWith("ValneLio"));
        }

        [Fact]
        public void AHandPutOnTheBarsHandlePassesThroughItUntilPassLingersIsOver()
        {
            Hand hand = Game.Player.physicsRig.rightHand, other = Game.Player.physicsRig.leftHand;
            // The bar's handle (0.14 above its centre) comes to the open right hand.
            GameObject bar = Spawn(ExampleMod.Bar, hand.palmPositionTransform.position - new Vector3(0f, 0.14f, 0f));
            // One frame for the bar to be built with its grips.
            Game.Frame();
            var ours = bar.GetComponentsInChildren<Grip>().Where(g => g.name.StartsWith("ValneLio")).ToList();
            Assert.Contains(ours, g => g is BoxGrip);
            Assert.Contains(ours, g => g is TargetGrip && g.name == "ValneLioHandle");
            // Every grip on the bar's InteractableHost is one of the ValneLio grips.
            Assert.Subset(bar.GetComponent<InteractableHost>()._grips.ToHashSet(), ours.ToHashSet());

            var xr = MarrowGame.xr.RightController;
            try
            {
                // A full grip value plus the button-down flag stand for the player closing the
                // right hand.
                xr._Grip_k__BackingField = 1f;
                xr._GripButtonDown_k__BackingField = true;
                Game.Frames(2);
                Assert.Equal("ValneLioHandle", hand.m_CurrentAttachedGO.name);
                Collider solid = bar.transform.Find("ValneLioParts/ValneLioCollider").GetComponent<Collider>();
                // Only the holding hand ignores the bar's solid collider; the other hand still
                // collides with it.
                Assert.True(Physics.GetIgnoreCollision(hand.GetComponent<Collider>(), solid));
                Assert.False(Physics.GetIgnoreCollision(other.GetComponent<Collider>(), solid));
                // After 25 more frames the hand still holds the handle, but collision with the
                // solid is back.
                Game.Frames(25);
                Assert.NotNull(hand.m_CurrentAttachedGO);
                Assert.False(Physics.GetIgnoreCollision(hand.GetComponent<Collider>(), solid));
            }
            finally { xr._Grip_k__BackingField = 0f; }
        }
    }
}
