// Stand-in for the rest of UnityEngine that the code touches (CoreModule, AnimationModule,
// AudioModule, UI, SceneManagement, Rendering): time, scenes, assets, renderers, cameras, UI.
// Plain data holders; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        public static float time { get; private set; }
        /// <summary>
        /// Each frame lasts fixedDeltaTime and timeScale is ignored; Unity's deltaTime is the
        /// measured frame time scaled by timeScale.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Advances only in Step, unlike Unity's, which is wall-clock time and runs on between
        /// frames.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float unscaledTime => time;
        /// <summary>One frame of the stand-in game's frame loop.</summary>
        public static void Step() { frameCount++; time += fixedDeltaTime; }
    }

    public static partial class Application
    {
        /// <summary>
        /// USERDATA_DIR, or the working directory when that is unset or empty, plus "persistent";
        /// Unity uses a per-platform folder named for the company and product.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.Combine(
            Environment.GetEnvironmentVariable("USERDATA_DIR") is string d && d.Length > 0 ? d : Environment.CurrentDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(Environment.CurrentDirectory, "StreamingAssets");
        public static bool isPlaying => true;
    }

    public static partial class Debug
    {
        public static void Log(object m) { Console.WriteLine(m); }
        public static void LogWarning(object m) { Console.WriteLine(m); }
        public static void LogError(object m) { Console.WriteLine(m); }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => o).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.live.Where(o => o && t.IsInstanceOfType(o)).ToArray();
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        /// <summary>The properties the shader has (a material of it has these, and what is set on it).</summary>
        public List<string> properties { get; set; } = new List<string>();
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        public static float GetGlobalFloat(string n) => globals.TryGetValue(n, out float v) ? v : 0f;
        public static void SetGlobalFloat(string n, float v) { globals[n] = v; }
        public static int PropertyToID(string n) => n.GetHashCode();
    }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public partial class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mips) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Always clamps to the edge and ignores wrapMode; Unity repeats out-of-range coordinates
        /// when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) { Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length)); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Does nothing; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool mips, bool noLonger) { }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue;
            floats = new Dictionary<string, float>(m.floats); colors = new Dictionary<string, Color>(m.colors);
            textures = new Dictionary<string, Texture>(m.textures); keywords = new HashSet<string>(m.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Unity asks the shader only; here any float, colour or texture set on the material also
        /// counts.
        /// </summary>
        public bool HasProperty(string n) => shader != null && shader.properties.Contains(n)
            || floats.ContainsKey(n) || colors.ContainsKey(n) || textures.ContainsKey(n);
        public void SetFloat(string n, float v) { floats[n] = v; }
        public float GetFloat(string n) => floats.TryGetValue(n, out float v) ? v : 0f;
        public void SetInt(string n, int v) { floats[n] = v; }
        public void SetColor(string n, Color c) { colors[n] = c; }
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
        public void SetTexture(string n, Texture t) { textures[n] = t; }
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture t) ? t : null;
        public void EnableKeyword(string k) { keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string k, string v) { tags[k] = v; }
        /// <summary>
        /// search is ignored and only tags set through SetOverrideTag are found; Unity also reads
        /// the shader's own tags.
        /// </summary>
        public string GetTag(string k, bool search) => tags.TryGetValue(k, out string v) ? v : "";
    }

    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => verts; set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public bool isReadable => true;
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetTriangles(List<int> t, int sub) { triangles = t.ToArray(); }
        public void SetTriangles(int[] t, int sub) { triangles = t; }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        public void SetUVs(int ch, List<Vector2> u) { uv = u.ToArray(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void Clear() { verts = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; bounds = new Bounds(); }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Gives the shared mesh itself; Unity's mesh getter gives the filter its own copy on first
        /// use.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        /// <summary>
        /// Both material and materials hand back the shared ones; Unity copies them for this
        /// renderer on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => mats; set => mats = value ?? new Material[0]; }
        public Material[] materials { get => mats; set => mats = value ?? new Material[0]; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh ?? (this as SkinnedMeshRenderer)?.sharedMesh;
                Bounds lb = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
        public Vector3 GetPosition(int i) => points[i];
        /// <summary>
        /// Also sets positionCount to the array's length; Unity leaves the count as it was.
        /// </summary>
        public void SetPositions(Vector3[] p) { points = (Vector3[])p.Clone(); }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera of any tag; Unity's needs the MainCamera tag.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public float fieldOfView { get; set; } = 90f;
        public int cullingMask { get; set; } = -1;
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The size is sizeDelta alone, which is Unity's size only while anchorMin equals
        /// anchorMax; sizeDelta 100 by 50 with pivot (0.5, 0.5) gives (-50, -25, 100, 50).
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
    }

    public partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : samples / (float)frequency;
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency, data = new float[samples * channels] };
        /// <summary>
        /// offset indexes the interleaved array; Unity counts it in sample frames, so its offset 10
        /// with 2 channels is index 20 here.
        /// </summary>
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
        public bool GetData(float[] d, int offset) { Array.Copy(data, offset, d, 0, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying holds until Stop; Unity clears it when a clip that does not loop ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float v) { }
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18, UpperChest = 54 }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones b) => bones.TryGetValue(b, out Transform t) ? t : null;
        /// <summary>The stand-in's own way to name a bone (the engine reads it from the avatar asset).</summary>
        public void SetBone(HumanBodyBones b, Transform t) { bones[b] = t; }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
        public bool isLoaded => name != null;
    }
    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "Stand-in level", buildIndex = 0 };
        public static Scene GetActiveScene() => active;
        /// <summary>The stand-in game's level change: destroys what the old level held.</summary>
        public static void LoadStandIn(string name)
        {
            foreach (GameObject g in Object.FindObjectsOfType<GameObject>(true))
                if (g && g.transform.parent == null && !g.kept) Object.DestroyImmediate(g);
            active = new Scene { name = name, buildIndex = active.buildIndex + 1 };
        }
    }
}

namespace UnityEngine.UI
{
    public partial class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }
    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class ScrollRect : Behaviour
    {
        public Vector2 velocity { get; set; }
        public RectTransform content { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
    public static partial class LayoutRebuilder
    {
        public static int rebuilt;
        /// <summary>
        /// Lays nothing out; it only counts calls.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform t) { rebuilt++; }
    }
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
    }
}

namespace UnityEngine
{
    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
