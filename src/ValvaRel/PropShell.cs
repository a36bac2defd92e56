using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace ValvaRel;

/// <summary>
/// A level-scale copy of a prop, held together by the prop's own rigidbody.
/// The prop's renderers are hidden and its colliders shrunk or disabled; pieces are built under `parts`, which follows
/// the body. Restoring puts the prop back as it was.
/// </summary>
public class PropShell
{
    /// <summary>
    /// The rigidbody that holds the shell together; Restore resets its scale, mass, centre of mass
    /// and inertia.
    /// </summary>
    public readonly Rigidbody body;
    public readonly Transform parts;
    public readonly Material template;
    public readonly int layer;

    private readonly Vector3 originalScale;
    private readonly float originalMass;
    private readonly List<Renderer> hiddenRenderers = new();
    /// <summary>
    /// Parallel to shrunkRadii: index i of one matches index i of the other, so both must always be
    /// added to together.
    /// </summary>
    private readonly List<SphereCollider> shrunkColliders = new();
    private readonly List<float> shrunkRadii = new();
    private readonly List<Collider> disabledColliders = new();
    private bool gripped;
    /// <summary>
    /// Set once in the constructor; a real prop is not rescaled, and its parts holder gets no
    /// compensating scale.
    /// </summary>
    public readonly bool real;

    /// <summary>
    /// True if `prop` carries a Rudy preview.
    /// </summary>
    public static bool IsReal(GameObject prop) => prop != null
        && prop.transform.Find("RudyPreview") != null;

    /// <summary>
    /// If `OwnBodies` is on and `prop` belongs to a pool, replaces it with a small body of our own at the same pose
    /// and despawns the pooled one. Both references are rewritten in place.
    /// </summary>
    public static void TakeOwnBody(ref GameObject prop, ref Rigidbody body)
    {
        // Any missing input leaves both references untouched, so callers can always use them
        // afterwards.
        if (!OwnBodies || prop == null || body == null)
        {
            return;
        }

        var poolee = prop.GetComponent<Poolee>();
        if (poolee == null)
        {
            // The pooled root may sit above the prop object, so the body's parents are searched as
            // well.
            poolee = body.GetComponentInParent<Poolee>();
        }
        if (poolee == null)
        {
            return;
        }

        // The ValneLio prefix keeps this object out of LevelTemplate's search and its grips out of
        // HideBallGrip.
        var shell = new GameObject("ValneLioItem");
        shell.layer = 10;
        shell.transform.SetPositionAndRotation(body.position, body.rotation);
        // A tiny sphere gives the new body a collider, so it has mass properties before any pieces
        // are built.
        shell.AddComponent<SphereCollider>().radius = 0.02f;
        var rigid = shell.AddComponent<Rigidbody>();
        rigid.mass = 1f;
        rigid.angularDrag = 0.5f;

        // The body is forgotten before the despawn, while the reference still points at the pooled
        // object.
        Spawnables.Forget(body);
        poolee.Despawn();

        prop = shell;
        body = rigid;
    }

    /// <summary>
    /// The object a rigidbody belongs to - the pooled game object it was spawned as, or the body's own object.
    /// </summary>
    public static GameObject Owner(Rigidbody body)
    {
        if (body == null)
        {
            return null;
        }
        var poolee = body.GetComponentInParent<Poolee>();
        return poolee != null ? poolee.gameObject : body.gameObject;
    }

    /// <summary>
    /// Gets rid of `owner`. A pooled object is despawned, and only while it is still active; anything else is destroyed.
    /// </summary>
    public static void Discard(GameObject owner)
    {
        if (owner == null)
        {
            return;
        }
        var poolee = owner.GetComponent<Poolee>();
        if (poolee != null)
        {
            // Despawning an inactive poolee is skipped, so an object already returned to its pool
            // is not despawned twice.
            if (owner.activeInHierarchy)
            {
                poolee.Despawn();
            }
        }
        else
        {
            Object.Destroy(owner);
        }
    }

