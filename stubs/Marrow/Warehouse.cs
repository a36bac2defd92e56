// Stand-in for the Marrow SDK's asset warehouse and pools (Il2CppSLZ.Marrow.Warehouse,
// Il2CppSLZ.Marrow.Pool, MarrowSettings): crates by barcode, pallets, data cards, crate references,
// assets that load asynchronously (the callback runs on a later frame of the frame loop), and
// spawning a crate into the level through its pool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public partial class Barcode
    {
        public string ID { get; }
        public Barcode(string id) { ID = id ?? ""; }
        public override bool Equals(object o) => o is Barcode b && b.ID == ID;
        public override int GetHashCode() => ID.GetHashCode();
        public override string ToString() => ID;
    }

    public partial class Scannable : UnityEngine.Object
    {
        public Barcode Barcode { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Redacted { get; set; }
        public bool Unlockable { get; set; }
        public Pallet Pallet { get; set; }
    }

    /// <summary>An asset of a crate or card: loading it hands it over on a later frame.</summary>
    public partial class MarrowAssetT<T> where T : UnityEngine.Object
    {
        internal static readonly List<System.Action> pending = new List<System.Action>();
        public T Asset { get; set; }
        public MarrowAssetT(T asset) { Asset = asset; }
        /// <summary>
        /// The asset is already held, so nothing is read from a bundle. The callback only waits for
        /// the next AssetLoads.Run, whereas Marrow's MarrowAsset loads the asset from its pallet's
        /// bundle.
        /// </summary>
        public void LoadAsset(Il2CppSystem.Action<T> loaded)
        {
            T a = Asset;
            pending.Add(() => loaded?.Invoke(a));
        }
    }
    public partial class MarrowAsset : MarrowAssetT<UnityEngine.Object> { public MarrowAsset(UnityEngine.Object a) : base(a) { } }
    public partial class MarrowGameObject : MarrowAssetT<GameObject> { public MarrowGameObject(GameObject a) : base(a) { } }

    public static partial class AssetLoads
    {
        /// <summary>Hands over the assets asked for before this frame (the frame loop calls it).</summary>
        public static void Run()
        {
            // Only these three element types are drained here. A LoadAsset on any other
            // MarrowAssetT<T> never calls back in this stub.
            var now = MarrowAssetT<UnityEngine.Object>.pending.Concat(MarrowAssetT<GameObject>.pending)
                .Concat(MarrowAssetT<Il2CppSLZ.Data.SurfaceData>.pending).ToList();
            MarrowAssetT<UnityEngine.Object>.pending.Clear();
            MarrowAssetT<GameObject>.pending.Clear();
            MarrowAssetT<Il2CppSLZ.Data.SurfaceData>.pending.Clear();
            foreach (System.Action a in now) a();
        }
    }

    public partial class Crate : Scannable
    {
        public MarrowAsset MainAsset { get; set; }
        public List<BoneTagReference> Tags { get; set; } = new List<BoneTagReference>();
        public List<BoneTagReference> BoneTags { get; set; } = new List<BoneTagReference>();
        public static T CreateCrateT<T>(Pallet pallet, string title, MarrowAsset asset, bool generateBarcode) where T : Crate, new()
        {
            var c = new T { Title = title, MainAsset = asset, Pallet = pallet, name = title };
            if (generateBarcode) c.Barcode = new Barcode((pallet?.Barcode?.ID ?? "Crate") + "." + new string(title.Where(char.IsLetterOrDigit).ToArray()));
            return c;
        }
    }
    public partial class GameObjectCrate : Crate
    {
        public MarrowGameObject MainGameObject { get; set; }
        public MarrowAsset PreviewMesh { get; set; }
        public Bounds ColliderBounds { get; set; }
    }
    public partial class SpawnableCrate : GameObjectCrate { }
    public partial class AvatarCrate : SpawnableCrate { }

    public partial class Pallet : Scannable
    {
        public List<Crate> Crates { get; set; } = new List<Crate>();
        public string Author { get; set; } = "";
        public static Pallet CreatePallet(string title, string author, bool generateBarcode)
        {
            var p = new Pallet { Title = title, Author = author, name = title };
            if (generateBarcode) p.Barcode = new Barcode(author + "." + new string(title.Where(char.IsLetterOrDigit).ToArray()));
            return p;
        }
    }

    public partial class DataCard : Scannable { }
    public partial class SurfaceDataCard : DataCard
    {
        public MarrowAssetT<Il2CppSLZ.Data.SurfaceData> SurfaceData { get; set; }
    }
    public partial class BoneTag : DataCard { }

    public partial class ScannableReference
    {
        public Barcode Barcode { get; set; }
        public ScannableReference(Barcode b) { Barcode = b; }
        public ScannableReference(string b) { Barcode = new Barcode(b); }
    }
    public partial class CrateReference : ScannableReference
    {
        public CrateReference(Barcode b) : base(b) { }
        public CrateReference(string b) : base(b) { }
        public Crate Crate => AssetWarehouse.Instance != null && AssetWarehouse.Instance.TryGetCrate<Crate>(Barcode, out Crate c) ? c : null;
    }
    public partial class SpawnableCrateReference : CrateReference
    {
        public SpawnableCrateReference(Barcode b) : base(b) { }
        public SpawnableCrateReference(string b) : base(b) { }
        public new SpawnableCrate Crate => base.Crate as SpawnableCrate;
    }
    public partial class AvatarCrateReference : SpawnableCrateReference
    {
        public AvatarCrateReference(Barcode b) : base(b) { }
        public AvatarCrateReference(string b) : base(b) { }
        public new AvatarCrate Crate => base.Crate as AvatarCrate;
    }
    public partial class BoneTagReference : ScannableReference
    {
        public BoneTagReference(Barcode b) : base(b) { }
        public BoneTagReference(string b) : base(b) { }
    }
    public partial class DataCardReference<T> : ScannableReference where T : DataCard
    {
        public DataCardReference(Barcode b) : base(b) { }
        public DataCardReference(string b) : base(b) { }
    }

    public partial class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; set; }
        readonly Dictionary<string, Scannable> byBarcode = new Dictionary<string, Scannable>();
        readonly List<Pallet> pallets = new List<Pallet>();
        public bool HasCrate(Barcode b) => b != null && byBarcode.TryGetValue(b.ID, out var s) && s is Crate;
        public bool TryGetCrate<T>(Barcode b, out T crate) where T : Crate
        {
            crate = b != null && byBarcode.TryGetValue(b.ID, out var s) ? s as T : null;
            return crate != null;
        }
        public bool TryGetDataCard<T>(Barcode b, out T card) where T : DataCard
        {
            card = b != null && byBarcode.TryGetValue(b.ID, out var s) ? s as T : null;
            return card != null;
        }
        public void AddPallet(Pallet p)
        {
            if (p == null || pallets.Contains(p)) return;
            pallets.Add(p);
            if (p.Barcode != null) byBarcode[p.Barcode.ID] = p;
        }
        public void AddCrate(Crate c) { if (c?.Barcode != null) byBarcode[c.Barcode.ID] = c; }
        public void AddDataCard(DataCard c) { if (c?.Barcode != null) byBarcode[c.Barcode.ID] = c; }
        public List<Pallet> GetPallets() => pallets.ToList();
        public List<T> GetCrates<T>() where T : Crate => byBarcode.Values.OfType<T>().ToList();

        /// <summary>
        /// Loads a pallet from its json file on disk: the pallet's barcode, title and author, and a
        /// crate for each entry of its "crates" list (barcode and title), each spawning what the
        /// crate it names as "like" spawns (the stand-in warehouse has no asset bundles).
        /// </summary>
        public void LoadPalletFromFolderAsync(string jsonPath, bool isUpdate, string palletBarcode, Il2CppSystem.Action<bool> done)
        {
            bool ok = false;
            try
            {
                // The file is read and its pallet and crates are registered synchronously, before
                // the method returns. Only done is held back to the next AssetLoads.Run, unlike
                // Marrow, where the pallet itself loads asynchronously.
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(jsonPath));
                var root = doc.RootElement;
                var p = new Pallet
                {
                    Barcode = new Barcode(root.GetProperty("barcode").GetString()),
                    Title = root.TryGetProperty("title", out var t) ? t.GetString() : "",
                    Author = root.TryGetProperty("author", out var a) ? a.GetString() : "",
                };
                AddPallet(p);
                if (root.TryGetProperty("crates", out var crates))
                    foreach (var c in crates.EnumerateArray())
                    {
                        // A crate with no "like" entry, or one that names no loaded spawnable
                        // crate, gets a null MainGameObject. StandInSpawner.Spawn then logs a
                        // warning and returns null for it.
                        TryGetCrate<SpawnableCrate>(new Barcode(c.TryGetProperty("like", out var l) ? l.GetString() : ""), out SpawnableCrate like);
                        var crate = new SpawnableCrate
                        {
                            Barcode = new Barcode(c.GetProperty("barcode").GetString()),
                            Title = c.TryGetProperty("title", out var ct) ? ct.GetString() : "",
                            Pallet = p,
                            MainGameObject = like?.MainGameObject,
                            MainAsset = like?.MainAsset,
                        };
                        p.Crates.Add(crate);
                        AddCrate(crate);
                    }
                ok = true;
            }
            catch (Exception e) { MelonLoader.MelonLogger.Warning("warehouse: pallet not loaded: " + e.Message); }
            // r copies ok so the deferred callback reports the outcome as it was when the method
            // ended. On a parse or file error the callback still runs, with false, after the
            // warning.
            if (done != null) { bool r = ok; MarrowAssetT<UnityEngine.Object>.pending.Add(() => done.Invoke(r)); }
        }
    }

    public static partial class MarrowSDK
    {
        public static string RuntimeModsPath => Path.Combine(Application.persistentDataPath, "Mods");
    }
}

