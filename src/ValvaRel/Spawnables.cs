using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace ValvaRel;

/// <summary>
/// The things the mod adds to the game's Spawn menu, in a pallet of their own. Each one is a
/// crate made on the game's baseball; when one is spawned, its builder turns the pooled object
/// into the thing. The pallet is put into the game's Mods folder and loaded from there, so that
/// from then on its items come from the game's own warehouse.
/// </summary>
public static class Spawnables
{
    /// <summary>
    /// The barcode of the loose part that requested parts are built into.
    /// </summary>
    public static string PartBarcode { get; private set; }
    /// <summary>
    /// Set once every thing has builders; until then Update only waits on the pallet load, and
    /// Register returns at once afterwards.
    /// </summary>
    public static bool Ready { get; private set; }

    private class Offer
    {
        public string title;
        public string description;
        public Action<GameObject, Rigidbody> build;
        public Action<string> registered;
        public Func<Mesh> preview;
    }

    // Every offer goes on the one pallet, in this order.
    private static readonly List<Offer> offers = new();
    /// <summary>
    /// Barcode to builder, for the loaded pallet's things, the baseball-made ones and the loose
    /// part; IsOurs and Consider go by it alone.
    /// </summary>
    private static readonly Dictionary<string, Action<GameObject, Rigidbody>> builders = new();
    /// <summary>
    /// Instance IDs of rigidbodies already considered, so the periodic sphere look builds each body
    /// at most once until Forget or Clear.
    /// </summary>
    private static readonly HashSet<int> seen = new();
    /// <summary>
    /// Each spawn keeps the frame it was queued on, so it is only looked at on a later frame.
    /// </summary>
    private static readonly List<(Poolee poolee, int frame)> waiting = new();
    /// <summary>
    /// Instance IDs of loose parts already given to a request; ReleasePart frees one.
    /// </summary>
    private static readonly HashSet<int> claimedParts = new();
    private static readonly List<PartRequest> partRequests = new();

    // The barcodes whose crates came from the loaded pallet.
    private static readonly HashSet<string> realItems = new();

    /// <summary>
    /// Compared with Time.time, so the look pauses while game time is stopped.
    /// </summary>
    private static float nextLook;
    private const float LookEvery = 2f;
    private const float LookRadius = 30f;

    private class PartRequest
    {
        public Action<GameObject, Rigidbody> build;
        public Func<bool> wanted;
        public Vector3 position;
        public float time;
    }

    /// <summary>
    /// Something more the mod can make; it goes on the pallet with the rest.
    /// </summary>
    /// <param name="registered">
    /// Passed the barcode the thing was registered under.
    /// </param>
    /// <param name="preview">
    /// The mesh to show on the thing's Spawn card; without one the card keeps its own.
    /// </param>
    public static void Add(string title, string description,
        Action<GameObject, Rigidbody> build, Action<string> registered = null,
        Func<Mesh> preview = null)
    {
        offers.Add(new Offer
        {
            title = title,
            description = description,
            build = build,
            registered = registered,
            preview = preview
        });
    }

    public static bool IsOurs(string barcode) => barcode != null && builders.ContainsKey(barcode);

    /// <summary>
    /// A thing whose crate came from the loaded pallet rather than one made on the baseball.
    /// </summary>
    public static bool IsReal(string barcode) => barcode != null && realItems.Contains(barcode);
    #region pallet

    private static Il2CppSLZ.Marrow.Warehouse.Pallet pallet;

    /// <summary>The barcode a thing of the pallet by that title is given; a title may appear once in it.</summary>
    public static string PalletBarcode(string title) =>
        "JalnoRex." + Clean(AssetFiles.Root) + ".Spawnable." + Clean(title.Replace(".", ""));