    /// <summary>
    /// Whether `TakeOwnBody` swaps a pooled prop for a body of our own.
    /// </summary>
    public static bool OwnBodies = false;

    /// <summary>
    /// Whether `RecalculateMass` adds the game's grips to the shell.
    /// </summary>
    public bool SurfaceGrips = true;

    /// <summary>
    /// `scale` multiplies the body's local scale for ordinary props only; `mass` replaces the
    /// body's mass in both cases, and `name` names the parts holder.
    /// </summary>
    public PropShell(GameObject prop, Rigidbody body, float scale, float mass, string name)
    {
        this.body = body;
        var root = body.transform;

        real = IsReal(prop);

        if (real)
        {
            var preview = prop.transform.Find("RudyPreview");
            foreach (var renderer in preview.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null)
                {
                    continue;
                }
                // The first renderer with a material supplies the template, even if it was already
                // hidden.
                if (template == null && renderer.sharedMaterial != null)
                {
                    template = renderer.sharedMaterial;
                }
                // Only renderers that were on are recorded, so Restore never turns on one that was
                // off before.
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    hiddenRenderers.Add(renderer);
                }
            }

            var solid = prop.transform.Find("RudyCore");
            // Built pieces take the core's layer so they collide like the prop's own solid part.
            layer = solid != null ? solid.gameObject.layer : body.gameObject.layer;
            if (solid != null)
            {
                foreach (var collider in solid.GetComponents<Collider>())
                {
                    if (collider != null && collider.enabled)
                    {
                        collider.enabled = false;
                        disabledColliders.Add(collider);
                    }
                }
            }

            if (template == null)
            {
                template = LevelTemplate();
            }
            if (template != null)
            {
                // Copied before MakeSolid so the preview's shared material, or the cached level
                // template, is not altered.
                template = new Material(template);
                MakeSolid(template);
            }

            originalScale = root.localScale;
            originalMass = body.mass;
            body.mass = mass;

            var holder = new GameObject(name);
            holder.layer = layer;
            holder.transform.SetParent(root, false);
            parts = holder.transform;

