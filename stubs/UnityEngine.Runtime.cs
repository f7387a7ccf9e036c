// Stand-in for the rest of the Unity engine that the plugin calls: time, input, logging, assets
// (textures, meshes, materials, audio, animators), JSON, the screen and the immediate-mode GUI.
// Nothing is rendered or played: each asset keeps what is set on it, and GUI keeps the text of the
// labels drawn in the current frame so that a host can print what the screen shows.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B = 98, D = 100, S = 115, W = 119,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, RightArrow = 275, LeftArrow = 276,
        JoystickButton0 = 330, JoystickButton4 = 334, JoystickButton5 = 335
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    /// <summary>Keys, buttons, the mouse and axes, set by the host; presses last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<int> MouseDown = new HashSet<int>();
        private static readonly HashSet<string> ButtonsDown = new HashSet<string>();
        private static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return MouseDown.Contains(button); }
        public static bool GetButtonDown(string name) { return ButtonsDown.Contains(name); }
        public static float GetAxisRaw(string axis) { return Axes.TryGetValue(axis, out float v) ? v : 0f; }

        /// <summary>A key pressed and released within the next frame.</summary>
        public static void Press(KeyCode key) { Down.Add(key); }

        /// <summary>Holds a key down from the next frame on, or lets it go.</summary>
        public static void Hold(KeyCode key, bool held)
        {
            if (!held) Held.Remove(key);
            else if (Held.Add(key)) Down.Add(key);
        }

        public static void Click(int button, Vector3 position) { mousePosition = position; MouseDown.Add(button); }
        public static void PressButton(string name) { ButtonsDown.Add(name); }
        public static void SetAxis(string axis, float value) { Axes[axis] = value; }

        internal static void EndFrame()
        {
            Down.Clear();
            MouseDown.Clear();
            ButtonsDown.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine(message); }
        public static void LogWarning(object message) { System.Console.WriteLine("Warning: " + message); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color32[] _pixels;
        private static Texture2D _white;

        /// <summary>
        /// The format and mipmap arguments are ignored here: pixels are always kept as one Color32
        /// per texel, whereas in Unity they set the storage format and whether a mip chain is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < 16; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        public int Applied { get; private set; }
        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        /// <summary>
        /// Apply here only counts its calls in Applied and uploads nothing, whereas in Unity it
        /// sends the changed pixels to the GPU.
        /// </summary>
        public void Apply() { Applied++; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixels-per-unit arguments are dropped here, whereas Unity stores them on
        /// the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Shader : Object
    {
        /// <summary>The engine's built-in shaders and the properties that the plugin asks for.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
            { "UI/Default", new[] { "_Color", "_MainTex" } }
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] Properties;

        /// <summary>
        /// Only the five names in BuiltIn are found here, and every other name gives null, even one
        /// that Unity ships. HasProperty knows only the properties listed for each shader, so it
        /// answers false for a property Unity's shader has but the list lacks.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!BuiltIn.TryGetValue(name, out string[] props)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || s == null)
                Loaded[name] = s = new Shader { name = name, Properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; private set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) { return Array.IndexOf(shader.Properties, name) >= 0; }
        public void SetFloat(string name, float value) { _floats[name] = value; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _triangles = new List<int[]>();
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector3 boundsMin { get; private set; }
        public Vector3 boundsMax { get; private set; }
        public bool dynamic { get; private set; }

        /// <summary>Like the engine, both set and get copy the array.</summary>
        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public int subMeshCount
        {
            get { return _triangles.Count; }
            set { while (_triangles.Count < value) _triangles.Add(new int[0]); while (_triangles.Count > value) _triangles.RemoveAt(_triangles.Count - 1); }
        }
        public void MarkDynamic() { dynamic = true; }
        public void SetTriangles(int[] triangles, int submesh) { _triangles[submesh] = (int[])triangles.Clone(); }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _triangles)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { boundsMin = boundsMax = Vector3.zero; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            boundsMin = lo;
            boundsMax = hi;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Font : Object
    {
        private readonly string _characters;
        public Font(string name, string characters) { this.name = name; _characters = characters; }
        public bool HasCharacter(char c) { return _characters.IndexOf(c) >= 0; }
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int n = Math.Min(data.Length, _data.Length - offsetSamples * channels);
            if (n < 0) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, n);
            return true;
        }

    }

    public class AudioSource : Behaviour
    {
        /// <summary>Clips started at a point in the world, newest last.</summary>
        public static readonly List<AudioClip> PlayedAtPoints = new List<AudioClip>();
        public readonly List<AudioClip> Played = new List<AudioClip>();
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, volume = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;

        public void PlayOneShot(AudioClip clip) { Played.Add(clip); }
        /// <summary>
        /// The position and volume are ignored here: the clip is only appended to PlayedAtPoints,
        /// whereas Unity plays it from a temporary object at that point.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { PlayedAtPoints.Add(clip); }
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        public readonly List<string> Triggers = new List<string>();
        public bool applyRootMotion = true;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        public void SetBool(string name, bool value) { _bools[name] = value; }
        public bool GetBool(string name) { return _bools.TryGetValue(name, out bool v) && v; }
        public void SetTrigger(string name) { Triggers.Add(name); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    /// <summary>There are no colliders in the stand-in world, so rays hit nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "Water", "UI", "terrain", "static_solid", "character", "piece", "item" };

        /// <summary>
        /// Each name gets the bit of its place in this fixed list, not of the project's layer
        /// settings as in Unity, so Water is bit 3 and UI is bit 4 here. A name not in the list
        /// adds no bit.
        /// </summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = Array.IndexOf(Layers, n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    /// <summary>Public fields to JSON and back, as the engine's serializer does.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// With IncludeFields, public fields are written, and System.Text.Json also writes public
        /// properties, which Unity's JsonUtility leaves out.
        /// </summary>
        private static JsonSerializerOptions Options(bool pretty)
        {
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        }

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, Options(false)); }
        public static string ToJson(object obj, bool prettyPrint) { return JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint)); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, prefabs and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.Live)
                if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            padding = other.padding;
            margin = other.margin;
            border = other.border;
        }

        /// <summary>Line height times the lines the text takes at this width, wrapped at about half an em a character.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int perLine = Math.Max(1, (int)(width / (size * 0.5f)));
            int lines = 0;
            foreach (string part in (content.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (part.Length + perLine - 1) / perLine) : 1;
            return lines * size * 1.25f + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13 };
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type;
        public Vector2 mousePosition;
    }

    /// <summary>Draws nothing; keeps the labels of the frame being drawn.</summary>
    public static class GUI
    {
        /// <summary>The text of every label drawn in the current frame, in draw order.</summary>
        public static readonly List<string> Labels = new List<string>();
        public static int Draws { get; private set; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame()
        {
            Labels.Clear();
            Draws = 0;
            Vector3 m = Input.mousePosition;
            // Each frame gets a single Repaint event here, while Unity also sends Layout and input
            // events to OnGUI. The mouse y is flipped to GUI space from the bottom of the screen,
            // so a mouse at y 100 on a 1080-high screen gives 980.
            Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(m.x, Screen.height - m.y) };
        }

        public static void DrawTexture(Rect position, Texture image) { Draws++; }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { Draws++; }
        /// <summary>
        /// A box counts as a draw, but its content text is not added to Labels, so only Label calls
        /// show up in the printed screen text.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Draws++; }
        public static void Label(Rect position, string text, GUIStyle style) { Draws++; Labels.Add(text); }
    }
}