    /// <summary>
    /// Keeps only ASCII letters, digits and dots, so titles with spaces or other signs still give a
    /// barcode; "Big Ball!" becomes "BigBall". Two titles that differ only in dropped signs give
    /// the same barcode.
    /// </summary>
    private static string Clean(string id)
    {
        StringBuilder sb = new();
        foreach (char c in id)
        {
            if (c < 128 && (char.IsLetterOrDigit(c) || c == '.'))
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>Put the things in the warehouse, once it exists and the game's baseball is in it.</summary>
    public static void Register()
    {
        // Register may be called again while the pallet load is awaited; once Ready it does
        // nothing.
        if (Ready) return;

        try
        {
            var warehouse = AssetWarehouse.Instance;
            if (warehouse == null) return;

            // Every crate made here is made on the game's baseball.
            var foundBaseball = warehouse.TryGetCrate<SpawnableCrate>(
                new Barcode("c1534c5a-837c-43ca-b4b5-33d842617365"), out SpawnableCrate baseballCrate);
            // Without the baseball no crate can be made, so nothing is registered and Ready stays
            // false, leaving a later call to try again.
            if (!foundBaseball || baseballCrate == null)
            {
                MelonLogger.Warning($"{AssetFiles.Root}: spawnables not registered (the game's baseball was not found)");
                return;
            }

            // The first time the pallet is missing, it is put into the game's Mods folder and
            // loaded from there; registering waits for that load.
            if (!shipped && offers.Count > 0 &&
                !warehouse.HasCrate(new Barcode(PalletBarcode(offers[0].title))) && ShipPallet(warehouse))
                return;

            // Crates made here, including the loose part, to be added to the warehouse after the
            // pallet.
            var fresh = new List<SpawnableCrate>();
            var made = new List<(Offer offer, SpawnableCrate crate)>();
            // Things whose crates the warehouse already has, which come from the loaded pallet.
            var done = new List<(Offer offer, string barcode)>();

            // Which things of this pallet are already in the warehouse.
            foreach (var offer in offers)
            {
                string barcode = PalletBarcode(offer.title);
                if (warehouse.HasCrate(new Barcode(barcode)))
                    done.Add((offer, barcode));
                else
                {
                    // The pallet is made only if some crate has to be made, so a fully loaded
                    // pallet adds nothing.
                    pallet ??= MakePallet();
                    var crate = MakeCrate(baseballCrate, offer.title, offer.description);
                    fresh.Add(crate);
                    made.Add((offer, crate));
                }
            }

            // The loose part that requested parts are built into; it keeps away from the Spawn menu.
            string part = PalletBarcode("Part");
            if (warehouse.HasCrate(new Barcode(part)))
            {
                PartBarcode = part;
                // The loose part from the loaded pallet is real, so Consider builds it in place
                // without taking its own body.
                realItems.Add(part);
            }
            else
            {
                pallet ??= MakePallet();
                var crate = MakeCrate(baseballCrate, $"{AssetFiles.Root} Part",
                    "Internal: the base of an extra piece.");
                // Redacted keeps the loose part off the Spawn menu; it is only spawned through
                // RequestPart.
                crate.Redacted = true; // stays off the Spawn menu
                fresh.Add(crate);
                PartBarcode = crate.Barcode.ID;
            }

            // Both branches set PartBarcode before this, so the part's builder is always
            // registered.
            builders[PartBarcode] = BuildPart;

            if (pallet != null)
            {
                // The pallet goes in before its crates, which belong to it.
                warehouse.AddPallet(pallet);
                foreach (var crate in fresh)
                {
                    // Checked first so a crate is never added twice.
                    if (!warehouse.HasCrate(crate.Barcode)) // AddPallet has been known to register its crates
                        warehouse.AddCrate(crate);
                }
            }

            // The things from the loaded pallet.
            foreach (var (offer, barcode) in done)
            {
                builders[barcode] = offer.build;
                realItems.Add(barcode);
                // A failing callback only costs that one thing its callback; the others still
                // register.
                try
                {
                    offer.registered?.Invoke(barcode);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"{AssetFiles.Root}: {offer.title}: {e.Message}");
                }
            }

            foreach (var (offer, crate) in made)
            {
                string barcode = crate.Barcode.ID;
                builders[barcode] = offer.build;
                try
                {
                    offer.registered?.Invoke(barcode);
                    // A thing with a preview mesh shows it on its card; the others keep theirs.
                    var mesh = offer.preview?.Invoke();
                    if (mesh != null) Tools.SpawnPreview.Register(crate, mesh);
                    else Tools.SpawnPreview.RegisterKept(crate);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"{AssetFiles.Root}: {offer.title}: {e.Message}");
                }
            }

            // Ready is set even when callbacks failed, so the rest of the mod goes on.
            Ready = true;
            MelonLogger.Msg($"{AssetFiles.Root}: {offers.Count} spawnables registered " +
                            $"({done.Count} real ones from its pallet" +
                            (made.Count > 0
                                ? $", {made.Count} built on the baseball: is its pallet installed?"
                                : "") + ")");
        }
        catch (Exception e)
        {
            MelonLogger.Error($"{AssetFiles.Root}: spawnables not registered: {e}");
        }
    }

