// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour. A real hierarchy: parent and children, local and world
// poses, components, active state, deferred Destroy, Instantiate copying a whole hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every Object joins a shared live list when constructed. Destroy queues it until
    /// FlushDestroyed, and Kill tears a GameObject down with its children and components.
    /// Instantiate copies a whole hierarchy by memberwise clone, then Remap points the copied
    /// components' fields at the copies of any source objects they named. Parent, child and pose
    /// state lives on Transform, and world values are derived from the parent chain on each read.
    /// HideFlags here has fewer members than Unity's, but those it has keep Unity's values.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public partial class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> live = new List<Object>();
        static readonly List<Object> doomed = new List<Object>();
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public Object() { live.Add(this); }
        public int GetInstanceID() => (int)id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => id.GetHashCode();

        public static void Destroy(Object o) { if (o is object && !o.destroyed && !doomed.Contains(o)) doomed.Add(o); }
        /// <summary>
        /// The delay t is ignored, so the object is queued for the same frame-end flush, unlike
        /// Unity, which destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) { Destroy(o); }
        public static void DestroyImmediate(Object o) { if (o is object) o.Kill(); }
        /// <summary>
        /// allowAssets is ignored here, whereas in Unity it must be true to destroy an asset.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) { DestroyImmediate(o); }
        /// <summary>Runs the destroys asked for this frame (the engine does it at the frame's end).</summary>
        public static void FlushDestroyed()
        {
            while (doomed.Count > 0)
            {
                Object o = doomed[0]; doomed.RemoveAt(0);
                o.Kill();
            }
        }
        internal virtual void Kill() { destroyed = true; live.Remove(this); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            live.OfType<T>().Where(o => !o.destroyed && (includeInactive || Active(o))).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        static bool Active(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, Vector3.zero, Quaternion.identity);
        /// <summary>
        /// worldStays is ignored, so the copy always keeps its local pose under the parent, whereas
        /// Unity, given true, keeps the original's world position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => (T)Copy(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Copy(original, null, true, pos, rot);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => (T)Copy(original, parent, true, pos, rot);

        static Object Copy(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                Object flat = (Object)original.MemberwiseCloneObject();
                flat.Reborn();
                return flat;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(srcRoot, map);
            foreach (var kv in map.ToList()) if (kv.Value is Component c) Remap(c, map);
            Transform t = copy.transform;
            Vector3 keepPos = placed ? pos : srcRoot.transform.position;
            Quaternion keepRot = placed ? rot : srcRoot.transform.rotation;
            t.parentT = null;
            if (parent != null) t.SetParent(parent, false);
            if (placed || parent == null) t.SetPositionAndRotation(keepPos, keepRot);
            copy.name = srcRoot.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Behaviour b) b.Awoken();
            return map[original];
        }
        object MemberwiseCloneObject() => MemberwiseClone();
        void Reborn() { destroyed = false; id = Il2CppObjectBase_NewId(); live.Add(this); }
        static long Il2CppObjectBase_NewId() => new Il2CppObjectBase().Pointer.ToInt64();

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = (GameObject)src.MemberwiseCloneObject();
            g.Reborn();
            map[src] = g;
            g.comps = new List<Component>();
            g.kept = false;
            foreach (Component c in src.comps)
            {
                var cc = (Component)c.MemberwiseCloneObject();
                cc.Reborn();
                cc.go = g;
                g.comps.Add(cc);
                map[c] = cc;
            }
            Transform t = g.transform;
            t.kids = new List<Transform>();
            foreach (Transform kid in src.transform.kids)
            {
                GameObject kc = CopyTree(kid.gameObject, map);
                kc.transform.parentT = t;
                t.kids.Add(kc.transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (fieldsOf.TryGetValue(t, out var f)) return f;
            var all = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Il2CppObjectBase); k = k.BaseType)
                all.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldsOf[t] = all.ToArray();
        }
        // Points the copy's references into the copied hierarchy, as the engine does.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
            {
                if (f.Name == nameof(Component.go) || f.Name == nameof(Transform.parentT) || f.Name == nameof(Transform.kids)) continue;
                object v = f.GetValue(c);
                object n = RemapValue(v, map);
                if (!ReferenceEquals(n, v)) f.SetValue(c, n);
            }
        }
        static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when !a.GetType().GetElementType().IsValueType:
                {
                    Array n = (Array)a.Clone();
                    for (int i = 0; i < n.Length; i++) n.SetValue(RemapValue(n.GetValue(i), map), i);
                    return n;
                }
                case IList l when v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]):
                {
                    var n = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) n.Add(RemapValue(e, map));
                    return n;
                }
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>))
            {
                FieldInfo items = t.BaseType.GetField("items", BindingFlags.Instance | BindingFlags.NonPublic);
                return Activator.CreateInstance(t, RemapValue(items.GetValue(v), map));
            }
            return v;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => go.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => go.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool inactive) => go.GetComponentInParent<T>(inactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool inactive) => go.GetComponentsInParent<T>(inactive);
        public bool CompareTag(string t) => go.CompareTag(t);
        internal override void Kill()
        {
            if (destroyed) return;
            base.Kill();
            go?.comps.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void Awoken() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal List<Component> comps = new List<Component>();
        internal bool kept;
        bool activeSelfValue = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { go = this };
            comps.Add(t);
        }
        public GameObject(string name, params Type[] types) : this(name) { foreach (Type t in types) AddComponent(t); }
        public Transform transform => comps.Count > 0 ? comps[0] as Transform : null;
        public GameObject gameObject => this;
        /// <summary>
        /// This is always the active scene, unlike Unity, which gives the scene the object belongs
        /// to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentT)
                    if (!t.gameObject.activeSelfValue) return false;
                return !destroyed;
            }
        }
        public void SetActive(bool on) { activeSelfValue = on; }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            comps.Add(c);
            (c as Behaviour)?.Awoken();
            return c;
        }
        public T GetComponent<T>() { foreach (Component c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type t) { foreach (Component c in comps) if (t.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            var all = new List<T>();
            Walk(transform, inactive, all);
            return all.ToArray();
        }
        static void Walk<T>(Transform t, bool inactive, List<T> all)
        {
            if (!inactive && !t.gameObject.activeSelfValue) return;
            all.AddRange(t.gameObject.comps.OfType<T>());
            foreach (Transform k in t.kids.ToArray()) Walk(k, inactive, all);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool inactive) => GetComponentsInParent<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool inactive)
        {
            var all = new List<T>();
            for (Transform t = transform; t != null; t = t.parentT)
                if (inactive || t.gameObject.activeInHierarchy) all.AddRange(t.gameObject.comps.OfType<T>());
            return all.ToArray();
        }

        /// <summary>
        /// Matches by name alone, whereas Unity also accepts a path with slashes to search down a
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else g.AddComponent<BoxCollider>();
            return g;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            destroyed = true;
            Transform t = transform;
            foreach (Transform k in t.kids.ToArray()) k.gameObject.Kill();
            foreach (Component c in comps.ToArray()) c.Kill();
            t.parentT?.kids.Remove(t);
            live.Remove(this);
        }
    }

    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> kids = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.kids.IndexOf(this);
        public void SetAsLastSibling() { if (parentT != null) { parentT.kids.Remove(this); parentT.kids.Add(this); } }
        public void SetAsFirstSibling() { if (parentT != null) { parentT.kids.Remove(this); parentT.kids.Insert(0, this); } }
        public void SetSiblingIndex(int i) { if (parentT != null) { parentT.kids.Remove(this); parentT.kids.Insert(Math.Clamp(i, 0, parentT.kids.Count), this); } }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scl = lossyScale;
            parentT?.kids.Remove(this);
            parentT = p;
            p?.kids.Add(this);
            if (worldStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
            }
        }
        public void DetachChildren() { foreach (Transform k in kids.ToArray()) k.SetParent(null, true); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.kids.FirstOrDefault(k => k.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localRotation = r; localPosition = p; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * v;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public void LookAt(Vector3 p) { if ((p - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(p - position); }
        public void LookAt(Transform t) { LookAt(t.position); }
        public void Rotate(Vector3 euler) { localRotation = localRot * Quaternion.Euler(euler); }
        public void Rotate(Vector3 axis, float angle) { localRotation = localRot * Quaternion.AngleAxis(angle, axis); }
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) Rotate(axis, angle);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void Translate(Vector3 d) { position += rotation * d; }
        public void Translate(Vector3 d, Space space) { position += space == Space.Self ? rotation * d : d; }
        static float Div(float a, float b) => MathF.Abs(b) < 1e-8f ? 0f : a / b;

        internal override void Kill()
        {
            if (destroyed) return;
            if (gameObject != null && !gameObject.destroyed) { gameObject.Kill(); return; }
            parentT?.kids.Remove(this);
            base.Kill();
        }
    }
}
