using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace DoppelV2
{
    /// Reads the arena so the bot can tell the player what is in it.
    /// Every lookup swallows its own failures and returns a plain value.
    public static class World
    {
        /// The crate's title, or the cleaned-up object name when it has none.
        public static string NameOf(Il2CppSLZ.Marrow.Pool.Poolee poolee)
        {
            string title = null;
            // Reading the crate can fail on objects without one; the object name is the fallback.
            try { title = poolee.SpawnableCrate.Title; } catch (Exception) { }
            if (!string.IsNullOrEmpty(title)) return title;
            // Strip a bracketed suffix and "(Clone)" from the object's name.
            return Clean(poolee.gameObject.name);
        }

        private static string Clean(string name)
        {
            // Only a bracket after the first character is cut, so a name starting with " [" is
            // kept whole.
            int at = name.IndexOf(" [", StringComparison.Ordinal);
            return (at > 0 ? name[..at] : name).Replace("(Clone)", "").Trim();
        }

        /// True for props the bot should not be pointed at: the spawn gun,
        /// the nimbus, the dev manipulator and the utility gun.
        public static bool NotForBots(Rigidbody rb)
        {
            try
            {
                // Spaces and underscores are dropped so "Spawn Gun", "spawn_gun" and "SpawnGun"
                // all match.
                string s = (ThingName(rb) + " " + rb.name).ToLowerInvariant()
                    .Replace(" ", "").Replace("_", "");
                return s.Contains("spawngun") || s.Contains("nimbus")
                    || s.Contains("devmanipulator") || s.Contains("utilitygun");
            }
            catch (Exception) { return false; }
        }

        private static string ThingName(Rigidbody rb)
        {
            try
            {
                var poolee = rb.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null) return NameOf(poolee);
            }
            catch (Exception) { }
            // Returned for anything without a crate, so NotForBots still has the rigidbody's own
            // name to match.
            return "thing there";
        }

        /// Where to look at a bot: its rigged chest bone when it has a human
        /// animator, otherwise its root with an offset up to chest height.
        public static Transform Chest(AIBrain brain, out Vector3 offset)
        {
            offset = Vector3.zero;
            var animator = brain.GetComponentInChildren<Animator>();
            // GetBoneTransform works only on a humanoid avatar, so other animators use the
            // fallback.
            if (animator != null && animator.isHuman)
            {
                var chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                if (chest != null) return chest;
            }
            // The root is taken to be at the feet, so 1.1 units up is about chest height.
            offset = Vector3.up * 1.1f;
            return brain.transform;
        }

        // -- The Zombies mod -------------------------------------------------
        // Its living heads are read through reflection when the mod is loaded.
        // Looked up once and never retried.
        private static bool lookedForZombies;
        private static System.Reflection.MethodInfo livingHeads;

        public static List<Transform> Zombies()
        {
            if (!lookedForZombies)
            {
                // Set before the search so a missing mod costs one assembly scan, not one per
                // call.
                lookedForZombies = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType("ValvaRel.Zombies.ZombieManager", false);
                    var m = t != null ? t.GetMethod("LivingHeads",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) : null;
                    if (m == null) continue;
                    livingHeads = m;
                    MelonLogger.Msg("Doppel: found the Zombies mod");
                    break;
                }
            }
            if (livingHeads == null) return new List<Transform>();
            // A return value of another type or null gives an empty list, the same as a throw.
            try { return livingHeads.Invoke(null, null) as List<Transform> ?? new List<Transform>(); }
            catch (Exception) { return new List<Transform>(); }
        }
    }
}