    private static bool shipped;

    /// <summary>
    /// Put the pallet into the game's Mods folder and ask the game to load it the way it loads
    /// its own. True while the load is awaited; false lets the things be made on the baseball.
    /// </summary>
    private static bool ShipPallet(AssetWarehouse warehouse)
    {
        // Set before any work, so the pallet is shipped at most once per run, even when shipping
        // throws.
        shipped = true;
        try
        {
            string id = "JalnoRex." + Clean(AssetFiles.Root);
            var names = AssetFiles.PackedUnder("pallet/" + id);
            // Nothing packed for the pallet means nothing to ship; false lets the things be made
            // on the baseball now.
            if (names.Count == 0) return false;

            string mods = null;
            try
            {
                // Reading the runtime path may throw; it then falls back to
                // persistentDataPath/Mods.
                mods = MarrowSDK.RuntimeModsPath;
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(mods))
                mods = Path.Combine(Application.persistentDataPath, "Mods");
            string folder = Path.Combine(mods, id);

            int fresh = 0;
            foreach (var name in names)
            {
                string target = Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar));
                byte[] wanted = AssetFiles.ReadAllBytes(AssetFiles.Folder("pallet/" + id) + "/" + name);
                // A file is rewritten only when missing or of another length; a file changed
                // without a change in length is left alone.
                if (!File.Exists(target) || new FileInfo(target).Length != wanted.Length)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, wanted);
                    fresh++;
                }
            }

            string json = Path.Combine(folder, id + ".pallet.json");
            MelonLogger.Msg($"{AssetFiles.Root}: its items' pallet put in the game's Mods folder " +
                            $"({fresh} of {names.Count} files written): {folder}");
            // Without the pallet's json file there is nothing to load, so the things are made on
            // the baseball instead.
            if (!File.Exists(json)) return false;

            warehouse.LoadPalletFromFolderAsync(json, true, null, null);
            // The game may not take the pallet in; after a while the things are made on the
            // baseball instead.
            shipWaitUntil = Time.realtimeSinceStartup + 15f;
            // True makes Register return without Ready, and AwaitPallet calls it again once the
            // pallet is in or 15 seconds have passed.
            return true;
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"{AssetFiles.Root}: its pallet could not be put in place or " +
                                $"loaded now ({e.Message}); its items will be whole " +
                                "after the game is started again");
            // No wait is set, so AwaitPallet does nothing and Register goes on to build on the
            // baseball.
            shipWaitUntil = -1f;
            return false;
        }
    }

    private static float shipWaitUntil = -1f;

    private static void AwaitPallet()
    {
        // A negative value means no load is awaited.
        if (shipWaitUntil < 0f) return;
        var warehouse = AssetWarehouse.Instance;
        bool taken = warehouse != null && offers.Count > 0 &&
                     warehouse.HasCrate(new Barcode(PalletBarcode(offers[0].title)));
        if (!taken && Time.realtimeSinceStartup < shipWaitUntil) return;
        // Cleared before Register, so a second Register goes straight on to register; shipped also
        // stops it from shipping again.
        shipWaitUntil = -1f;
        if (taken)
            MelonLogger.Msg($"{AssetFiles.Root}: the game has taken in its pallet");
        else
            Notify($"{AssetFiles.Root} has been set up. Start the game once more for its items " +
                   "to appear properly.");
        Register();
    }

    private static Pallet MakePallet()
    {
        var made = Pallet.CreatePallet(AssetFiles.Root, "JALNOREX", true);
        // Keeps Unity from unloading the runtime-made pallet as an unused asset.
        made.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return made;
    }

    private static SpawnableCrate MakeCrate(SpawnableCrate baseball, string title, string description)
    {
        var crate = Crate.CreateCrateT<SpawnableCrate>(pallet, title, baseball.MainAsset, true);
        crate.hideFlags = HideFlags.DontUnloadUnusedAsset;
        crate.Description = description;

        // A crate made here takes the baseball's object, preview, bounds and tags, so it spawns a
        // baseball that its builder then changes.
        crate.MainGameObject = baseball.MainGameObject;
        crate.PreviewMesh = baseball.PreviewMesh;
        crate.ColliderBounds = baseball.ColliderBounds;
        crate.Tags = baseball.Tags;
        crate.BoneTags = baseball.BoneTags;

        // Not locked and not redacted, so the thing shows and can be spawned from the Spawn menu.
        crate.Unlockable = false;
        crate.Redacted = false;

        if (!pallet.Crates.Contains(crate))
            pallet.Crates.Add(crate);
        return crate;
    }
    #endregion

    /// <summary>
    /// Spawn one in the game's ordinary way.
    /// </summary>
    public static void Spawn(string barcode, Vector3 position, Quaternion rotation)
    {
        if (barcode == null) return;
        HelperMethods.SpawnCrate(barcode, position, rotation, Vector3.one);
    }
    #region builder on spawn

    /// <summary>A pooled object that has just spawned; it is looked at from the next frame on.</summary>
    public static void Queue(Poolee poolee)
    {
        if (poolee != null)
            waiting.Add((poolee, Time.frameCount));
    }

    /// <summary>A rigidbody to be looked at again the next time it is found.</summary>
    public static void Forget(Rigidbody body)
    {
        if (body != null)
            seen.Remove(body.GetInstanceID());
    }

    /// <summary>
    /// Call every frame; before Ready it only checks the awaited pallet load.
    /// </summary>
    public static void Update()
    {
        if (!Ready)
        {
            AwaitPallet();
            return;
        }

        // What was queued on an earlier frame.
        for (int i = waiting.Count - 1; i >= 0; i--)
        {
            var (poolee, frame) = waiting[i];
            // Waits a frame so the spawn has finished setting itself up before it is built.
            if (frame >= Time.frameCount) continue;
            waiting.RemoveAt(i);
            if (poolee == null || !poolee.gameObject.activeInHierarchy) continue;
            var body = poolee.GetComponentInChildren<Rigidbody>();
            if (body != null)
                Consider(body);
        }

        // Besides queued spawns, bodies within 30 units of the head are looked at every 2 seconds,
        // catching spawns the queue missed.
        if (Time.time < nextLook) return;
        nextLook = Time.time + LookEvery;

        var head = Player.Head;
        if (head == null) return;

        foreach (var collider in Physics.OverlapSphere(head.position, LookRadius))
        {
            var body = collider != null ? collider.attachedRigidbody : null;
            if (body != null)
                Consider(body);
        }
    }

    private static void Consider(Rigidbody body)
    {
        // A body is marked seen before it is checked, so one that isn't ours is also skipped from
        // then on, until Forget.
        if (!seen.Add(body.GetInstanceID())) return;

        var poolee = body.GetComponentInParent<Poolee>();
        if (poolee == null || poolee.SpawnableCrate == null ||
            poolee.SpawnableCrate.Barcode == null) return;

        var gameObject = poolee.gameObject;
        string barcode = poolee.SpawnableCrate.Barcode.ID;
        if (!builders.TryGetValue(barcode, out var build)) return;
        var source = body;

        // Things from the loaded pallet are built as they spawned.
        if (IsReal(barcode))
        {
            // The builder gets the rigidbody on the pooled object itself if there is one, else the
            // body that was found.
            var rigidbody = gameObject.GetComponent<Rigidbody>();
            try
            {
                build(gameObject, rigidbody != null ? rigidbody : body);
            }
            catch (Exception e)
            {
                MelonLogger.Error(
                    $"{AssetFiles.Root}: adding to a spawned {poolee.SpawnableCrate.Title} failed: {e}");
            }

            return;
        }

        try
        {
            // Both values may be replaced here, and the builder works on what it hands back.
            PropShell.TakeOwnBody(ref gameObject, ref source);
            build(gameObject, source);
            Tools.SpawnPreview.Built(barcode, gameObject);
        }
        catch (Exception e)
        {
            MelonLogger.Error($"{AssetFiles.Root}: building a spawned {poolee.SpawnableCrate.Title} failed: {e}");
        }
    }
    #endregion

    #region parts

    /// <summary>
    /// Spawn a loose part at the position; when it appears, the nearest request that is still
    /// wanted is built into it.
    /// </summary>
    public static bool RequestPart(Vector3 position, Action<GameObject, Rigidbody> build, Func<bool> wanted)
    {
        if (PartBarcode == null) return false;
        // The request is recorded before the spawn, so BuildPart finds it when the part appears.
        partRequests.Add(new PartRequest { build = build, wanted = wanted, position = position, time = Time.time });
        HelperMethods.SpawnCrate(PartBarcode, position, Quaternion.identity, Vector3.one);
        return true;
    }

    public static void ReleasePart(Rigidbody body)
    {
        if (body == null) return;
        claimedParts.Remove(body.GetInstanceID());
        Forget(body);
        // Freed and forgotten, so the same pooled body can be built again when it spawns anew.
        PropShell.Discard(PropShell.Owner(body));
    }

    /// <summary>A loose part has appeared: it takes the nearest request.</summary>
    private static void BuildPart(GameObject prop, Rigidbody body)
    {
        // Only requests within 3 units of the part can claim it.
        const float NearestFetch = 3.0f;

        // Each loose part is built at most once.
        if (claimedParts.Contains(body.GetInstanceID())) return;

        // Requests that are stale or no longer wanted are dropped, and the nearest of the rest
        // is taken; a part nobody wants is discarded.
        partRequests.RemoveAll(request =>
            Time.time - request.time > 10f || !request.wanted());
        PartRequest nearest = null;
        float best = NearestFetch;
        foreach (var request in partRequests)
        {
            float distance = (request.position - body.position).magnitude;
            if (distance < best)
            {
                best = distance;
                nearest = request;
            }
        }

        // No request near enough: the part is forgotten and discarded rather than left unbuilt.
        if (nearest == null)
        {
            Forget(body);
            PropShell.Discard(PropShell.Owner(body));
            return;
        }

        // Removed and claimed before building, so a failing build still uses up the request and
        // the part.
        partRequests.Remove(nearest);
        claimedParts.Add(body.GetInstanceID());
        try
        {
            nearest.build(prop, body);
        }
        catch (Exception e)
        {
            MelonLogger.Error($"{AssetFiles.Root}: building on a part prop failed: {e}");
        }
    }
    #endregion

    #region feedback

    /// <summary>
    /// Whether the mod shows pop-up messages, kept in the mod's Melon preferences.
    /// </summary>
    public static bool Popups
    {
        get
        {
            try
            {
                if (popupsEntry == null)
                {
                    // The entry is made on first read, on by default; on any error pop-ups count
                    // as on.
                    var category = MelonPreferences.GetCategory("ValneLioMods") ??
                                   MelonPreferences.CreateCategory("ValneLioMods");
                    popupsEntry = category.GetEntry<bool>("Popups") ??
                                  category.CreateEntry("Popups", true, "Pop-up messages");
                }

                return popupsEntry.Value;
            }
            catch (Exception)
            {
                return true;
            }
        }
        set
        {
            // Saves only on a real change; if the entry could not be made the value is not stored.
            if (Popups == value || popupsEntry == null) return;
            popupsEntry.Value = value;
            MelonPreferences.Save();
        }
    }

    private static MelonPreferences_Entry<bool> popupsEntry;

    /// <summary>
    /// Tell the player something: the message is always logged, and shown as a pop-up when
    /// pop-ups are on.
    /// </summary>
    public static void Notify(string message)
    {
        MelonLogger.Msg(message);
        if (!Popups) return;
        Notifier.Send(new Notification
        {
            Title = AssetFiles.Root,
            Message = message,
            Type = NotificationType.Information,
            PopupLength = 1.5f,
            ShowTitleOnPopup = true
        });
    }
    #endregion

    /// <summary>
    /// Clears per-object state; builders, the pallet and Ready stay, so registration is not
    /// repeated.
    /// </summary>
    public static void Clear()
    {
        seen.Clear();
        waiting.Clear();
        partRequests.Clear();
        claimedParts.Clear();
    }
}
