// Stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem, UnityEngine.UI, UnityEngine.Rendering).
// Not Unity: a plain scene of GameObjects, components, maths, ray casts, IMGUI recording and a frame step
// (Engine.Step) that the host drives, so the plug-in's own code runs under plain .NET.
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public static class Engine {
    internal static readonly List<GameObject> objects = new();
    static readonly List<(MonoBehaviour owner, IEnumerator routine, float until)> routines = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    internal static int building;
    /// <summary>What was played or shown besides IMGUI (sounds, animations, particles, tracers), in order.</summary>
    public static readonly List<string> Played = new();
    internal static void Record(string text) => Played.Add(text);
    static MethodInfo Message(Type type, string name) {
        if (messages.TryGetValue((type, name), out var m)) return m;
        for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return messages[(type, name)] = m;
    }
    internal static void Send(Component c, string name) {
        if (c is MonoBehaviour b && !b.destroyed) try { Message(b.GetType(), name)?.Invoke(b, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(name + " of " + b.GetType().Name + ": " + e.InnerException); }
    }
    /// <summary>Awake runs once, when a component first becomes active in the hierarchy.</summary>
    internal static void Wake(GameObject go) {
        if (building > 0 || go.destroyed || !go.activeInHierarchy) return;
        foreach (var c in go.components.ToArray()) Wake(c);
        foreach (var child in go.transform.children.ToArray()) Wake(child.gameObject);
    }
    internal static void Wake(Component c) { if (building > 0 || c.awoken || !c.gameObject.activeInHierarchy) return; c.awoken = true; Send(c, "Awake"); }
    static readonly Dictionary<Type, int> orders = new();
    static int Order(MonoBehaviour b) { Type type = b.GetType(); if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0; return order; }
    static List<MonoBehaviour> Behaviours() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).OrderBy(Order).ToList();
    /// <summary>
    /// A routine started from Update is added here and then reached by the coroutine loop of the
    /// same Step. Its until then equals Time.time, so a zero wait resumes it again within that
    /// frame, while Unity resumes it on the next frame.
    /// </summary>
    internal static void Start(MonoBehaviour owner, IEnumerator routine) { if (Advance(routine, out float wait)) routines.Add((owner, routine, Time.time + wait)); }
    /// <summary>
    /// Any yielded value other than WaitForSeconds, including a Coroutine, only waits until the
    /// next Step. Unity waits for a yielded Coroutine to finish.
    /// </summary>
    static bool Advance(IEnumerator routine, out float wait) { wait = 0; if (!routine.MoveNext()) return false; if (routine.Current is WaitForSeconds w) wait = w.seconds; return true; }
    /// <summary>One frame: time, input, Update, coroutines, LateUpdate, then OnGUI (the screen).</summary>
    public static void Step(float deltaTime) {
        Time.Advance(deltaTime);
        InputSystem.Keyboard.current?.Advance();
        // Only Awake, Update, LateUpdate, OnGUI and OnDestroy are ever sent by this stub. Start,
        // OnEnable, OnDisable and FixedUpdate are never called, whereas Unity calls Start before a
        // behaviour's first Update and sends the others as well.
        foreach (var b in Behaviours()) Send(b, "Update");
        for (int i = 0; i < routines.Count; i++) {
            var (owner, routine, until) = routines[i];
            // The null test is true only once the owner is destroyed, so routines of a deactivated
            // GameObject keep running here. Unity stops them when the object is deactivated.
            if (owner == null) { routines.RemoveAt(i--); continue; }
            if (Time.time < until) continue;
            if (Advance(routine, out float wait)) routines[i] = (owner, routine, Time.time + wait); else routines.RemoveAt(i--);
        }
        foreach (var b in Behaviours()) Send(b, "LateUpdate");
        GUI.Begin();
        // OnGUI runs once per Step in this stub, while Unity calls it once per GUI event, at least
        // once for layout and once for repaint.
        foreach (var b in Behaviours()) Send(b, "OnGUI");
        GUI.End();
    }
    /// <summary>Destroys every object and clears time, input and what was recorded.</summary>
    public static void Reset() {
        foreach (var o in objects.Where(o => o.transform.parent == null).ToArray()) Object.DestroyImmediate(o);
        objects.Clear(); routines.Clear(); Played.Clear(); Time.Reset(); GUI.Reset(); InputSystem.Keyboard.current = new InputSystem.Keyboard(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
}

public class Object {
    internal bool destroyed;
    string objectName = "";
    public virtual string name { get => objectName; set => objectName = value; }
    public override string ToString() => name;
    public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : !(b is null || b.destroyed) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
    public override int GetHashCode() => base.GetHashCode();
    static IEnumerable<GameObject> Live(FindObjectsInactive inactive) => Engine.objects.Where(o => !o.destroyed && (inactive == FindObjectsInactive.Include || o.activeInHierarchy)).ToArray();
    public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => typeof(T) == typeof(GameObject) ? Live(inactive).Cast<T>().ToArray() : Live(inactive).SelectMany(o => o.components.OfType<T>()).ToArray();
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object {
        T copy = Instantiate(original, parent, false); Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform; t.SetPositionAndRotation(position, rotation); return copy;
    }
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    /// <summary>A deep copy of the hierarchy; references inside the copy point at the copies. Awake runs once it is placed.</summary>
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
        GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        Engine.building++;
        GameObject copy;
        try {
            copy = Copy(source, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
        } finally { Engine.building--; }
        Engine.Wake(copy);
        return (T)map[original];
    }
    static GameObject Copy(GameObject source, Dictionary<Object, Object> map) {
        var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = source.layer };
        copy.SetActive(source.activeSelf);
        Transform from = source.transform, to = copy.transform;
        to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
        map[source] = copy; map[from] = to;
        foreach (var c in source.components) if (c is not Transform) map[c] = copy.AddComponent(c.GetType());
        foreach (var child in from.children) Copy(child.gameObject, map).transform.SetParent(to, false);
        return copy;
    }
    static void CopyFields(Component from, Component to, Dictionary<Object, Object> map) {
        for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized && !f.IsInitOnly && Copyable(f.GetValue(from), map, out object value)) f.SetValue(to, value);
    }
    /// <summary>As Unity serializes: values, strings, engine objects (remapped into the copy), lists and
    /// arrays of them and [Serializable] classes are copied; anything else keeps the new object's own value.</summary>
    static bool Copyable(object value, Dictionary<Object, Object> map, out object copy) {
        copy = value;
        if (value == null || value is string || value.GetType().IsValueType) return true;
        if (value is Object o) { copy = map.TryGetValue(o, out var mapped) ? mapped : o; return true; }
        if (value is Array array) { var a = (Array)array.Clone(); for (int i = 0; i < a.Length; i++) if (Copyable(a.GetValue(i), map, out var e)) a.SetValue(e, i); copy = a; return true; }
        Type type = value.GetType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) { var list = (IList)Activator.CreateInstance(type); foreach (var item in (IList)value) list.Add(Copyable(item, map, out var e) ? e : null); copy = list; return true; }
        if (value is IEnumerable || !type.IsDefined(typeof(SerializableAttribute), false)) return false;
        copy = Activator.CreateInstance(type, true);
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!f.IsNotSerialized && Copyable(f.GetValue(value), map, out var e)) f.SetValue(copy, e);
        return true;
    }
    /// <summary>
    /// Destruction happens at once here. Unity defers Destroy until after the current frame's
    /// updates, so the object stays usable for the rest of that frame.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);
    public static void DestroyImmediate(Object obj) {
        if (obj == null) return;
        if (obj is GameObject go) {
            foreach (var child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var c in go.components.ToArray()) if (c is not Transform) DestroyImmediate(c);
            go.transform.Detach(); go.destroyed = go.transform.destroyed = true; Engine.objects.Remove(go);
        } else if (obj is Transform t) DestroyImmediate(t.gameObject);
        else if (obj is Component c) { if (c.awoken) Engine.Send(c, "OnDestroy"); c.destroyed = true; c.gameObject.components.Remove(c); }
        else obj.destroyed = true;
    }
    /// <summary>
    /// This does nothing in the stub, whereas Unity keeps the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object obj) { }
}
public enum FindObjectsInactive { Exclude, Include }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

