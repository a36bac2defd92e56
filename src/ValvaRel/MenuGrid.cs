/*
 * Turns BoneMenu's vertical element list into a three-column grid through Harmony patches on
 * GUIMenu. After each DrawElements, MakeGrid reads the private vertical layout group, measures its
 * tallest active child, and replaces the group with a GridLayoutGroup that keeps the same padding
 * and spacing. DrawPostfix then fits the cell width to the content width and sets the texts to
 * auto-size. Once a grid exists, the SetLayout and scroll prefixes replace the originals. The
 * static fields grid, cellHeight and fitted carry this state between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using HarmonyLib;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ValvaRel;

public static class MenuGrid
{
    /// <summary>
    /// Scroll also uses this count to turn an element count into rows.
    /// </summary>
    public const int Columns = 3;
    private const float ColumnGap = 16f;

    private static bool patched;
    private static GridLayoutGroup? grid;
    private static FieldInfo? columnField;
    private static FieldInfo? scrollField;
    /// <summary>
    /// -1 means not measured yet; cell size is only set once this is positive.
    /// </summary>
    private static float cellHeight = -1f;
    /// <summary>
    /// Native pointers of texts already set to auto-size, so each text is set up once per grid.
    /// </summary>
    private static readonly HashSet<nint> fitted = new();

    public static void Apply(HarmonyLib.Harmony harmony)
    {
        // Keeps the methods from being patched twice.
        if (patched) return;
        patched = true;
        try
        {
            columnField = AccessTools.Field(typeof(GUIMenu), "_verticalLayoutGroup");
            scrollField = AccessTools.Field(typeof(GUIMenu), "_scrollRect");
            harmony.Patch(AccessTools.Method(typeof(GUIMenu), "SetLayout"),
                prefix: new HarmonyMethod(typeof(MenuGrid), "LayoutPrefix"));
            harmony.Patch(AccessTools.Method(typeof(GUIMenu), "DrawElements"),
                postfix: new HarmonyMethod(typeof(MenuGrid), "DrawPostfix"));
            harmony.Patch(AccessTools.Method(typeof(GUIMenu), "ScrollUp"),
                prefix: new HarmonyMethod(typeof(MenuGrid), "ScrollUpPrefix"));
            harmony.Patch(AccessTools.Method(typeof(GUIMenu), "ScrollDown"),
                prefix: new HarmonyMethod(typeof(MenuGrid), "ScrollDownPrefix"));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Menu grid could not be set up: " + ex.Message);
        }
    }

    private static bool LayoutPrefix(Page page)
    {
        // Until a grid exists, the original SetLayout runs. After that it is skipped, and only the
        // grid's vertical spacing follows the page.
        if (grid == null || page == null) return true;
        grid.spacing = new Vector2(ColumnGap, page.ElementSpacing);
        return false;
    }

    private static void DrawPostfix(GUIMenu __instance)
    {
        try
        {
            MakeGrid(__instance);
            if (grid == null) return;
            RectTransform content = grid.GetComponent<RectTransform>();

            float viewWidth = content.rect.width - grid.padding.left - grid.padding.right;
            // Skips resizing while the content has no usable width, for example before its first
            // layout pass.
            if (viewWidth > 10f && cellHeight > 0f)
            {
                // Example: viewWidth 500 gives (500 - 16 * 2) / 3 = 156 per cell.
                grid.cellSize = new Vector2((viewWidth - ColumnGap * (Columns - 1)) / Columns, cellHeight);
            }

            foreach (TextMeshProUGUI text in content.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (text == null || !fitted.Add(text.Pointer)) continue;
                // The current size becomes the maximum and the minimum is 8, or the current size
                // if smaller, so text only shrinks to fit a cell.
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = Mathf.Min(8f, text.fontSize);
                text.enableAutoSizing = true;
            }

            // Rebuilds now so the new cell size and text settings apply this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Menu grid: " + ex.Message);
        }
    }

    private static void MakeGrid(GUIMenu menu)
    {
        VerticalLayoutGroup? column = columnField?.GetValue(menu) as VerticalLayoutGroup;
        // Once the group below has been destroyed, Unity's null comparison makes this return, so
        // each vertical group is converted once.
        if (column == null) return;
        GameObject content = column.gameObject;
        RectOffset? padding = column.padding;
        int left = padding != null ? padding.left : 0;
        int right = padding != null ? padding.right : 0;
        int top = padding != null ? padding.top : 0;
        int bottom = padding != null ? padding.bottom : 0;

        float spacing = column.spacing;
        float tallest = 0f;
        for (int i = 0; i < content.transform.childCount; i++)
        {
            RectTransform? child = content.transform.GetChild(i).TryCast<RectTransform>();
            if (child == null || !child.gameObject.activeSelf) continue;
            // Takes the larger of the laid-out and preferred heights, so children not yet laid out
            // still count.
            tallest = Mathf.Max(tallest, Mathf.Max(child.rect.height, LayoutUtility.GetPreferredHeight(child)));
        }
        // Falls back to the last measured height, or to 50 before any measurement.
        cellHeight = tallest > 1f ? tallest : (cellHeight > 0f ? cellHeight : 50f);

        // Destroyed immediately rather than at frame end, so the grid can be added to the same
        // object in this call.
        UnityEngine.Object.DestroyImmediate(column);
        grid = content.AddComponent<GridLayoutGroup>();
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = Columns;
        // Fills rows left to right, so the elements read across and then down.
        grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
        grid.childAlignment = TextAnchor.UpperCenter;
        grid.padding = new RectOffset(left, right, top, bottom);
        grid.spacing = new Vector2(ColumnGap, spacing);
        // A new grid may hold new texts, so fitting starts over.
        fitted.Clear();
        MelonLogger.Msg("Menu grid: " + Columns + " to a row, rows " + cellHeight.ToString("0") + " tall, " + spacing.ToString("0") + " apart");
    }

    private static bool Scroll(GUIMenu menu, float way)
    {
        // Before the grid exists, the original scroll runs unchanged.
        if (grid == null) return true;
        ScrollRect? scroll = scrollField?.GetValue(menu) as ScrollRect;
        Page? page = Menu.CurrentPage;
        // Still skips the original when the scroll rect or page is missing.
        if (scroll == null || page == null) return false;

        // Example: 7 elements give ceil(7 / 3) = 3 rows.
        int rows = Mathf.CeilToInt(page.ElementCount / (float)Columns);
        // One press sets the velocity to half the content height. With a 50 cell, 10 spacing and 3
        // rows, that is 90, negative for up.
        scroll.velocity = Vector2.up * way * ((grid.cellSize.y + grid.spacing.y) * rows) / 2f;
        return false;
    }

    private static bool ScrollUpPrefix(GUIMenu __instance) => Scroll(__instance, -1f);

    private static bool ScrollDownPrefix(GUIMenu __instance) => Scroll(__instance, 1f);
}