namespace Il2CppSLZ.Marrow
{
    public partial class MarrowSettings
    {
        public static MarrowSettings RuntimeInstance { get; set; }
        public SpawnableCrateReference DefaultPlayerRig { get; set; }
        public BoneTagReference PlayerTag { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public partial class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate { get; set; }
        public bool IsDespawned { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() { IsDespawned = false; }

        public void Despawn()
        {
            if (IsDespawned) return;
            IsDespawned = true;
            gameObject.SetActive(false);
            StandInSpawner.despawned.Add(this);
        }
    }

    /// <summary>The stand-in's pools: what HelperMethods.SpawnCrate and the pools' own spawns run through.</summary>
    public static partial class StandInSpawner
    {
        internal static readonly List<Poolee> despawned = new List<Poolee>();

        /// <summary>
        /// Spawns a crate at a place: a despawned one of the same crate comes back, else a copy of
        /// the crate's object is made; OnSpawn runs, then the callback.
        /// </summary>
        public static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, System.Action<GameObject> spawned)
        {
            var w = AssetWarehouse.Instance;
            if (w == null || !w.TryGetCrate<SpawnableCrate>(new Barcode(barcode), out SpawnableCrate crate)
                || crate.MainGameObject?.Asset == null)
            {
                MelonLoader.MelonLogger.Warning("pool: no spawnable crate " + barcode);
                return null;
            }
            despawned.RemoveAll(p => !p);
            Poolee poolee = despawned.FirstOrDefault(p => p.SpawnableCrate == crate);
            GameObject go;
            if (poolee != null)
            {
                despawned.Remove(poolee);
                go = poolee.gameObject;
                go.transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                go = UnityEngine.Object.Instantiate(crate.MainGameObject.Asset, position, rotation);
                go.name = crate.MainGameObject.Asset.name;
                poolee = go.GetComponent<Poolee>() ?? go.AddComponent<Poolee>();
                poolee.SpawnableCrate = crate;
            }
            go.transform.localScale = Vector3.Scale(crate.MainGameObject.Asset.transform.localScale, scale);
            go.SetActive(true);
            poolee.OnSpawn();
            spawned?.Invoke(go);
            return go;
        }
    }
}