public class Component : Object {
    [NonSerialized] internal GameObject owner;
    [NonSerialized] internal bool awoken;
    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;
    public override string name { get => owner.name; set => owner.name = value; }
    public T GetComponent<T>() => owner.GetComponent<T>();
    public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
}
public class Coroutine { }
public class MonoBehaviour : Component {
    public Coroutine StartCoroutine(IEnumerator routine) { Engine.Start(this, routine); return new Coroutine(); }
}
public sealed class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
public enum PrimitiveType { Cube }

public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    readonly Transform root;
    bool active = true;
    public int layer { get; set; }
    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components) {
        this.name = name; root = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        root.owner = this; this.components.Add(root); Engine.objects.Add(this);
        foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
    }
    public Transform transform => root;
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (root.parent == null || root.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (active == value) return; active = value; if (value) Engine.Wake(this); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.owner = this; components.Add(c); Engine.Wake(c); return c; }
    public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { var found = new List<T>(); Collect(found, includeInactive); return found.ToArray(); }
    void Collect<T>(List<T> found, bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(components.OfType<T>());
        foreach (var child in root.children) child.gameObject.Collect(found, includeInactive);
    }
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>
    /// The renderer gets no material here. Unity gives a primitive its default material.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type) {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one); go.AddComponent<MeshRenderer>(); go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Transform : Component {
    [NonSerialized] internal Transform parentTransform;
    [NonSerialized] internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent => parentTransform;
    Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 localToWorldMatrix => parent == null ? Local : parent.localToWorldMatrix * Local;
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position { get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
    public Quaternion rotation { get => parent == null ? localRotation : parent.rotation * localRotation; set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
    public Vector3 lossyScale { get { Vector3 s = localScale; for (Transform p = parent; p != null; p = p.parent) s = new Vector3(s.x * p.localScale.x, s.y * p.localScale.y, s.z * p.localScale.z); return s; } }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }
    public void SetParent(Transform parent, bool worldPositionStays = true) {
        Vector3 p = position; Quaternion r = rotation;
        Detach(); parentTransform = parent; parent?.children.Add(this);
        if (worldPositionStays) { position = p; rotation = r; }
        Engine.Wake(gameObject);
    }
    public Transform Find(string path) {
        Transform t = this;
        foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
        return t;
    }
    public void SetSiblingIndex(int index) { if (parent == null) return; parent.children.Remove(this); parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this); }
    public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parent) if (t == other) return true; return false; }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
}
public sealed class RectTransform : Transform { public Vector2 anchorMin, anchorMax, offsetMin, offsetMax; }

