using System;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.VisualEffects;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    // The bot's body. Everything here comes from the one rig that can be trusted: the game's player rig, taken from the
    // prefab the warehouse holds for it, never from the rig the player plays with (that one is not a whole rig while the
    // game is loading it, or after something has gone wrong with level loading).
    public static class BotBody
    {
        public const string Name = "[RigManager (Ghost)]";

        /// <summary>
        /// A rig is recognised as a bot by its object name alone, so any object renamed to Name
        /// counts as one.
        /// </summary>
        public static bool Is(RigManager rig) => rig != null && rig.gameObject.name == Name;

        public static void Create(Vector3 pos, Quaternion rot, Action<RigManager> made)
        {
            var settings = MarrowSettings.RuntimeInstance;
            // Either settings or its DefaultPlayerRig may be missing while the game is starting,
            // and both give the same "not found" message.
            var crate = settings != null && settings.DefaultPlayerRig != null ? settings.DefaultPlayerRig.Crate : null;
            if (crate == null)
            {
                Mod.Say("the game's player rig could not be found");
                return;
            }

            // The asset loads asynchronously, so made runs later or not at all; callers must not
            // expect the rig on return.
            crate.MainGameObject.LoadAsset((Il2CppSystem.Action<GameObject>)(Action<GameObject>)(asset =>
            {
                // An exception inside the load callback is logged here rather than left to escape
                // into the game's loader.
                try { made(Make(asset, pos, rot)); }
                catch (Exception e) { MelonLogger.Error("Doppel v2: the bot could not be made: " + e); }
            }));
        }

        static RigManager Make(GameObject asset, Vector3 pos, Quaternion rot)
        {
            // The RigManager can sit below the prefab root, and inactive children are searched as
            // well.
            var settingsRig = asset != null ? asset.GetComponentInChildren<RigManager>(true) : null;
            if (settingsRig == null) { throw new InvalidOperationException("the player rig has no RigManager"); }

            // Copied under a switched-off temporary parent, so nothing inside the copy can start running before it has been
            // made over into a bot.
            var holder = new GameObject("GhostHolder");
            holder.SetActive(false);
            // Instantiating under the inactive holder keeps Awake and OnEnable from running on the
            // copy until it is reactivated.
            var copy = UnityEngine.Object.Instantiate(settingsRig.gameObject, holder.transform);
            copy.name = Name;
            // The copy itself is switched off too, so that unparenting it from the holder below
            // does not wake it before it is stripped.
            copy.SetActive(false);
            copy.transform.SetPositionAndRotation(pos, rot);

            var rig = copy.GetComponent<RigManager>();
            Strip(rig);

            // Unparenting must come before the holder is destroyed, or the copy would be destroyed
            // along with it.
            copy.transform.parent = null;
            UnityEngine.Object.Destroy(holder);
            copy.SetActive(true);
            // Spatial runs after activation, so any audio sources set up during activation are
            // covered too.
            Spatial(rig);

            // Its own hands are told what level they are in.
            foreach (var hand in new[] { rig.physicsRig.leftHand, rig.physicsRig.rightHand })
            {
                if (hand != null) { hand.OnLevelLoad(); }
            }

            return rig;
        }

        // Loads the avatar with the given barcode and makes it the bot rig's body; meant only for the bot's rig, never the
        // player's. The body is taken out of its holder before it is made the rig's new avatar.
        public static void UseAvatar(RigManager rig, string barcode, Vector3 scale, Action<bool> done)
        {
            AvatarCrate crate = null;
            var warehouse = AssetWarehouse.Instance;
            // The out variable is filled only when TryGetCrate succeeds, so the null check on
            // crate comes after the call.
            if (rig == null || String.IsNullOrEmpty(barcode) || warehouse == null
                || !warehouse.TryGetCrate<AvatarCrate>(new Barcode(barcode), out crate) || crate == null)
            {
                done(false);
                return;
            }

            crate.MainGameObject.LoadAsset((Il2CppSystem.Action<GameObject>)(Action<GameObject>)(asset =>
            {
                try
                {
                    // The rig may have been destroyed while the asset was loading, so both are
                    // checked again here.
                    if (rig == null || asset == null) { done(false); return; }

                    // Put under a switched-off temporary parent first. Instantiating straight from the warehouse's own prefab
                    // showed an "Uninitialized Container Holder" window and then closed the game.
                    var holder = new GameObject("GhostAvatarHolder");
                    holder.SetActive(false);
                    var copy = UnityEngine.Object.Instantiate(asset, holder.transform);
                    copy.SetActive(false); // as the game's own NPCs are made
                    copy.name = asset.name;
                    Blind(copy.transform);
                    // The scale is applied while still under the holder, so it is a plain local
                    // scale and not yet relative to the rig.
                    copy.transform.localScale = scale;
                    copy.transform.parent = rig.transform;
                    UnityEngine.Object.Destroy(holder);
                    // The position is reset after parenting, because the reparent keeps world
                    // position and would leave an offset.
                    copy.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                    // GetComponentInParent also checks the copy itself, so an Avatar on the prefab
                    // root is found.
                    var body = copy.GetComponentInParent<Il2CppSLZ.VRMK.Avatar>(true);
                    // A copy with no Avatar is destroyed so that no half-made body stays parented
                    // to the rig.
                    if (body == null) { UnityEngine.Object.Destroy(copy); done(false); return; }

                    // Set before the swap, so GuardCameras covers the cameras the swap itself may
                    // switch on.
                    SwappedAt = Time.time;
                    rig.SwapAvatar(body);
                    // Recorded so the rig reports the crate it now wears; only the barcode is
                    // kept.
                    rig._avatarCrate = new AvatarCrateReference(crate.Barcode);
                    Spatial(rig);
                    done(true);
                }
                catch (Exception e) { MelonLogger.Warning("Doppel v2: the bot could not take the avatar: " + e.Message); done(false); }
            }));
        }

        // Copies the player's controller settings, height and torso circumferences onto the bot's rig, scales the bot's vr
        // root to match the player's, and lays out the bot's body slots the way the player's are.
        public static void CopyBody(RigManager from, RigManager to)
        {
            try
            {
                var vitals = PlayerRefs.Instance != null ? PlayerRefs.Instance._bodyVitals : null;
                var a = from != null ? from.ControllerRig.TryCast<OpenControllerRig>() : null;
                var b = to != null ? to.ControllerRig.TryCast<OpenControllerRig>() : null;
                if (a == null || b == null) { return; }

                b.isRightHanded = a.isRightHanded;
                b.degreesPerSnap = a.degreesPerSnap;
                b.snapDegreesPerFrame = a.snapDegreesPerFrame;
                b.vrVertState = a.vrVertState;
                b.directionMode = a.directionMode;
                b.curveMode = a.curveMode;
                if (from.remapHeptaRig != null && to.remapHeptaRig != null)
                {
                    to.remapHeptaRig.jumpEnabled = from.remapHeptaRig.jumpEnabled;
                    to.remapHeptaRig.vertState = from.remapHeptaRig.vertState;
                }

                var player = b._player;
                // A zero or negative height percent would make factor infinite or negative, so
                // calibration stops here.
                if (vitals == null || player == null || player._heightPercent <= 0f)
                {
                    MelonLogger.Msg("Doppel v2: body calibration not copied (vitals " + (vitals != null) + ", avatar " + (player != null) + ")");
                    return;
                }

                // The circumferences are scaled down by the same factor as the height is to the avatar's own.
                var factor = vitals.realWorldHeight / player._heightPercent;
                player.realWorldHeight = vitals.realWorldHeight;
                player.SetTorsoFromCircumferences(
                    vitals.chestCircumference / factor, vitals.underbustCircumference / factor,
                    vitals.waistCircumference / factor, vitals.hipsCircumference / factor);

                // The scale is copied only once calibration passed, so it is skipped whenever
                // vitals or the avatar are missing.
                b.vrRoot.localScale = a.vrRoot.localScale;

                var moved = 0;
                if (from.inventory != null && to.inventory != null)
                {
                    // Two passes, first over body slots and then over special items, sharing the
                    // same index walk.
                    foreach (var special in new[] { false, true })
                    {
                        var mine = special ? from.inventory.specialItems : from.inventory.bodySlots;
                        var bots = special ? to.inventory.specialItems : to.inventory.bodySlots;
                        // Only as many slots as the shorter array holds are paired, and a null
                        // array ends the pass at once.
                        for (int i = 0;
                             mine != null && bots != null && i < mine.Length && i < bots.Length; i++)
                        {
                            if (mine[i] == null || bots[i] == null) { continue; }
                            // The slot's placement is copied across.
                            bots[i].degreesFromCenter = mine[i].degreesFromCenter;
                            bots[i].bodyRegion = mine[i].bodyRegion;
                            moved++;
                        }
                    }
                }

                MelonLogger.Msg("Doppel v2: body calibration copied (height " + vitals.realWorldHeight.ToString("0.00")
                    + " m, " + moved + " body slots laid out as yours)");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Doppel v2: body calibration not copied: " + e.Message);
            }
        }

        // The rig's own construction started every input system on it (movement, climbing, locomotion and the rest), so what
        // drove the bot was also watching the real devices every frame. None of it is wanted for a body that is only being
        // shown, so all of it is switched off once the bot is whole.
        static void Strip(RigManager rig)
        {
            // The result is used without a null check, so a rig whose controller rig is not an
            // OpenControllerRig throws here, and Make's caller logs it.
            var ocr = rig.ControllerRig.TryCast<OpenControllerRig>();
            var physicsRig = rig.physicsRig;

            // The original is the player's own rig, so everything copied here says "player" and answers to anything tagged for
            // the player: level scripting finds objects by tag. The player tag is told apart by barcode rather than by name.
            RemovePlayerTag(physicsRig.marrowEntity);

            // DestroyImmediate is used so the components are gone before the copy is activated,
            // not at the end of the frame.
            foreach (var body in ocr.GetComponentsInChildren<MarrowBody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            foreach (var tracker in ocr.GetComponentsInChildren<Tracker>(true))
            {
                UnityEngine.Object.DestroyImmediate(tracker.gameObject);
            }
            foreach (var tracker in physicsRig.GetComponentsInChildren<Tracker>(true))
            {
                UnityEngine.Object.DestroyImmediate(tracker.gameObject);
            }
            var entity = ocr.GetComponent<MarrowEntity>();
            if (entity != null) { UnityEngine.Object.DestroyImmediate(entity); }
            // Only Player_Health carries these settings; any other health type is left as it is.
            var health = rig.health != null ? rig.health.TryCast<Player_Health>() : null;
            if (health != null)
            {
                health.reloadLevelOnDeath = false;
                health.slowMoOnDeath = false;
                health.healthMode = Health.HealthMode.Invincible;

                // The health component still carries whatever red image the game aimed at the player's own screen, which
                // came with the rig when it was copied: the bot's head showed as a red disc. It is given its own hidden copy.
                if (health.Vignetter != null)
                {
                    // The copy replaces only the bot's reference; the player's own vignetter
                    // object is never touched.
                    var mine = UnityEngine.Object.Instantiate(health.Vignetter);
                    var ren = mine.GetComponent<SkinnedMeshRenderer>();
                    if (ren != null) { ren.enabled = false; }
                    mine.name = "GhostVignetter";
                    mine.SetActive(false);
                    health.Vignetter = mine;
                }
            }
            ocr.quickmenuEnabled = false;
            ocr._timeInput = false;
            rig.remapHeptaRig.doubleJump = false;

            // Everything to do with what the player can see or hear, gone. What this leaves is exactly what is shown: head
            // and bones and whatever is held and worn.
            var headset = ocr.headset;
            Blind(headset);
            // An empty array is used rather than null, so code that walks the cameras finds none.
            ocr.cameras = new Il2CppReferenceArray<Camera>(0);
            ocr.onLastCameraUpdate = null;
            headset.tag = "Untagged";

            var art = rig.GetComponentInChildren<PlayerAvatarArt>(true);
            if (art != null) { UnityEngine.Object.DestroyImmediate(art); }

            foreach (var controller in new BaseController[] { rig.ControllerRig.leftController, rig.ControllerRig.rightController })
            {
                if (controller == null) { continue; }
                var ui = controller.GetComponent<UIControllerInput>();
                if (ui != null) { UnityEngine.Object.DestroyImmediate(ui); }
                var haptor = controller.haptor;
                if (haptor != null) { haptor.hapticsAllowed = false; haptor.enabled = false; }
            }

            // A Poolee is added so that GuardCameras and other pool code can despawn the bot like
            // any pooled object.
            if (physicsRig.GetComponent<Poolee>() == null) { physicsRig.gameObject.AddComponent<Poolee>(); }
        }

        static void RemovePlayerTag(MarrowEntity entity)
        {
            var settings = MarrowSettings.RuntimeInstance;
            // With no player tag defined there is nothing to compare against, so the entity is
            // left as it is.
            if (entity == null || settings == null || settings.PlayerTag == null || settings.PlayerTag.Barcode == null) { return; }
            var mine = settings.PlayerTag.Barcode.ID;
            var list = entity.Tags;
            if (list == null || list.Tags == null) { return; }
            // Walking backwards keeps the indices valid while removing; duplicate player tags are
            // all removed.
            for (int i = list.Tags.Count - 1; i >= 0; i--)
            {
                var tag = list.Tags[i];
                if (tag != null && tag.Barcode != null && tag.Barcode.ID == mine) { list.Tags.RemoveAt(i); }
            }
            // The cache is rebuilt so that lookups by tag stop seeing the removed entries.
            list.UpdateCache(false);
        }

        // No camera left on anything in the rig, or any listener. The component is taken off outright where it can be, and
        // switched off where it cannot be removed. Returns how many were dealt with.
        static int Blind(Transform root)
        {
            int left = 0;
            foreach (var camera in root.GetComponentsInChildren<Camera>(true))
            {
                // Components on the camera's object other than the Transform and the camera are
                // destroyed first, since some of them may depend on the camera.
                foreach (var comp in camera.GetComponents<Component>())
                {
                    if (comp == null || comp is Transform || comp is Camera) { continue; }
                    UnityEngine.Object.DestroyImmediate(comp);
                }
                try { UnityEngine.Object.DestroyImmediate(camera); }
                catch (Exception) { camera.enabled = false; }
                left++;
            }
            foreach (var listener in root.GetComponentsInChildren<AudioListener>(true))
            {
                UnityEngine.Object.DestroyImmediate(listener);
                left++;
            }
            return left;
        }

        // Every audio source on the rig is made fully spatial, so sound comes from where the body is.
        public static void Spatial(RigManager rig)
        {
            if (rig == null) { return; }
            foreach (var source in rig.GetComponentsInChildren<AudioSource>(true))
            {
                if (source != null) { source.spatialBlend = 1f; }
            }
        }

        // A second body's cameras can switch back on after an avatar swap. So for a little after the swap, once a frame,
        // any headset camera on a rig other than the player's is switched off, with its listener.
        public static float SwappedAt = -100f;

        public static void GuardCameras()
        {
            // The guard does nothing once InSwap seconds, eight, have passed since the last swap;
            // the default of -100 keeps it off until a swap.
            if (Time.time - SwappedAt > InSwap) { return; }
            var mine = Player.RigManager;
            // Without an active player rig there is no way to tell which cameras are the player's.
            if (mine == null || !mine.gameObject.activeInHierarchy) { return; }
            try
            {
                foreach (var camera in Camera.allCameras)
                {
                    if (camera == null || !camera.enabled) { continue; }
                    // Cameras that render to a texture and those that do not render to a headset
                    // eye are not a body's sight, so they are left on.
                    if (camera.targetTexture != null) { continue; }
                    if (camera.stereoTargetEye == StereoTargetEyeMask.None) { continue; }
                    var owner = camera.GetComponentInParent<RigManager>();
                    if (owner == null || owner == mine) { continue; }
                    camera.enabled = false;
                    var listener = camera.GetComponent<AudioListener>();
                    if (listener != null) { listener.enabled = false; }
                    MelonLogger.Msg("Doppel v2: a second body (" + owner.name + ") had a headset camera on: switched off");
                    // A body that is not a Doppel's own is put away, so that it also stops all the moving about it does,
                    // rather than only its sight.
                    if (!BotBody.Is(owner))
                    {
                        var pool = owner.GetComponentInParent<Poolee>();
                        // Despawn is preferred so pooled rigs go back to their pool, and Destroy
                        // is used only for rigs outside a pool.
                        if (pool != null) { pool.Despawn(); }
                        else { UnityEngine.Object.Destroy(owner.gameObject); }
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Doppel v2 camera guard: " + e.Message); }
        }

        const float InSwap = 8f;
    }
}
