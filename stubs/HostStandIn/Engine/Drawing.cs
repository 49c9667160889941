// Stands in for the Unity engine's IMGUI, rendering assets, animation and audio: IMGUI draws to a text record per frame.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStandIn;

namespace UnityEngine;

public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
public sealed class Event
{
    public static Event current { get; internal set; } = null!;
    public EventType type { get; set; }
}

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum TextAlignment { Left, Center, Right }
public enum TextClipping { Overflow, Clip }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public sealed class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    internal RectOffset Copy() => new(left, right, top, bottom);
}

public sealed class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
    public Texture2D? background { get; set; }
    internal GUIStyleState Copy() => new() { textColor = textColor, background = background };
}

public sealed class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
        wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; contentOffset = other.contentOffset;
        fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
    }
    public string name { get; set; } = "";
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public TextClipping clipping { get; set; }
    public Vector2 contentOffset { get; set; }
    public float fixedWidth { get; set; }
    public float fixedHeight { get; set; }
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
    public RectOffset border { get; set; } = new();
    public RectOffset margin { get; set; } = new();
    public RectOffset padding { get; set; } = new();
}

public sealed class GUISkin : ScriptableObject
{
    public Font? font { get; set; }
    public GUIStyle box { get; set; } = new() { name = "box" };
    public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter };
    public GUIStyle label { get; set; } = new() { name = "label", wordWrap = true };
    public GUIStyle verticalScrollbar { get; set; } = new() { name = "verticalscrollbar" };
    public GUIStyle verticalScrollbarThumb { get; set; } = new() { name = "verticalscrollbarthumb" };
    public GUIStyle verticalScrollbarUpButton { get; set; } = new() { name = "verticalscrollbarupbutton" };
    public GUIStyle verticalScrollbarDownButton { get; set; } = new() { name = "verticalscrollbardownbutton" };
    internal override Object CloneObject()
    {
        var s = (GUISkin)base.CloneObject();
        s.box = new(box); s.button = new(button); s.label = new(label);
        s.verticalScrollbar = new(verticalScrollbar); s.verticalScrollbarThumb = new(verticalScrollbarThumb);
        s.verticalScrollbarUpButton = new(verticalScrollbarUpButton); s.verticalScrollbarDownButton = new(verticalScrollbarDownButton);
        return s;
    }
}

/// <summary>Immediate-mode GUI: every call is recorded (kind, screen rect, text) into HostStandIn.Gui.</summary>
public static class GUI
{
    static GUISkin? s_skin;
    static readonly Stack<Vector2> s_scroll = new();
    public static GUISkin skin { get => s_skin ??= new GUISkin { name = "GameSkin" }; set => s_skin = value; }
    public static bool enabled { get; set; } = true;
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

    static Rect Screen(Rect r)
    {
        var o = s_scroll.Count > 0 ? s_scroll.Peek() : Vector2.zero;
        var a = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0));
        var b = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x + r.width, r.y + o.y + r.height, 0));
        return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
    }
    static void Record(string kind, Rect r, string? text) => Gui.Drawn.Add(new Gui.Entry(kind, Screen(r), text ?? "", enabled));

    /// <summary>
    /// Label and Box ignore the style and only add an entry to the record, where Unity would lay
    /// out and paint the text with that style.
    /// </summary>
    public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
    public static void Box(Rect position, string text, GUIStyle style) => Record("box", position, text);
    /// <summary>
    /// Unlike Unity, which reacts to mouse events, a press here is whatever Gui.TakeClick returns
    /// for the button's text, and only while GUI.enabled is set.
    /// </summary>
    public static bool Button(Rect position, string text, GUIStyle style)
    {
        Record("button", position, text);
        return enabled && Gui.TakeClick(text);
    }
    public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
    {
        // Typed input comes from Gui.TakeFill instead of keyboard events. When that gives null,
        // the field keeps the text it was passed.
        var value = Gui.TakeFill() ?? text;
        if (!enabled) value = text;
        if (maxLength >= 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
        Record("field", position, value);
        return value;
    }
    /// <summary>
    /// The body is empty, so nothing is drawn or recorded, while Unity paints the texture.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
    /// <summary>
    /// The scroll position comes back unchanged and no scrollbars are drawn, whereas Unity returns
    /// the position as moved by scrolling input.
    /// </summary>
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
    {
        Record("scroll", position, "");
        var o = s_scroll.Count > 0 ? s_scroll.Peek() : Vector2.zero;
        s_scroll.Push(new Vector2(o.x + position.x - scrollPosition.x, o.y + position.y - scrollPosition.y));
        return scrollPosition;
    }
    public static void EndScrollView() { if (s_scroll.Count > 0) s_scroll.Pop(); }
    internal static void ResetFrame() => s_scroll.Clear();
}