public static class Time {
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    internal static void Advance(float dt) { deltaTime = dt; time += dt; unscaledTime += dt; }
    internal static void Reset() { time = unscaledTime = deltaTime = 0; }
}
/// <summary>
/// With a fixed seed of 1, every run draws the same sequence until InitState is called. Unity's
/// initial seed differs between runs.
/// </summary>
public static class Random {
    static System.Random random = new(1);
    public static void InitState(int seed) => random = new System.Random(seed);
    public static float value => (float)random.NextDouble();
    public static Vector2 insideUnitCircle { get { double a = random.NextDouble() * Math.PI * 2, r = Math.Sqrt(random.NextDouble()); return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r)); } }
}
public enum CursorLockMode { None, Locked }
public static class Cursor { public static CursorLockMode lockState { get; set; } public static bool visible { get; set; } = true; }
/// <summary>
/// The size is fixed at 1920 by 1080, whereas Unity reports the real screen or window size.
/// </summary>
public static class Screen { public static int width => 1920; public static int height => 1080; }
public static class Input { }

// IMGUI: every control drawn in a frame is recorded (that is the screen); the host queues a click or typed
// text, taken by the next enabled control whose text starts with it.
public static class GUI {
    public readonly record struct Control(string kind, string text, bool enabled);
    public delegate void WindowFunction(int id);
    static List<Control> drawing = new();
    static string click, typed;
    public static IReadOnlyList<Control> Screen { get; private set; } = new List<Control>();
    /// <summary>Clicks that no enabled control took in the frame after they were queued.</summary>
    public static readonly List<string> Missed = new();
    public static void Click(string text) => click = text;
    public static void Type(string text) => typed = text;
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static bool enabled { get; set; } = true;
    public static GUISkin skin { get; } = new GUISkin();
    internal static void Begin() { drawing = new List<Control>(); enabled = true; }
    internal static void End() { Screen = drawing; if (click != null) Missed.Add(click); click = typed = null; }
    internal static void Reset() { drawing = new(); Screen = drawing; click = typed = null; Missed.Clear(); enabled = true; matrix = Matrix4x4.identity; }
    static void Draw(string kind, string text) => drawing.Add(new Control(kind, text ?? "", enabled));
    static bool Take(string text) { if (!enabled || click == null || text == null || !text.StartsWith(click)) return false; click = null; return true; }
    /// <summary>
    /// The window function is called at once and the rect is returned unchanged, and DragWindow is
    /// empty. A window therefore never moves, while Unity returns the dragged position.
    /// </summary>
    public static Rect Window(int id, Rect rect, WindowFunction function, string text, GUIStyle style) { Draw("Window", text); function(id); return rect; }
    public static void DrawTexture(Rect rect, Texture texture) { }
    public static void Label(Rect rect, string text, GUIStyle style) => Draw("Label", text);
    public static bool Button(Rect rect, string text, GUIStyle style) { Draw("Button", text); return Take(text); }
    public static void DragWindow(Rect rect) { }
    /// <summary>
    /// The scroll position is returned as given, so nothing ever scrolls. Unity updates it from the
    /// user's input.
    /// </summary>
    public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
    public static void EndScrollView() { }
    /// <summary>
    /// A queued Type replaces the whole text, cut to maxLength, in the first enabled TextField
    /// drawn that frame. Unity edits the text keystroke by keystroke in the focused field.
    /// </summary>
    public static string TextField(Rect rect, string text, int maxLength, GUIStyle style) {
        Draw("TextField", text); if (!enabled || typed == null) return text;
        string value = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; typed = null; return value;
    }
    public static bool Toggle(Rect rect, bool value, string text, GUIStyle style) { Draw("Toggle", (value ? "[x] " : "[ ] ") + text); return Take(text) ? !value : value; }
    public static void Box(Rect rect, string text) => Draw("Box", text);
    public static void Box(Rect rect, string text, GUIStyle style) => Draw("Box", text);
}
public sealed class GUISkin { public GUIStyle box { get; } = new(); public GUIStyle button { get; } = new(); public GUIStyle window { get; } = new(); public GUIStyle label { get; } = new(); public GUIStyle textField { get; } = new(); public GUIStyle toggle { get; } = new(); }
public sealed class GUIStyleState { public Texture2D background { get; set; } public Color textColor { get; set; } }
public sealed class GUIStyle {
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; padding = other.padding; border = other.border; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public RectOffset padding { get; set; }
    public RectOffset border { get; set; }
    public GUIStyleState normal { get; } = new();
    public GUIStyleState hover { get; } = new();
    public GUIStyleState active { get; } = new();
    public GUIStyleState focused { get; } = new();
    public GUIStyleState onNormal { get; } = new();
    public GUIStyleState onHover { get; } = new();
}
public sealed class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
public enum FontStyle { Normal, Bold }
public enum TextAnchor { MiddleLeft, MiddleCenter }

