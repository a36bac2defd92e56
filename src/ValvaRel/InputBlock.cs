/*
 * Harmony prefixes stop the player's stick movement and turning while the public flags are set.
 * Blocked stops both movement and turning, and TurnBlocked stops only turning. Apply patches each
 * method on its own, so one that fails is logged and skipped while the others still apply.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel;

public static class InputBlock
{
    public static bool Blocked;
    public static bool TurnBlocked;

    public static void Apply(HarmonyLib.Harmony harmony)
    {
        // Prefix names are resolved by reflection on InputBlock, so renaming a prefix method makes
        // its patch fail at runtime.
        Patch(harmony, typeof(RemapRig), "ApplyMovement", "MovePrefix");
        Patch(harmony, typeof(OpenControllerRig), "SnapRotate", "SkipPrefix");
        Patch(harmony, typeof(OpenControllerRig), "SmoothRotate", "SkipPrefix");
        Patch(harmony, typeof(OpenControllerRig), "ProcessSecondaryThumbstick", "AxisPrefix");
    }

    private static void Patch(HarmonyLib.Harmony harmony, Type type, string method, string prefix)
    {
        try
        {
            harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(InputBlock), prefix));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Stick blocking unavailable for " + method + ": " + ex.Message);
        }
    }

    private static void MovePrefix(ref Vector2 axis, ref bool inputPressed)
    {
        if (!Blocked) return;
        // Zeroing the ref arguments makes the original method run with no movement instead of
        // being skipped.
        axis = Vector2.zero;
        inputPressed = false;
    }

    private static void AxisPrefix(ref Vector2 axis)
    {
        if (Blocked || TurnBlocked) axis = Vector2.zero;
    }

    /// <summary>
    /// A false return from a Harmony prefix skips the original, so neither snap nor smooth rotation
    /// runs while either flag is set.
    /// </summary>
    private static bool SkipPrefix() => !Blocked && !TurnBlocked;
}