public class Shader : Object
{
    static readonly Dictionary<string, string[]> s_known = new()
    {
        ["Standard"] = new[] { "_Color", "_MainTex" },
        ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap" },
        ["GUI/Text Shader"] = new[] { "_Color", "_MainTex" },
        ["Unlit/Color"] = new[] { "_Color" },
    };
    internal string[] properties = Array.Empty<string>();
    /// <summary>The built-in shaders the stand-in knows; null for any other name.</summary>
    public static Shader? Find(string name)
    {
        if (!s_known.TryGetValue(name, out var props)) return null;
        return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name, properties = props };
    }
}

public class Material : Object
{
    Dictionary<string, Color> _colors = new();
    public Material(Shader shader) { this.shader = shader; name = shader.name; }
    public Material(Material source) { shader = source.shader; _colors = new(source._colors); name = source.name; }
    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public bool HasProperty(string name) => shader.properties.Contains(name);
    public void SetColor(string name, Color value) => _colors[name] = value;
    public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : Color.white;
    internal override Object CloneObject() { var m = (Material)base.CloneObject(); m._colors = new(_colors); return m; }
}

public class Font : Object
{
    Material? _material;
    public Font() { }
    public Font(string name) { this.name = name; }
    public Material material { get => _material ??= new Material(Shader.Find("GUI/Text Shader")!); set => _material = value; }
    public int fontSize { get; internal set; }
    public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new(fontnames.FirstOrDefault() ?? "Font") { fontSize = size };
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    static Texture2D? s_white;
    Color[] _pixels;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width; this.height = height; this.format = format;
        _pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
    }
    public TextureFormat format { get; }
    public static Texture2D whiteTexture => s_white is { } w && Alive(w) ? w : s_white = new Texture2D(4, 4) { name = "UnityWhite" };
    /// <summary>
    /// Coordinates outside the texture are silently dropped here. Unity instead clamps or repeats
    /// them according to wrapMode.
    /// </summary>
    public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
    public void SetPixels(Color[] colors) { if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be width * height."); colors.CopyTo(_pixels, 0); }
    /// <summary>
    /// Both Apply overloads do nothing, whereas in Unity they upload the pixel changes to the GPU
    /// copy of the texture.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t._pixels = (Color[])_pixels.Clone(); return t; }
}

public class Renderer : Component
{
    Material? _material;
    public bool enabled { get; set; } = true;
    public Material? sharedMaterial { get => _material; set => _material = value; }
    /// <summary>The world box around the unit mesh (a cube of size 1) under the transform.</summary>
    public Bounds bounds
    {
        get
        {
            // Unity takes bounds from the actual mesh, but this stub always assumes a unit cube
            // scaled by lossyScale.
            var box = new Obb(transform.position, transform.rotation, Obb.Abs(transform.lossyScale) * 0.5f);
            return new Bounds(box.C, box.AabbHalf() * 2);
        }
    }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }

[RequireComponent(typeof(MeshRenderer))]
public class TextMesh : Component
{
    public string text { get; set; } = "";
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public float characterSize { get; set; } = 1;
    public TextAnchor anchor { get; set; }
    public TextAlignment alignment { get; set; }
    public Color color { get; set; } = Color.white;
}

public class Camera : Behaviour { }

public class Animator : Behaviour
{
    readonly Dictionary<string, bool> _parameters = new();
    public bool GetBool(string name) => _parameters.TryGetValue(name, out var v) && v;
    public void SetBool(string name, bool value) => _parameters[name] = value;
    /// <summary>A trigger stays set (the stand-in's animator plays no states that would consume it).</summary>
    public void SetTrigger(string name) => _parameters[name] = true;
}

public sealed class AudioClip : Object
{
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency == 0 ? 0 : (float)samples / frequency;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
}

public static class AudioSettings
{
    public static int outputSampleRate { get; set; } = 48000;
}

public class AudioSource : Behaviour
{
    bool _playing;
    float _startedAt;
    public AudioClip? clip { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float volume { get; set; } = 1;
    public bool isPlaying => _playing && (loop || clip == null || Time.unscaledTime - _startedAt < clip.length);
    public void Play() { _playing = true; _startedAt = Time.unscaledTime; }
    public void Stop() => _playing = false;
    void OnEnable() { if (playOnAwake && clip != null) Play(); }
}
