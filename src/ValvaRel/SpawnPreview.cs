using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace ValvaRel.Tools;

/// <summary>
/// The look of the things made on the baseball. Their crates come with the baseball's preview: a
/// thing that gave a mesh for its Spawn card shows that mesh there instead, and a built thing that
/// shows nothing of its own is drawn in it.
/// </summary>
public static class SpawnPreview
{
    /// <summary>
    /// Barcode to the thing's preview mesh; null for a thing that keeps its crate's own.
    /// </summary>
    private static readonly Dictionary<string, Mesh> meshes = new();

    public static void Register(SpawnableCrate crate, Mesh mesh)
    {
        // Kept from being unloaded, like the crate it belongs to.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        crate.PreviewMesh = new MarrowAsset(mesh);
        meshes[crate.Barcode.ID] = mesh;
    }

    public static void RegisterKept(SpawnableCrate crate) => meshes[crate.Barcode.ID] = null;

    /// <summary>
    /// A spawned thing has been built. If nothing on it can be seen, the baseball's look being
    /// hidden, it is drawn in its preview mesh, once: a pooled thing built again keeps that piece.
    /// </summary>
    public static void Built(string barcode, GameObject gameObject)
    {
        if (gameObject == null || barcode == null || !meshes.TryGetValue(barcode, out var mesh) || mesh == null)
            return;

        Material material = null;
        foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy)
                return;
            if (material == null) material = renderer.sharedMaterial;
        }

        var piece = PropShell.MakeMesh(gameObject.transform, Vector3.zero, mesh,
            material != null ? material : PropShell.LevelTemplate(), gameObject.layer);
        piece.name = "ValneLioPreview";
    }
}
