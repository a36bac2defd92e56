// Stand-in for the render pipeline's default material: the one Unity gives every primitive's renderer.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ??= new Material(new Shader { name = "Universal Render Pipeline/Lit" }) { name = "Lit" };
    }
}