public class Texture : Object { public TextureWrapMode wrapMode { get; set; } public int width { get; protected set; } public int height { get; protected set; } }
public sealed class Texture2D : Texture {
    internal Color[] pixels;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
    internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    public void Apply() { }
}
public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Repeat, Clamp }
public static class ImageConversion {
    /// <summary>Decodes a PNG (through StbImageSharp) into the texture, resizing it; anything else fails.</summary>
    public static bool LoadImage(Texture2D texture, byte[] data) {
        // Only data starting with the PNG signature is decoded, whereas Unity also loads JPG.
        if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
        StbImageSharp.ImageResult image;
        try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
        texture.Resize(image.Width, image.Height);
        for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) {
            int i = ((image.Height - 1 - y) * image.Width + x) * 4;
            texture.SetPixel(x, y, new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f));
        }
        return true;
    }
}
public sealed class Shader : Object {
    static readonly string[] available = { "Standard", "Sprites/Default" };
    /// <summary>
    /// Only these two names are found, and each call returns a new Shader. Unity finds any shader
    /// included in the build.
    /// </summary>
    public static Shader Find(string name) => available.Contains(name) ? new Shader { name = name } : null;
}
public sealed class Material : Object {
    readonly Dictionary<string, Texture> textures = new();
    public Shader shader { get; }
    public Material(Shader shader) { this.shader = shader; }
    public Color color { get; set; } = Color.white;
    public Texture mainTexture { get => textures.GetValueOrDefault("_MainTex"); set => textures["_MainTex"] = value; }
    /// <summary>
    /// The answer ignores the shader: only these two names are true. Unity checks the properties of
    /// the material's shader.
    /// </summary>
    public bool HasProperty(string name) => name == "_MainTex" || name == "_Color";
    public void SetTexture(string name, Texture texture) => textures[name] = texture;
}
public sealed class Mesh : Object {
    public Rendering.IndexFormat indexFormat { get; set; }
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public Vector3[] normals { get; set; } = new Vector3[0];
    public Vector2[] uv { get; set; } = new Vector2[0];
    public int[] triangles { get; set; } = new int[0];
    public Bounds bounds { get; private set; }
    public void RecalculateBounds() {
        if (vertices.Length == 0) { bounds = new Bounds(); return; }
        var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
    }
    public void CombineMeshes(CombineInstance[] combine) {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
        foreach (var part in combine) {
            if (part.mesh == null) continue;
            int start = v.Count;
            v.AddRange(part.mesh.vertices.Select(p => part.transform.MultiplyPoint3x4(p)));
            n.AddRange(part.mesh.normals.Select(p => part.transform.MultiplyVector(p).normalized));
            u.AddRange(part.mesh.uv);
            t.AddRange(part.mesh.triangles.Select(i => i + start));
        }
        vertices = v.ToArray(); normals = n.ToArray(); uv = u.ToArray(); triangles = t.ToArray(); RecalculateBounds();
    }
    /// <summary>
    /// Unity's cube has 24 vertices with per-face normals and UVs. This box shares its 8 corners,
    /// its normals point diagonally out from the centre, and its UVs are all zero.
    /// </summary>
    internal static Mesh Box(Vector3 size) {
        var h = size / 2f; var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        var mesh = new Mesh { name = "Cube", vertices = v.ToArray(), normals = v.Select(p => p.normalized).ToArray(), uv = new Vector2[8],
            triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 } };
        mesh.RecalculateBounds(); return mesh;
    }
}
public struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; }
public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
public class Renderer : Component {
    public bool enabled = true, forceRenderingOff;
    public int lightmapIndex, realtimeLightmapIndex;
    public Material sharedMaterial;
    /// <summary>World bounds of the mesh on this object (its eight corners moved by the transform).</summary>
    public Bounds bounds { get {
        Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh; Matrix4x4 m = transform.localToWorldMatrix;
        if (mesh == null) return new Bounds(transform.position, Vector3.zero);
        Bounds local = mesh.bounds, world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
        for (int i = 0; i < 8; i++) world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
        return world;
    } }
}
public sealed class MeshRenderer : Renderer { }
public sealed class SkinnedMeshRenderer : Renderer { }
public sealed class LineRenderer : Renderer {
    Vector3[] points = new Vector3[0];
    public float startWidth, endWidth;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
    public void SetPosition(int index, Vector3 position) { bool moved = points[index] != position; points[index] = position; if (moved && index == points.Length - 1) Engine.Record("line " + name + " " + points[0] + " -> " + position); }
    public Vector3 GetPosition(int index) => points[index];
}
public sealed class CanvasRenderer : Component { }

