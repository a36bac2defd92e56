/*
 * Records which spawnable sits in each of the player's inventory slots, and later spawns the same
 * items into the matching slots of a bot rig. Save writes one line per slot to a .holsters file
 * beside the recording: the slot's path under the physics rig, the crate barcode and the GunState
 * string. Fill reads that file, finds each bot slot with the same path and asks for a spawn.
 * Either the spawn callback or the static Spawned hook records the object that arrives. Ready must
 * then be called repeatedly until it returns true: it inserts each arrived object, restores its
 * gun state and gives up on the rest after ten seconds. Clear despawns what was spawned, unless
 * the player is holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    /// <summary>The player's guns in their holsters: what holds what, put back on the bot.
    /// File per recording: a .holsters file beside it, one line per holster: path|barcode|gun state.</summary>
    public class Holsters
    {
        /// <summary>
        /// One requested spawn: the barcode and saved state from the file, the target slot, the
        /// arrived root object, and done once it has been inserted or given up on.
        /// </summary>
        private class Ask
        {
            public string barcode;
            public string state;
            public InventorySlotReceiver slot;
            public GameObject got;
            public bool done;
        }
        private static readonly List<Holsters> all = new List<Holsters>();
        /// <summary>
        /// Set when Fill finishes asking; Ready's ten-second limit counts from here.
        /// </summary>
        private float askedAt;
        private readonly List<Ask> asks = new List<Ask>();
        private readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Each instance registers itself in all, so the static Spawned can look for an open ask on
        /// every instance.
        /// </summary>
        public Holsters() => all.Add(this);

        public static void Save(string ghostFile, RigManager rig)
        {
            var lines = new List<string>();
            foreach (var slot in Slots(rig))
            {
                string barcode = "", state = "";
                try
                {
                    var w = slot._slottedWeapon;
                    barcode = w != null ? BarcodeOf(w) : "";
                    state = w != null ? GunState.Save(w) : "";
                }
                catch (Exception) { }
                // Empty slots are written too, with an empty barcode, and Fill skips those lines.
                lines.Add(PathOf(slot.transform, rig.physicsRig.transform) + "|" + barcode + "|" + state);
            }
            File.WriteAllLines(Path.ChangeExtension(ghostFile, ".holsters"), lines);
        }

        /// <summary>Ask for the player's guns for the bot's holsters. Returns how many were asked for.</summary>
        public int Fill(string ghostFile, RigManager bot)
        {
            Clear();
            // For example, a recording file "run.ghost" has its holsters in "run.holsters".
            string path = Path.ChangeExtension(ghostFile, ".holsters");
            if (!File.Exists(path)) return 0;
            var slots = Slots(bot);
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('|');
                if (f.Length < 2 || f[1] == "") continue;
                // Paths are relative to each rig's physics rig, so the player's slot and the bot's
                // slot match by their chain of names.
                var slot = slots.FirstOrDefault(s => s != null && PathOf(s.transform, bot.physicsRig.transform) == f[0]);
                if (slot == null) { MelonLogger.Msg("Doppel v2: the bot has no holster " + f[0]); continue; }
                var ask = new Ask { barcode = f[1], slot = slot, state = f.Length > 2 ? f[2] : "" };
                asks.Add(ask);
                try
                {
                    HelperMethods.SpawnCrate(ask.barcode, slot.transform.position, slot.transform.rotation, Vector3.one, false,
                        new Action<GameObject>(made =>
                        {
                            // Only the first arrival counts, whether it comes through this
                            // callback or through Spawned.
                            if (ask.got != null || made == null) return;
                            ask.got = RootOf(made);
                            // A gun that comes after Clear dropped its ask is despawned at once, as Clear would have.
                            if (!asks.Contains(ask)) PutAway(ask.got);
                        }), null);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Doppel v2: could not spawn " + ask.barcode + ": " + e.Message);
                    // Marking the ask done keeps Ready from waiting ten seconds on a spawn that
                    // was never started.
                    ask.done = true;
                }
            }
            askedAt = Time.time;
            return asks.Count;
        }

        /// <summary>A spawn that had not come back yet: whoever asked for it takes it.</summary>
        public static void Spawned(Poolee p)
        {
            // Returns at once when no instance is waiting for anything.
            if (p == null || !all.Any(h => h.asks.Count > 0)) return;
            string barcode = BarcodeOf(p);
            // An object that an ask already holds is not given to a second ask.
            if (all.Any(h => h.asks.Any(x => x.got != null && x.got.Pointer == p.gameObject.Pointer))) return;
            foreach (var h in all)
            {
                // The first instance in registration order with an open ask for this barcode takes
                // the object.
                var a = h.asks.FirstOrDefault(x => !x.done && x.got == null && x.barcode == barcode);
                if (a != null) { a.got = p.gameObject; return; }
            }
        }

        /// <summary>Put what came into the holsters. True when all of them are done or given up on.</summary>
        public bool Ready()
        {
            foreach (var a in asks)
            {
                // An object that is not active yet is left for a later call.
                if (a.done || a.got == null || !a.got.activeInHierarchy) continue;
                a.done = true;
                // Tracked before the insert is tried, so Clear removes it even if insertion
                // throws.
                spawned.Add(a.got);
                try
                {
                    var ih = a.got.GetComponentInChildren<InteractableHost>(true);
                    bool inIt = ih != null && a.slot.InsertInSlot(ih);
                    int st = GunState.Apply(a.got, a.state);
                    MelonLogger.Msg("Doppel v2: " + a.barcode + (inIt ? " in the bot's holster " : " NOT put in the bot's holster ") + a.slot.name
                        + (st > 0 ? ", gun state as yours (" + st + " fields)" : ""));
                }
                catch (Exception e) { MelonLogger.Warning("Doppel v2: holster " + a.slot.name + ": " + e.Message); }
            }
            // Each pass inserts whatever has arrived; the method returns false until every ask is
            // done or ten seconds have passed since Fill.
            if (asks.All(a => a.done)) return true;
            if (Time.time - askedAt < 10f) return false;
            foreach (var a in asks.Where(a => !a.done)) MelonLogger.Warning("Doppel v2: " + a.barcode + " never came for the bot's holster");
            return true;
        }

        public void Clear()
        {
            // A gun that came but is not slotted yet goes with the rest.
            spawned.AddRange(asks.Where(a => !a.done && a.got != null).Select(a => a.got));
            // Clearing the asks before despawning means a late spawn callback sees its ask gone
            // and puts the object away.
            asks.Clear();
            foreach (var g in spawned)
            {
                try
                {
                    // A gun the player has taken from the bot is left in the world.
                    if (g == null || HeldByPlayer(g)) continue;
                    PutAway(g);
                }
                catch (Exception) { }
            }
            spawned.Clear();
        }

        private static void PutAway(GameObject g)
        {
            // Pooled objects go back to their pool; anything else is destroyed.
            var p = g.GetComponent<Poolee>();
            if (p != null) p.Despawn();
            else GameObject.Destroy(g);
        }

        /// <summary>The player's hand still holds it.</summary>
        private static bool HeldByPlayer(GameObject g)
        {
            foreach (var h in new[] { Player.LeftHand, Player.RightHand })
            {
                try
                {
                    var held = h != null ? h.m_CurrentAttachedGO : null;
                    // IsChildOf is also true for g itself, so a grip on the root counts as holding
                    // it.
                    if (held != null && held.transform.IsChildOf(g.transform)) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        private static InventorySlotReceiver[] Slots(RigManager rig)
        {
            return rig != null && rig.physicsRig != null
                ? rig.physicsRig.GetComponentsInChildren<InventorySlotReceiver>(true)
                : Array.Empty<InventorySlotReceiver>();
        }
        private static GameObject RootOf(GameObject made)
        {
            var p = made.GetComponentInParent<Poolee>();
            return p != null ? p.gameObject : made;
        }
        private static string BarcodeOf(Component c)
        {
            try
            {
                var p = c != null ? c.GetComponentInParent<Poolee>() : null;
                return p != null && p.SpawnableCrate != null && p.SpawnableCrate.Barcode != null ? p.SpawnableCrate.Barcode.ID : "";
            }
            catch (Exception) { return ""; }
        }
        private static string PathOf(Transform t, Transform under)
        {
            var s = t.name;
            // Walks up to under, which is not included; a slot "C" under "B" under "A" under the
            // physics rig gives "A/B/C".
            for (var p = t.parent; p != null && p != under; p = p.parent) s = p.name + "/" + s;
            return s;
        }
    }
}
