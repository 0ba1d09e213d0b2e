// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio, UnityEngine.Rendering), written from what the
// plug-in calls. It is not Unity: objects with Unity's null, the Awake/Update/LateUpdate/OnDestroy/OnAudioFilterRead
// messages found by name, one frame step and one audio block per playing source for the host (Engine), and a
// plain renderer that fills each drawn box's screen rectangle with its material's colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BigGustave;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> All = new();
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() => All.Add(this);

        // A destroyed object equals null, while its hash code stays.
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override string ToString() => name;

        /// <summary>
        /// Given a component, Unity copies the component's whole GameObject and returns the copy's
        /// component. This stub gives any non-GameObject a shallow copy that belongs to no
        /// GameObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)Clone(g, null, false);
            var copy = (T)original.MemberwiseClone();
            All.Add(copy);
            copy.name += "(Clone)";
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            Clone(original, parent, worldPositionStays);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Clone(original, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        // Copies the hierarchy and its components, pointing references inside it at the copies, then wakes it.
        static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            copy.name += "(Clone)";
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            copy.transform.Reparent(parent, worldPositionStays);
            copy.Wake();
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, hideFlags = original.hideFlags };
            copy.activeSelf = original.activeSelf;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var c in original.parts.Where(c => c is not Transform && !c.destroyed))
            {
                var clone = (Component)c.MemberwiseClone();
                All.Add(clone);
                clone.go = copy;
                clone.awoken = false;
                copy.parts.Add(clone);
                map[c] = clone;
            }
            foreach (var child in original.transform.children)
                Copy(child.gameObject, map).transform.Reparent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Destruction here is immediate, and OnDestroy is sent on the spot. Unity delays the
        /// actual destruction until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in g.parts.ToList()) Destroy(c);
                g.transform.Reparent(null, false);
            }
            else if (obj is Component c)
            {
                if (c.awoken) Engine.Send(c, "OnDestroy");
                c.go.parts.Remove(c);
            }
            obj.destroyed = true;
        }

        // No scenes are loaded here, so nothing needs keeping.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object =>
            All.OfType<T>().FirstOrDefault(o => !Dead(o) && (o is not Component c || c.gameObject.activeInHierarchy));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> parts = new();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform { go = this };
            parts.Add(transform);
        }

        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is ever sent here. Unity also sends OnEnable or OnDisable when an object's
        /// activation changes.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            parts.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() => parts.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        IEnumerable<GameObject> Tree(bool includeInactive) => includeInactive || activeInHierarchy
            ? transform.children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this)
            : Enumerable.Empty<GameObject>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.parts).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        // Awake runs once for each component, when its object is active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in parts.ToList())
                if (!c.awoken && !c.destroyed) { c.awoken = true; Engine.Send(c, "Awake"); }
            foreach (var child in transform.children.ToList()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    /// <summary>
    /// Changing this sends neither OnEnable nor OnDisable, as Unity would. It only stops
    /// Engine.Frame from running Update and LateUpdate and from pulling audio.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Reparent(parent, worldPositionStays);
            gameObject.Wake();
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Only direct children are matched here, by exact name. Unity's Find also accepts a
        /// slash-separated path that reaches deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public void LookAt(Vector3 target)
        {
            var d = (target - position).normalized;
            rotation = Quaternion.Euler(-MathF.Asin(d.y) * Mathf.Rad2Deg, MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            var half = degrees * Mathf.Deg2Rad / 2;
            return new(ax * MathF.Sin(half), ay * MathF.Sin(half), az * MathF.Sin(half), MathF.Cos(half));
        }

        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(p.x, p.y, p.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color clear => default;
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        // Corner 0 to 7: bit 0 picks the x side, bit 1 the y side, bit 2 the z side.
        internal Vector3 Corner(int i) =>
            center + new Vector3(extents.x * ((i & 1) * 2 - 1), extents.y * ((i & 2) - 1), extents.z * ((i & 4) / 2 - 1));

        public void Encapsulate(Bounds b)
        {
            var (lo, hi) = (Vector3.Min(min, b.min), Vector3.Max(max, b.max));
            center = (lo + hi) * .5f;
            extents = (hi - lo) * .5f;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> props = new();
        public Material(string name) => this.name = name;
        public Material(Material source) { name = source.name; props = new(source.props); }
        public bool HasProperty(string property) => props.ContainsKey(property);
        public void SetColor(string property, Color color) => props[property] = color;
        public Color GetColor(string property) => props.GetValueOrDefault(property);
        internal Color Shade => props.TryGetValue("_BaseColor", out var c) || props.TryGetValue("_Color", out c) ? c : Color.white;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = { }, normals = { };
        public Vector4[] tangents = { };
        public int[] triangles = { };

        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default;
                var (lo, hi) = (vertices.Aggregate(Vector3.Min), vertices.Aggregate(Vector3.Max));
                return new Bounds((lo + hi) * .5f, hi - lo);
            }
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Collider : Component { public bool enabled = true; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        // The world box around the mesh's box, turned and moved with the object. As in Unity, a renderer on an
        // inactive object reports an empty box at the origin.
        public Bounds bounds
        {
            get
            {
                if (!gameObject.activeInHierarchy) return default;
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                Bounds Corner(int i) => new(transform.position + transform.rotation * local.Corner(i), Vector3.zero);
                var world = Corner(0);
                for (var i = 1; i < 8; i++) world.Encapsulate(Corner(i));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;
        public Color backgroundColor;

        /// <summary>
        /// Any enabled camera on an active object counts here, and the first one created wins.
        /// Unity picks only cameras tagged MainCamera.
        /// </summary>
        public static Camera main => All.OfType<Camera>().FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity rasterises each mesh's triangles with lighting and a depth test. This stub instead
        /// fills the screen rectangle of each renderer's world box with its material's flat colour,
        /// so later renderers paint over earlier ones. A renderer with any box corner outside the
        /// near or far plane is dropped whole rather than clipped, and lights play no part.
        /// </summary>
        public void Render()
        {
            var rt = targetTexture;
            if (rt == null) return;
            if (clearFlags == CameraClearFlags.SolidColor) Array.Fill(rt.pixels, backgroundColor);
            var view = Quaternion.Inverse(transform.rotation);
            var focal = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            foreach (var r in All.OfType<Renderer>().Where(r => r && r.enabled && r.gameObject.activeInHierarchy
                && (cullingMask & 1 << r.gameObject.layer) != 0 && r.sharedMaterial != null).ToList())
            {
                var b = r.bounds;
                float x0 = 1, y0 = 1, x1 = -1, y1 = -1;
                var seen = true;
                for (var i = 0; i < 8 && seen; i++)
                {
                    var p = view * (b.Corner(i) - transform.position);
                    seen = p.z >= nearClipPlane && p.z <= farClipPlane;
                    var (sx, sy) = (p.x * focal / p.z * rt.height / rt.width, p.y * focal / p.z);
                    (x0, x1, y0, y1) = (MathF.Min(x0, sx), MathF.Max(x1, sx), MathF.Min(y0, sy), MathF.Max(y1, sy));
                }
                if (!seen) continue;
                for (var y = Math.Max(0, (int)((y0 + 1) / 2 * rt.height)); y < Math.Min(rt.height, (int)((y1 + 1) / 2 * rt.height)); y++)
                    for (var x = Math.Max(0, (int)((x0 + 1) / 2 * rt.width)); x < Math.Min(rt.width, (int)((x1 + 1) / 2 * rt.width)); x++)
                        rt.pixels[y * rt.width + x] = r.sharedMaterial.Shade;
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public int cullingMask = -1;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum TextureFormat { RGBA32 = 4 }

    public class RenderTexture : Object
    {
        internal readonly Color[] pixels;
        public int width, height, antiAliasing = 1;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            (this.width, this.height) = (width, height);
            pixels = new Color[width * height];
        }

        public void Release() { }
    }

    public class Texture2D : Object
    {
        readonly Color[] px;
        public readonly int width, height;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            (this.width, this.height) = (width, height);
            px = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (var j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, px, (y + j) * width + x, blockWidth);
        }

        public Color[] GetPixels() => GetPixels(0, 0, width, height);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
                Array.Copy(px, (y + j) * width + x, block, j * blockWidth, blockWidth);
            return block;
        }

        // Reads from RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active render texture this throws a NullReferenceException. Unity reads from
            // the screen instead.
            var rt = RenderTexture.active;
            for (var j = 0; j < (int)source.height; j++)
                Array.Copy(rt.pixels, ((int)source.y + j) * rt.width + (int)source.x, px, (destY + j) * width + destX, (int)source.width);
        }

        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            static byte B(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255);
            var png = PngBuilder.Create(width, height, true);
            // Row 0 is the bottom of a texture and the top of a PNG.
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var c = px[y * width + x];
                    png.SetPixel(new Pixel(B(c.r), B(c.g), B(c.b), B(c.a), false), x, height - 1 - y);
                }
            using var ms = new MemoryStream();
            png.Save(ms);
            return ms.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        /// <summary>
        /// The pivot and pixels-per-unit are ignored here. Unity keeps them and uses them to size
        /// and place the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect };
    }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        internal float[] data;
        public int channels, frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            var clip = Create(name, lengthSamples, channels, frequency, stream);
            pcmreadercallback(clip.data);
            return clip;
        }

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples * channels, Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>
        /// playOnAwake is never read here, so a source plays only after Play. In Unity, a source
        /// whose clip is set starts playing when it awakes if this flag is on.
        /// </summary>
        public bool loop, playOnAwake = true;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        int _at;

        // Host side: the one-shots played, and the last block pulled through the source and its object's filters.
        public readonly List<(AudioClip clip, float volumeScale)> shots = new();
        public float[] block;

        public void Play() { isPlaying = true; _at = 0; }
        public void Stop() => isPlaying = false;
        /// <summary>
        /// A one-shot is only recorded here, never mixed or filtered. Unity plays it through this
        /// source and its filters.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => shots.Add((clip, volumeScale));

        /// <summary>
        /// Unity runs filters on its audio thread, resamples to the output rate and applies volume,
        /// spatial blend and rolloff. This stub copies clip samples straight into a block on the
        /// main thread, as one channel whatever the clip's channel count. It then sends that block
        /// to every MonoBehaviour on the object, with channels set to 1.
        /// </summary>
        internal void Pull(int frames)
        {
            block = new float[frames];
            for (var i = 0; i < frames && clip != null && clip.data.Length > 0; i++)
            {
                if (_at >= clip.data.Length) { if (!loop) { isPlaying = false; break; } _at = 0; }
                block[i] = clip.data[_at++];
            }
            foreach (var b in gameObject.parts.OfType<MonoBehaviour>().ToList()) Engine.Send(b, "OnAudioFilterRead", block, 1);
        }
    }

    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency = 5000f; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel = .5f; }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here, whereas Unity reports the output device's actual rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object[]> paths = new();

        // Host side: what a Resources folder holds at this path.
        public static void Put(string path, params Object[] assets) => paths[path] = assets;

        public static T[] LoadAll<T>(string path) where T : Object =>
            paths.TryGetValue(path, out var assets) ? assets.OfType<T>().Where(a => a).ToArray() : new T[0];

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => o).ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    // Host side: the player loop.
    public static class Engine
    {
        public const int BlockFrames = 1024;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        // One frame: time advances, Update then LateUpdate run on every live behaviour, and each playing source
        // pulls one audio block.
        public static void Frame(float seconds = 1 / 60f)
        {
            // Start, OnEnable and FixedUpdate are never sent here, unlike in Unity's player loop.
            Time.unscaledTime += seconds;
            Object.All.RemoveAll(o => o.destroyed);
            var live = Object.All.OfType<MonoBehaviour>().ToList();
            foreach (var b in live) if (Runs(b)) Send(b, "Update");
            foreach (var b in live) if (Runs(b)) Send(b, "LateUpdate");
            foreach (var s in Object.All.OfType<AudioSource>().ToList()) if (Runs(s) && s.isPlaying) s.Pull(BlockFrames);
        }

        static bool Runs(Behaviour b) => b && b.enabled && b.awoken && b.gameObject.activeInHierarchy;

        internal static void Send(Component c, string message, params object[] args)
        {
            if (!messages.TryGetValue((c.GetType(), message), out var m))
            {
                for (var t = c.GetType(); m == null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == args.Length);
                messages[(c.GetType(), message)] = m;
            }
            m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ShadowCastingMode { Off, On }

    public class RenderPipeline
    {
        public class StandardRequest { public RenderTexture destination; }

        // No render pipeline here takes requests; cameras render directly.
        public static bool SupportsRenderRequest<T>(Camera camera, T data) => false;
        public static void SubmitRenderRequest<T>(Camera camera, T data) => throw new NotSupportedException();
    }
}