public class Collider : Component {
    public bool enabled = true;
    public bool isTrigger { get; set; }
    public Vector3 ClosestPoint(Vector3 position) => Closest(position);
    internal virtual Vector3 Closest(Vector3 p) => transform.position;
    internal virtual bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal) { distance = 0; normal = Vector3.zero; return false; }
}
public sealed class BoxCollider : Collider {
    public Vector3 center = Vector3.zero, size = Vector3.one;
    internal override Vector3 Closest(Vector3 p) {
        Vector3 l = transform.worldToLocalMatrix.MultiplyPoint3x4(p), min = center - size / 2f, max = center + size / 2f;
        return transform.localToWorldMatrix.MultiplyPoint3x4(new Vector3(Mathf.Clamp(l.x, min.x, max.x), Mathf.Clamp(l.y, min.y, max.y), Mathf.Clamp(l.z, min.z, max.z)));
    }
    /// <summary>Slab test in the box's own space; a sphere cast widens the box by the radius.</summary>
    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal) {
        distance = 0; normal = Vector3.zero;
        Matrix4x4 toLocal = transform.worldToLocalMatrix; Vector3 s = transform.lossyScale;
        Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
        // Widening each slab by the radius gives a box with square edges and corners. Near an edge
        // or corner, a sphere can therefore hit earlier than in Unity's exact sphere sweep.
        float[] lo = { center.x - size.x / 2 - radius / Mathf.Abs(s.x), center.y - size.y / 2 - radius / Mathf.Abs(s.y), center.z - size.z / 2 - radius / Mathf.Abs(s.z) };
        float[] hi = { center.x + size.x / 2 + radius / Mathf.Abs(s.x), center.y + size.y / 2 + radius / Mathf.Abs(s.y), center.z + size.z / 2 + radius / Mathf.Abs(s.z) };
        float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z };
        float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0; float sign = 0;
        for (int i = 0; i < 3; i++) {
            if (Math.Abs(ds[i]) < 1e-9f) { if (os[i] < lo[i] || os[i] > hi[i]) return false; continue; }
            float t1 = (lo[i] - os[i]) / ds[i], t2 = (hi[i] - os[i]) / ds[i];
            float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
            if (enter > near) { near = enter; axis = i; sign = ds[i] > 0 ? -1 : 1; }
            far = Math.Min(far, exit);
        }
        // A ray or sphere starting inside the box gives no hit here. Unity reports a sphere cast
        // that overlaps at its start with distance zero.
        if (near > far || near < 0) return false;
        Vector3 n = axis == 0 ? new Vector3(sign / s.x, 0, 0) : axis == 1 ? new Vector3(0, sign / s.y, 0) : new Vector3(0, 0, sign / s.z);
        distance = near; normal = (transform.rotation * n).normalized; return true;
    }
}
public sealed class SphereCollider : Collider {
    public float radius = .5f;
    public Vector3 center = Vector3.zero;
    Vector3 World => transform.localToWorldMatrix.MultiplyPoint3x4(center);
    float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    internal override Vector3 Closest(Vector3 p) { Vector3 c = World, to = p - c; return to.magnitude <= WorldRadius ? p : c + to.normalized * WorldRadius; }
    internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal) {
        distance = 0; normal = Vector3.zero; Vector3 c = World, m = origin - c; float r = WorldRadius + radius;
        float b = Vector3.Dot(m, direction), q = Vector3.Dot(m, m) - r * r;
        // An origin already inside the widened sphere is missed here, whereas Unity reports an
        // initial overlap of a sphere cast with distance zero.
        if (q < 0) return false;
        float disc = b * b - q; if (b > 0 || disc < 0) return false;
        distance = -b - Mathf.Sqrt(disc); normal = (origin + direction * distance - c).normalized; return true;
    }
}
/// <summary>
/// The body is empty, so nothing is simulated. In Unity a Rigidbody moves under gravity and
/// collisions.
/// </summary>
public sealed class Rigidbody : Component { }
public struct RaycastHit { public float distance { get; internal set; } public Collider collider { get; internal set; } public Vector3 normal { get; internal set; } public Vector3 point { get; internal set; } }
public enum QueryTriggerInteraction { Ignore, Collide }
public static class Physics {
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
    /// <summary>Every enabled collider of an active object on a layer in the mask that the ray or sphere meets, unsorted.</summary>
    static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) {
        var hits = new List<RaycastHit>(); direction = direction.normalized;
        if (direction.sqrMagnitude == 0) return hits.ToArray();
        foreach (var collider in Object.FindObjectsByType<Collider>())
            if (collider.enabled && (!collider.isTrigger || triggers == QueryTriggerInteraction.Collide) && (layerMask & (1 << collider.gameObject.layer)) != 0
                && collider.Cast(origin, direction, radius, out float distance, out Vector3 normal) && distance <= maxDistance)
                hits.Add(new RaycastHit { distance = distance, collider = collider, normal = normal, point = radius > 0 ? collider.ClosestPoint(origin + direction * distance) : origin + direction * distance });
        return hits.ToArray();
    }
}
public static class LayerMask {
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI" };
    /// <summary>
    /// Only these six names resolve, and any other gives -1. Unity also resolves the layers named
    /// in the project's settings.
    /// </summary>
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
}