            // The real branch stops here: the root keeps its scale and the holder keeps unit
            // scale.
            return;
        }

        foreach (var renderer in prop.GetComponentsInChildren<Renderer>())
        {
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }
            if (template == null)
            {
                // Unlike the real branch, this template is used as found, with no copy and no
                // MakeSolid.
                template = renderer.sharedMaterial;
            }
            renderer.enabled = false;
            hiddenRenderers.Add(renderer);
        }
        if (template == null)
        {
            template = LevelTemplate();
        }

        layer = body.gameObject.layer;
        var primary = prop.GetComponentInChildren<Collider>();
        if (primary != null)
        {
            layer = primary.gameObject.layer;
        }

        foreach (var collider in prop.GetComponentsInChildren<Collider>())
        {
            // Triggers are left alone so grip reach and other trigger volumes keep working.
            if (collider == null || collider.isTrigger || !collider.enabled)
            {
                continue;
            }
            var sphere = collider.TryCast<SphereCollider>();
            if (sphere != null)
            {
                shrunkColliders.Add(sphere);
                shrunkRadii.Add(sphere.radius);
                // A sphere is shrunk rather than disabled, so the body keeps a collider; its
                // radius is restored from shrunkRadii.
                sphere.radius = 0.005f;
            }
            else
            {
                collider.enabled = false;
                disabledColliders.Add(collider);
            }
        }

        originalScale = root.localScale;
        originalMass = body.mass;
        // Original scale and mass are saved before they change, as Restore writes them back.
        root.localScale = originalScale * scale;
        body.mass = mass;

        var holderGo = new GameObject(name);
        holderGo.layer = layer;
        // Parented to the scaled body, so its own scale undoes the body's.
        holderGo.transform.SetParent(root, false);
        // Only the X axis is used, so a body scaled unevenly is not fully undone. Example: lossy X
        // 4 gives a holder scale of 0.25. A near-zero scale falls back to 1 to avoid dividing by
        // it.
        var compensate = root.lossyScale.x;
        holderGo.transform.localScale = Vector3.one / (compensate > 0.0001f ? compensate : 1f);
        parts = holderGo.transform;
    }

    /// <summary>
    /// Recomputes the body's centre of mass and inertia from its current colliders, then adds the game's grips
    /// if `SurfaceGrips` is on.
    /// </summary>
    public void RecalculateMass()
    {
        // Reset after the pieces change, so the mass properties follow the new colliders rather
        // than the shrunk ones.
        body.ResetCenterOfMass();
        body.ResetInertiaTensor();
        if (!SurfaceGrips)
        {
            return;
        }
        GameGrips.Add(body, parts);
        // Recorded so Restore clears the grips only when they were added.
        gripped = true;
    }

    /// <summary>
    /// Turns off the trigger colliders of the owner's grips, except those this mod built. `Restore` turns them back on.
    /// </summary>
    public void HideBallGrip()
    {
        var owner = Owner(body);
        if (owner == null)
        {
            return;
        }
        foreach (var grip in owner.GetComponentsInChildren<Grip>(true))
        {
            // The ValneLio prefix marks grips this mod built; their reach stays on.
            if (grip == null || grip.gameObject.name.StartsWith("ValneLio", System.StringComparison.Ordinal))
            {
                continue;
            }
            foreach (var trigger in grip.GetComponents<Collider>())
            {
                if (trigger != null && trigger.isTrigger && trigger.enabled)
                {
                    trigger.enabled = false;
                    // Collected so Restore can turn exactly these triggers back on.
                    hiddenReach.Add(trigger);
                }
            }
        }
    }

    private readonly List<Collider> hiddenReach = new();

    /// <summary>
    /// Detaches every hand holding a grip of the body's interactable host.
    /// </summary>
    public void LetGo()
    {
        try
        {
            // A null body is allowed here; the method then does nothing.
            var host = body != null ? body.GetComponentInParent<InteractableHost>() : null;
            if (host == null)
            {
                return;
            }
            foreach (var grip in host.GetComponentsInChildren<Grip>(true))
            {
                if (grip != null && grip.attachedHands != null && grip.attachedHands.Count > 0)
                {
                    grip.ForceDetach();
                }
            }
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("An item could not be let go of: " + e.Message);
        }
    }

    public void Restore()
    {
        // Grips, handles and spawn records are cleared first, while the body is still intact.
        if (gripped)
        {
            GameGrips.Clear(body);
        }
        gripped = false;
        Handles.Clear(body);
        Spawnables.Forget(body);

        if (parts != null)
        {
            Object.Destroy(parts.gameObject);
        }
        for (var i = 0; i < shrunkColliders.Count; i++)
        {
            if (shrunkColliders[i] != null) shrunkColliders[i].radius = shrunkRadii[i];
        }
        foreach (var collider in disabledColliders)
        {
            if (collider != null) collider.enabled = true;
        }
        foreach (var trigger in hiddenReach)
        {
            if (trigger != null) trigger.enabled = true;
        }
        // Cleared so HideBallGrip can run again on the same shell without adding duplicates.
        hiddenReach.Clear();
        foreach (var renderer in hiddenRenderers)
        {
            if (renderer != null) renderer.enabled = true;
        }
        // Scale and mass go back last, after the original colliders return, so the reset mass
        // properties match them.
        if (body != null)
        {
            body.transform.localScale = originalScale;
            body.mass = originalMass;
            body.ResetCenterOfMass();
            body.ResetInertiaTensor();
        }
    }

    private static Material levelTemplate;

    private static Texture2D matteMap;

    /// <summary>
    /// An opaque copy of a level surface's material, cached until `ForgetLevel`. Prefers SLZ's LitMAS Standard, then
    /// any other lit material with a base map; with no level material around, builds one on the LitMAS Standard shader.
    /// </summary>
    public static Material LevelTemplate()
    {
        if (levelTemplate != null)
        {
            return levelTemplate;
        }

        Material fallback = null,
            preferred = null;
        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            var material = renderer != null ? renderer.sharedMaterial : null;
            if (material == null || material.shader == null)
            {
                continue;
            }
            // Objects under a ValneLio root are skipped, so the mod never samples its own pieces.
            var owner = renderer.transform.root != null ? renderer.transform.root.name : "";
            if (owner.StartsWith("ValneLio", System.StringComparison.Ordinal) || !Solid(material))
            {
                continue;
            }
            var shaderName = material.shader.name;
            if (shaderName == "SLZ/LitMAS/LitMAS Standard")
            {
                preferred = material;
                // An exact shader match ends the search at once; otherwise the first lit,
                // non-unlit material with a base map is kept.
                break;
            }
            var lower = shaderName.ToLowerInvariant();
            if (fallback == null && lower.Contains("lit") && !lower.Contains("unlit") && material.HasProperty("_BaseMap"))
            {
                fallback = material;
            }
        }

        var source = preferred != null ? preferred : fallback;
        if (source == null)
        {
            // With no suitable level material, a bare material is built on the shader if it is
            // loaded.
            foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (shader != null && shader.name == "SLZ/LitMAS/LitMAS Standard")
                {
                    source = new Material(shader);
                    break;
                }
            }
        }
        if (source == null)
        {
            return null;
        }

        // The cache holds a copy, so MakeSolid never changes a material the level uses.
        levelTemplate = new Material(source);
        MakeSolid(levelTemplate);
        return levelTemplate;
    }

    /// <summary>
    /// Drops the cached template, so the next call to `LevelTemplate` searches again.
    /// </summary>
    public static void ForgetLevel() => levelTemplate = null;

    private static bool Solid(Material material)
    {
        // Queues from 2450 up are alpha-tested or transparent, so such materials are refused.
        if (material.renderQueue >= 2450)
        {
            return false;
        }
        // _Surface above 0.5 means transparent, and _ZWrite below 0.5 means no depth writes.
        if (material.HasProperty("_Surface") && material.GetFloat("_Surface") > 0.5f)
        {
            return false;
        }
        if (material.HasProperty("_ZWrite") && material.GetFloat("_ZWrite") < 0.5f)
        {
            return false;
        }
        return true;
    }

    internal static void MakeSolid(Material material)
    {
        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 0f);
        }
        if (material.HasProperty("_ZWrite"))
        {
            material.SetFloat("_ZWrite", 1f);
        }
        if (material.HasProperty("_BlendSrc"))
        {
            // A source factor of 1 and a destination of 0 is plain opaque blending; both property
            // spellings are set.
            material.SetFloat("_BlendSrc", 1f);
        }
        if (material.HasProperty("_BlendDst"))
        {
            material.SetFloat("_BlendDst", 0f);
        }
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetFloat("_SrcBlend", 1f);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetFloat("_DstBlend", 0f);
        }
        if (material.HasProperty("_AlphaClip"))
        {
            material.SetFloat("_AlphaClip", 0f);
        }
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.SetOverrideTag("RenderType", "Opaque");
        // Queue 2000 is the opaque geometry queue, which also passes Solid's check.
        material.renderQueue = 2000;
    }

    /// <summary>
    /// A copy of `template` in `color`, with `albedo` as its diffuse texture and its normal, metallic and detail
    /// maps cleared.
    /// </summary>
    public static Material MakeMaterial(Material template, Color color, Texture2D albedo = null)
    {
        if (template == null)
        {
            return null;
        }

        var material = new Material(template);
        foreach (var name in new[] { "_BaseMap", "_MainTex" })
        {
            if (material.HasProperty(name))
            {
                // A null albedo clears the diffuse texture, leaving only the colour.
                material.SetTexture(name, albedo);
            }
        }
        foreach (var name in new[] { "_BumpMap", "_MetallicGlossMap", "_DetailMap" })
        {
            if (material.HasProperty(name))
            {
                material.SetTexture(name, null);
            }
        }
        SetColor(material, color);
        return material;
    }

    /// <summary>
    /// Like `MakeMaterial`, but rough and non-metallic: a uniform metallic/gloss map and low smoothness.
    /// </summary>
    public static Material MakeMatte(Material template, Color color, Texture2D albedo = null)
    {
        var material = MakeMaterial(template, color, albedo);
        if (material == null)
        {
            return null;
        }

        if (matteMap == null)
        {
            // Linear, with no mipmaps, so the metallic and gloss values are read as stored.
            matteMap = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            // Kept from being unloaded, since the map is shared by every matte material.
            matteMap.hideFlags = HideFlags.DontUnloadUnusedAsset;
            for (var i = 0; i < 4; i++)
            {
                // Red is metallic 0 and alpha is gloss 1; every pixel is the same.
                matteMap.SetPixel(i % 2, i / 2, new Color(0f, 1f, 0.12f, 1f));
            }
            matteMap.Apply();
        }
        if (material.HasProperty("_MetallicGlossMap"))
        {
            material.SetTexture("_MetallicGlossMap", matteMap);
        }
        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", 0f);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.12f);
        }
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", 0.12f);
        }
        return material;
    }

    /// <summary>
    /// Writes `color` to whichever of the base colour properties the material has.
    /// </summary>
    public static void SetColor(Material material, Color color)
    {
        if (material == null)
        {
            return;
        }
        foreach (var name in new[] { "_BaseColor", "_Color" })
        {
            if (material.HasProperty(name))
            {
                material.SetColor(name, color);
            }
        }
    }

    /// <summary>
    /// A visible or hidden box whose cube collider stays on, placed in `parent`'s local space;
    /// `size` becomes its local scale.
    /// </summary>
    public static GameObject MakeBox(Transform parent, Vector3 center, Quaternion rotation, Vector3 size, Material material, int layer, bool visible)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "ValneLioCollider";
        go.layer = layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localRotation = rotation;
        go.transform.localScale = size;
        var rend = go.GetComponent<Renderer>();
        if (rend != null)
        {
            rend.enabled = visible;
            if (material != null)
            {
                rend.sharedMaterial = material;
            }
        }
        return go;
    }

    /// <summary>
    /// A capsule collider under `parent`, placed and rotated relative to it. `direction` 0/1/2 is X/Y/Z, as in
    /// CapsuleCollider.
    /// </summary>
    public static GameObject MakeCapsule(Transform parent, Vector3 center, Quaternion rotation,
        float radius, float height, int direction, int layer)
    {
        var go = new GameObject("ValneLioCollider") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localRotation = rotation;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
        return go;
    }

    /// <summary>
    /// A primitive with its collider removed, drawn in `material` if one is given.
    /// </summary>
    public static GameObject MakeVisual(PrimitiveType type, string name, Material material, int layer)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        go.layer = layer;
        var collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            // Destroy takes effect at the end of the frame, so the collider still exists until
            // then.
            Object.Destroy(collider);
        }
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null && material != null)
        {
            renderer.sharedMaterial = material;
        }
        return go;
    }

    /// <summary>
    /// A mesh drawn in a material of its own under `parent`. It has no collider.
    /// </summary>
    public static GameObject MakeMesh(Transform parent, Vector3 localPosition, Mesh mesh, Material material, int layer)
    {
        var go = new GameObject("ValneLioModel") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        if (material != null)
        {
            renderer.sharedMaterial = material;
        }
        return go;
    }

    /// <summary>
    /// Points and sizes a line between two world points. The line faces along Z, so the Z scale carries the length.
    /// </summary>
    public static void PlaceLine(Transform line, Vector3 from, Vector3 to, float width)
    {
        var delta = to - from;
        var length = delta.magnitude;
        line.position = (from + to) * 0.5f;
        // A zero-length line keeps its previous rotation, as LookRotation needs a direction.
        if (length > 0.0001f)
        {
            line.rotation = Quaternion.LookRotation(delta / length);
        }
        // The Z scale never drops below 0.0001, so the line never collapses to zero scale.
        line.localScale = new Vector3(width, width, Mathf.Max(length, 0.0001f));
    }
}
