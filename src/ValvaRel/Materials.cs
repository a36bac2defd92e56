/*
 * Builds an unlit, alpha-blended material for a texture by trying a fixed list of shaders in order
 * of preference. The first call caches every loaded shader by name, and Shader.Find covers names
 * missing from the cache. Transparent sets texture and white tint on whichever property names the
 * shader has. For Universal Render Pipeline shaders it also switches the surface to transparent
 * alpha blending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel;

public static class Materials
{
    private static readonly Dictionary<string, Shader> shaders = new();

    public static Material? Unlit(Texture texture, int queue)
    {
        // The cache fills only while empty, so if no shaders were loaded at the first call, the
        // next call scans again.
        if (shaders.Count == 0)
        {
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                // For duplicate shader names, the first one found is kept.
                if (shader != null && !shaders.ContainsKey(shader.name)) shaders[shader.name] = shader;
            }
        }

        // The order sets preference: the first shader that resolves is used, and the later names
        // are never tried.
        foreach (string name in new[]
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
            "Universal Render Pipeline/Particles/Unlit",
            "Universal Render Pipeline/Unlit"
        })
        {
            if (!shaders.TryGetValue(name, out Shader? shader)) shader = Shader.Find(name);
            if (shader == null) continue;
            Material material = Transparent(shader, texture);
            // This runs after Transparent, so the caller's queue replaces the 3000 set there for
            // URP shaders.
            material.renderQueue = queue;
            return material;
        }

        // Null when none of the four shaders can be found, so callers must check the result.
        return null;
    }

    public static Material Transparent(Shader shader, Texture texture)
    {
        Material material = new(shader);
        foreach (string name in new[] { "_BaseMap", "_MainTex" })
        {
            if (material.HasProperty(name)) material.SetTexture(name, texture);
        }

        foreach (string name in new[] { "_BaseColor", "_Color" })
        {
            if (material.HasProperty(name)) material.SetColor(name, Color.white);
        }

        // Only URP shaders get these blend settings; other shaders keep their own blending.
        if (shader.name.StartsWith("Universal Render Pipeline", StringComparison.Ordinal))
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetOverrideTag("RenderType", "Transparent");
            // 3000 is Unity's Transparent render queue.
            material.renderQueue = 3000;
        }

        return material;
    }
}