public sealed class AnimationClip : Object { public float length { get; set; } }
[Serializable] public sealed class AnimationState { public string name; public AnimationClip clip; public float speed = 1; public float length => clip.length; }
public sealed class Animation : Component {
    public List<AnimationState> states = new();
    public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    public void AddClip(AnimationClip clip, string newName) => states.Add(new AnimationState { name = newName, clip = clip });
    /// <summary>
    /// Stop does nothing, and Play only records a line, so no clip is ever sampled. Unity animates
    /// the object and can stop it.
    /// </summary>
    public void Stop() { }
    public bool Play(string animation) { var s = this[animation]; if (s == null) return false; Engine.Record("animation " + animation + " on " + name + " at speed " + s.speed.ToString("0.00")); return true; }
}
public sealed class ParticleSystem : Component { public void Play() => Engine.Record("particles " + name); }
public sealed class AudioClip : Object {
    public float[] samples { get; private set; } = new float[0];
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
    public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels)); return true; }
}
public sealed class AudioSource : Component {
    /// <summary>
    /// No sound plays here, and no object is created. Unity spawns a temporary AudioSource at the
    /// position.
    /// </summary>
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Engine.Record("sound " + clip.name + " at " + position + " volume " + volume.ToString("0.00"));
}
}

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }

namespace UnityEngine.UI {
public sealed class RawImage : Component {
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}
}

