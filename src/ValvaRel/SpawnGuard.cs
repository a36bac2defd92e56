using System;
using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace ValvaRel;

/// <summary>
/// The mod's spawnables are built on the game's baseball. As one of them spawns, the
/// baseball's own look is hidden so it does not show before the thing is built, and the
/// spawn is queued to be built.
/// </summary>
public static class SpawnGuard
{
    /// <summary>
    /// Patches whichever of the two Poolee spawn methods this game has; both are tried, and a
    /// failure for one is only logged.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        int put = 0;
        foreach (string name in new[] { "OnSpawnEvent", "OnSpawn" })
        {
            try
            {
                var spawned = AccessTools.DeclaredMethod(typeof(Poolee), name, Type.EmptyTypes);
                if (spawned == null) continue;

                harmony.Patch(spawned,
                    postfix: new HarmonyMethod(typeof(SpawnGuard), nameof(Spawned)));

                put++;
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Spawn guard: Poolee.{name} could not be patched: {e.Message}");
            }
        }

        if (put > 0)
            MelonLogger.Msg("Spawn guard: the mod's spawnables are hidden as they appear");
        else
            MelonLogger.Warning("Spawn guard: not in place; a baseball may show for a moment " +
                                "when one of the mod's things is spawned");
    }

    /// <summary>
    /// Postfix on the spawn; it never throws into the game, and errors are only logged.
    /// </summary>
    private static void Spawned(Poolee __instance)
    {
        try
        {
            if (__instance == null) return;
            var crate = __instance.SpawnableCrate;
            // Only spawns whose crate barcode has a builder are touched.
            if (crate == null || crate.Barcode == null || !Spawnables.IsOurs(crate.Barcode.ID)) return;

            // Things from the loaded pallet hide their preview model.
            if (Spawnables.IsReal(crate.Barcode.ID))
            {
                var preview = __instance.transform.Find("RudyPreview");
                if (preview != null)
                {
                    foreach (var renderer in preview.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer != null)
                            renderer.enabled = false;
                    }
                }
            }

            // Things built on the baseball hide every renderer but the mod's own pieces.
            else
            {
                foreach (var renderer in __instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && !Ours(renderer.transform, __instance.transform))
                        renderer.forceRenderingOff = true;
                }
            }

            // Bodies that hold none of the mod's pieces are looked at again once the spawn settles.
            foreach (var body in __instance.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body != null && !Built(body))
                    Spawnables.Forget(body);
            }

            Spawnables.Queue(__instance);
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"Spawn guard: {e.Message}");
        }
    }

    /// <summary>
    /// True when a transform or a parent below root is named with the mod's piece prefix.
    /// </summary>
    private static bool Ours(Transform at, Transform root)
    {
        for (var t = at; t != null && t != root; t = t.parent)
        {
            if (t.name.StartsWith("ValneLio", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A body that directly holds one of the mod's pieces.
    /// </summary>
    private static bool Built(Rigidbody body)
    {
        var t = body.transform;
        for (int i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            if (child != null && child.name.StartsWith("ValneLio", StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