namespace UnityEngine.InputSystem {
/// <summary>A key whose pressed state the host sets; wasPressedThisFrame is true on the frame it went down.</summary>
public sealed class KeyControl { bool last; public bool isPressed { get; set; } public bool wasPressedThisFrame { get; private set; } internal void Advance() { wasPressedThisFrame = isPressed && !last; last = isPressed; } }
public sealed class Keyboard {
    public static Keyboard current { get; set; } = new Keyboard();
    public KeyControl f2Key { get; } = new();
    public KeyControl eKey { get; } = new();
    public KeyControl escapeKey { get; } = new();
    /// <summary>
    /// Only these three keys exist, whereas Unity's Keyboard has a control for every key.
    /// </summary>
    internal void Advance() { f2Key.Advance(); eKey.Advance(); escapeKey.Advance(); }
}
public sealed class InputAction { public struct CallbackContext { public bool performed { get; set; } } }
}

// Maths: vectors, rotations, matrices, colours, rectangles and bounds.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { var v = this; v.Normalize(); return v; } }
        public void Normalize() { float m = magnitude; this = m > 1e-5f ? this / m : zero; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        { float s = Dot(planeNormal, planeNormal); return s < float.Epsilon ? vector : vector - planeNormal * (Dot(vector, planeNormal) / s); }
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => Angle(from, to) * (Dot(axis, Cross(from, to)) >= 0f ? 1f : -1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
#nullable disable
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
#nullable restore
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // v' = v + w*t + u x t, with u = (x,y,z), t = 2 (u x v)
        public static Vector3 operator *(Quaternion q, Vector3 v)
        { var u = new Vector3(q.x, q.y, q.z); var t = 2f * Vector3.Cross(u, v); return v + q.w * t + Vector3.Cross(u, t); }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized; if (n.sqrMagnitude == 0f) return identity;
            double h = angle * Mathf.Deg2Rad * 0.5; float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }

        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                // rotation matrix R = Ry * Rx * Rz: m12 = -sin(X), m02/m22 = tan(Y), m10/m11 = tan(Z) (all scaled by cos(X))
                double n = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w), X = x / n, Y = y / n, Z = z / n, W = w / n, ex, ey, ez;
                double m00 = 1 - 2 * (Y * Y + Z * Z), m02 = 2 * (X * Z + W * Y), m10 = 2 * (X * Y + W * Z), m11 = 1 - 2 * (X * X + Z * Z);
                double m12 = 2 * (Y * Z - W * X), m20 = 2 * (X * Z - W * Y), m22 = 1 - 2 * (X * X + Y * Y), cx = Math.Sqrt(m02 * m02 + m22 * m22);
                if (n == 0) return Vector3.zero; // default(Quaternion)
                ex = Math.Atan2(-m12, cx);
                if (cx > 1e-6) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(m10, m11); }
                else { ey = Math.Atan2(-m20, m00); ez = 0; } // gimbal lock: fold Z into Y
                return new Vector3(Wrap((float)(ex * Mathf.Rad2Deg)), Wrap((float)(ey * Mathf.Rad2Deg)), Wrap((float)(ez * Mathf.Rad2Deg)));
            }
        }
        static float Wrap(float a) { a = Mathf.Repeat(a, 360f); return a >= 360f ? 0f : a; }

        // rotation from orthonormal basis columns (right, up, forward)
        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0f) { float s = (float)Math.Sqrt(tr + 1f) * 2f; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return Norm(q);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized; if (f.sqrMagnitude == 0f) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f) return FromToRotation(Vector3.forward, f); // up parallel to forward
            return FromBasis(r, Vector3.Cross(f, r), f);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var a = fromDirection.normalized; var b = toDirection.normalized;
            if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {   // opposite: 180 degrees about any axis perpendicular to a
                var ax = Vector3.Cross(Vector3.right, a); if (ax.sqrMagnitude < 1e-6f) ax = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, ax);
            }
            var c = Vector3.Cross(a, b);
            return Norm(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        static Quaternion Norm(Quaternion q)
        { float m = (float)Math.Sqrt(Dot(q, q)); return m < 1e-12f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n == 0f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg; }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b); if (d < 0f) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float ka, kb;
            if (d > 0.9995f) { ka = 1f - t; kb = t; }
            else { double th = Math.Acos(d), s = Math.Sin(th); ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s); }
            return Norm(new Quaternion(ka * a.x + kb * b.x, ka * a.y + kb * b.y, ka * a.z + kb * b.z, ka * a.w + kb * b.w));
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        { float ang = Angle(from, to); return ang == 0f ? to : SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / ang)); }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1f };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var r = q * Vector3.right; var u = q * Vector3.up; var f = q * Vector3.forward; // rotation columns
            return new Matrix4x4 {
                m00 = r.x * s.x, m01 = u.x * s.y, m02 = f.x * s.z, m03 = pos.x,
                m10 = r.y * s.x, m11 = u.y * s.y, m12 = f.y * s.z, m13 = pos.y,
                m20 = r.z * s.x, m21 = u.z * s.y, m22 = f.z * s.z, m23 = pos.z, m33 = 1f };
        }

        float[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        static Matrix4x4 FromArray(float[] a) => new Matrix4x4 {
            m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3], m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7],
            m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11], m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15] };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { float s = 0f; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
            return FromArray(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);


        // general inverse: Gauss-Jordan with partial pivoting (double precision); singular -> zero matrix
        public Matrix4x4 inverse
        {
            get
            {
                var s = ToArray(); var a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = s[i * 4 + j]; a[i, 4 + i] = 1.0; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c; for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                    if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
                    if (p != c) for (int j = 0; j < 8; j++) (a[p, j], a[c, j]) = (a[c, j], a[p, j]);
                    double d = a[c, c]; for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int i = 0; i < 4; i++) if (i != c) { double f = a[i, c]; if (f != 0.0) for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j]; }
                }
                var r = new float[16]; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i * 4 + j] = (float)a[i, 4 + j];
                return FromArray(r);
            }
        }

    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        float m_X, m_Y, m_Width, m_Height;
        public Rect(float x, float y, float width, float height) { m_X = x; m_Y = y; m_Width = width; m_Height = height; }
        public float x { get => m_X; set => m_X = value; }
        public float y { get => m_Y; set => m_Y = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }
    }

    public struct Bounds
    {
        Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Infinity = float.PositiveInfinity;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] v) { if (v.Length == 0) return 0f; float m = v[0]; for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i]; return m; }
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    }
}
