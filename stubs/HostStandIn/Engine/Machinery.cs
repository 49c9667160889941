// The stand-in's own machinery (not part of any product): the object registry, Unity messages, clones, the frame
// loop, coroutines, keys, the IMGUI record, physics shapes, audio pull, the microphone and the message link seam.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dissonance;
using NAudio.Wave;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HostStandIn;

/// <summary>The registry of live objects and the engine's object plumbing (messages, clones, activation).</summary>
internal static class World
{
    internal static readonly SortedDictionary<int, Object> Live = new();

    internal static void Print(string level, object? message) => Console.WriteLine($"[{level,-7}: Unity Log] {message}");

    internal static bool Visible(Object o, bool includeInactive) => o switch
    {
        GameObject g => includeInactive ? !g.IsAsset : g.activeInHierarchy,
        Component c => includeInactive ? !c.gameObject.IsAsset : c.gameObject.activeInHierarchy,
        _ => true
    };


    internal static void ActivationChanged(GameObject go, bool before)
    {
        var after = go.activeInHierarchy;
        if (before == after) return;
        var all = new List<Component>();
        void Walk(GameObject g) { all.AddRange(g.components); foreach (var c in g.transform.children) Walk(c.gameObject); }
        Walk(go);
        foreach (var c in all.ToArray())
        {
            if (!Object.Alive(c) || c is Transform) continue;
            if (after) c.Wake();
            else if (c.awoken && c.Enabled) Messages.Call(c, "OnDisable");
        }
    }

    /// <summary>Clones a GameObject hierarchy: each component a shallow field copy, references into the hierarchy remapped.</summary>
    internal static GameObject CloneGameObject(GameObject original, Action<Transform>? place)
    {
        var map = new Dictionary<Object, Object>();
        GameObject Copy(GameObject src, Transform? parent)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go._active = src.activeSelf;
            map[src] = go;
            var t = go.transform;
            map[src.transform] = t;
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            if (parent is not null) { t._parent = parent; parent.children.Add(t); }
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneObject();
                copy.gameObject = go; copy.awoken = false;
                if (copy is MonoBehaviour mb) mb.started = false;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children) Copy(child.gameObject, t);
            return go;
        }
        var root = Copy(original, null);
        root.name = original.name + "(Clone)";
        foreach (var pair in map) if (pair.Value is Component c and not Transform) Remap(c, map);
        place?.Invoke(root.transform);
        root.sceneHandle = Scenes.Target;
        var all = root.GetComponentsInChildren<Component>(true);
        foreach (var c in all) if (c is not Transform && Object.Alive(c) && c.gameObject.activeInHierarchy) c.Wake();
        return root;
    }

    static void Remap(Component c, Dictionary<Object, Object> map)
    {
        object? Swap(object? v)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when a.Rank == 1 && !a.GetType().GetElementType()!.IsValueType:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Swap(arr.GetValue(i)), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Swap(e));
                    return list;
                case Array a: return a.Clone();
                default: return v;
            }
        }
        for (var type = c.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly || f.FieldType.IsArray || typeof(IList).IsAssignableFrom(f.FieldType))
                    f.SetValue(c, Swap(f.GetValue(c)));
    }
}

/// <summary>Finds and calls Unity messages (Awake, Update, OnGUI, ...) of any visibility, walking base types.</summary>
internal static class Messages
{
    static readonly Dictionary<(Type, string), MethodInfo?> s_cache = new();

    internal static MethodInfo? Find(Type type, string name)
    {
        if (s_cache.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && m == null; t = t.BaseType)
            m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == name && !x.IsAbstract && !x.ContainsGenericParameters);
        return s_cache[(type, name)] = m;
    }

    internal static object? Call(object target, string name, params object[] args)
    {
        var m = Find(target.GetType(), name);
        if (m == null) return null;
        try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }
}

/// <summary>Prefab assets: kept outside the scene (not found, not ticked, no physics, no Awake) until
/// instantiated; Resources.FindObjectsOfTypeAll sees them. Parent children to the prefab before adding
/// their components, so they never wake.</summary>
public static class Prefabs
{
    public static GameObject Create(string name) => new(name) { asset = true };
}

internal static class PhysicsWorld
{
    internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q != QueryTriggerInteraction.Ignore;
        return World.Live.Values.OfType<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger) &&
            (mask & (1 << c.gameObject.layer)) != 0 && c.gameObject.activeInHierarchy).ToList();
    }
}

/// <summary>An oriented box: centre, rotation and half extents along its own axes.</summary>
internal readonly struct Obb
{
    public readonly Vector3 C, H;
    public readonly Vector3[] A;
    public Obb(Vector3 c, Quaternion r, Vector3 h) { C = c; H = h; A = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward }; }
    public static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

    Vector3 Local(Vector3 p) { var d = p - C; return new(Vector3.Dot(d, A[0]), Vector3.Dot(d, A[1]), Vector3.Dot(d, A[2])); }
    Vector3 World(Vector3 l) => C + A[0] * l.x + A[1] * l.y + A[2] * l.z;

    public Vector3 AabbHalf() => new(
        Math.Abs(A[0].x) * H.x + Math.Abs(A[1].x) * H.y + Math.Abs(A[2].x) * H.z,
        Math.Abs(A[0].y) * H.x + Math.Abs(A[1].y) * H.y + Math.Abs(A[2].y) * H.z,
        Math.Abs(A[0].z) * H.x + Math.Abs(A[1].z) * H.y + Math.Abs(A[2].z) * H.z);

    float PointDistance(Vector3 l)
    {
        float dx = Math.Max(Math.Abs(l.x) - H.x, 0), dy = Math.Max(Math.Abs(l.y) - H.y, 0), dz = Math.Max(Math.Abs(l.z) - H.z, 0);
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Shortest distance from the segment to the box (0 when they touch); the distance is convex along the segment.</summary>
    public float SegmentDistance(Vector3 a, Vector3 b)
    {
        Vector3 la = Local(a), lb = Local(b);
        float lo = 0, hi = 1;
        for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
        {
            float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (PointDistance(la + (lb - la) * m1) <= PointDistance(la + (lb - la) * m2)) hi = m2; else lo = m1;
        }
        return Math.Min(PointDistance(la + (lb - la) * lo), Math.Min(PointDistance(la), PointDistance(lb)));
    }

    /// <summary>Slab test; a ray starting inside the box does not hit it.</summary>
    public bool Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
    {
        t = 0; normal = default;
        var o = Local(origin);
        var d = new Vector3(Vector3.Dot(dir, A[0]), Vector3.Dot(dir, A[1]), Vector3.Dot(dir, A[2]));
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > H[i]) return false; continue; }
            float t1 = (-H[i] - o[i]) / d[i], t2 = (H[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > enter) { enter = t1; axis = i; sign = d[i] > 0 ? -1 : 1; }
            exit = Math.Min(exit, t2);
        }
        if (axis < 0 || enter > exit || enter < 0) return false;
        t = enter; normal = A[axis] * sign;
        return true;
    }

    /// <summary>Separating axis test between two oriented boxes.</summary>
    public bool Overlaps(Obb o)
    {
        var axes = new List<Vector3>(A.Concat(o.A));
        foreach (var a in A) foreach (var b in o.A) { var c = Vector3.Cross(a, b); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
        var d = o.C - C;
        foreach (var ax in axes)
        {
            float ra = 0, rb = 0;
            for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(A[i], ax)) * H[i]; rb += Math.Abs(Vector3.Dot(o.A[i], ax)) * o.H[i]; }
            if (Math.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
        }
        return true;
    }

    /// <summary>The nearest point of the face facing up most (if walkable).</summary>
    public bool TopFace(Vector3 p, out Vector3 point, out Vector3 normal)
    {
        point = normal = default;
        int up = 0; float best = 0;
        for (int i = 0; i < 3; i++) if (Math.Abs(A[i].y) > Math.Abs(best)) { best = A[i].y; up = i; }
        if (Math.Abs(best) < 0.7f) return false;
        normal = A[up] * Math.Sign(best);
        var l = Local(p);
        var face = new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
        face[up] = H[up] * Math.Sign(best);
        point = World(face);
        return true;
    }
}

internal static class Scenes
{
    internal const int DontDestroy = -1;
    internal static int Next = 1, Target = 1;
    internal static readonly List<(int handle, string name)> Loaded = new() { (1, "SampleScene") };
    internal static readonly List<AsyncOperation> Pending = new();
}

/// <summary>Keys the player presses: a key pressed between frames reads as pressed during the next frame.</summary>
public static class Keys
{
    static readonly ConcurrentQueue<string> s_queued = new();
    internal static HashSet<string> Down = new();
    /// <summary>Presses a key by name (F6, F7, F8, Escape); it reads wasPressedThisFrame on the next frame.</summary>
    public static void Press(string key) => s_queued.Enqueue(key.ToLowerInvariant());
    internal static void BeginFrame()
    {
        Down = new();
        while (s_queued.TryDequeue(out var k)) Down.Add(k);
    }
}

/// <summary>The player loop: each frame runs Start, Update, LateUpdate, coroutines, OnGUI (Repaint), then end-of-frame coroutines.</summary>
public static class Loop
{
    /// <summary>Called when a loaded scene becomes live (after a frame), with its name, to build it.</summary>
    public static Action<string>? SceneLoading;
    /// <summary>Work queued from other threads, run at the start of the next frame on the frame's thread.</summary>
    public static readonly ConcurrentQueue<Action> MainThread = new();

    public static void Frame(float seconds)
    {
        Time.unscaledDeltaTime = Time.deltaTime = seconds;
        Time.unscaledTime += seconds;
        Time.realtimeSinceStartup += seconds;
        Time.frameCount++;
        Keys.BeginFrame();
        while (MainThread.TryDequeue(out var work)) Safe(work);
        var ops = Scenes.Pending.ToArray();
        Scenes.Pending.Clear();
        foreach (var op in ops) Safe(op.Complete);

        var behaviours = World.Live.Values.OfType<MonoBehaviour>().ToArray();
        foreach (var b in behaviours)
            if (Runs(b) && !b.started)
            {
                b.started = true;
                if (Messages.Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
        foreach (var b in behaviours) if (Runs(b) && b.started) Messages.Call(b, "Update");
        foreach (var b in behaviours) if (Runs(b) && b.started) Messages.Call(b, "LateUpdate");
        Coroutines.Tick(false);

        Gui.BeginFrame();
        Event.current = new Event { type = EventType.Repaint };
        try { foreach (var b in behaviours) if (Runs(b)) Messages.Call(b, "OnGUI"); }
        finally { Event.current = null!; Gui.EndFrame(); }
        Coroutines.Tick(true);
    }

    static bool Runs(MonoBehaviour b) => Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy;
    static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
}

internal static class Coroutines
{
    static readonly List<Coroutine> s_running = new();

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine(owner, routine);
        Step(c);
        if (!c.done) s_running.Add(c);
        return c;
    }

    internal static void Tick(bool endOfFrame)
    {
        foreach (var c in s_running.ToArray())
        {
            if (!c.done && (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy)) c.done = true;
            if (c.done || endOfFrame != c.wait is WaitForEndOfFrame || !Ready(c)) continue;
            Step(c);
        }
        s_running.RemoveAll(c => c.done);
    }

    static bool Ready(Coroutine c) => c.wait switch
    {
        WaitForEndOfFrame => true,
        AsyncOperation op => op.isDone,
        Coroutine other => other.done,
        _ => Time.frameCount > c.frame
    };

    static void Step(Coroutine c)
    {
        while (!c.done)
        {
            var top = c.stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); c.done = true; return; }
            if (!moved)
            {
                c.stack.Pop();
                if (c.stack.Count == 0) c.done = true;
                continue;
            }
            var y = top.Current;
            if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
            c.wait = y;
            c.frame = Time.frameCount;
            return;
        }
    }
}


/// <summary>What IMGUI drew on the last frame, and the player's pending click or text entry for the next one.</summary>
public static class Gui
{
    public sealed class Entry
    {
        public Entry(string kind, Rect rect, string text, bool enabled) { Kind = kind; Rect = rect; Text = text; Enabled = enabled; }
        public string Kind { get; }
        public Rect Rect { get; }
        public string Text { get; }
        public bool Enabled { get; }
        public override string ToString() => $"{Kind,-6} [{Rect.x:F0},{Rect.y:F0} {Rect.width:F0}x{Rect.height:F0}]{(Enabled ? "" : " (off)")} {Text.Replace("\n", " | ")}";
    }

    internal static List<Entry> Drawn = new();
    static string? s_click, s_fill, s_armedClick, s_armedFill;
    /// <summary>The entries drawn on the last complete frame, in drawing order.</summary>
    public static IReadOnlyList<Entry> LastFrame { get; private set; } = Array.Empty<Entry>();
    /// <summary>Whether the last requested click reached an enabled button with that label.</summary>
    public static bool LastClickHit { get; private set; }

    /// <summary>GUI.Button with this label (trimmed, case-insensitive) returns true on the next frame.</summary>
    public static void Click(string label) => s_click = label.Trim();
    /// <summary>The first GUI.TextField drawn on the next frame returns this text.</summary>
    public static void Fill(string text) => s_fill = text;
    /// <summary>The last frame's drawing as text, one entry a line.</summary>
    public static string Screen() => string.Join(Environment.NewLine, LastFrame.Where(e => e.Kind != "scroll" || e.Text.Length > 0));

    internal static void BeginFrame()
    {
        Drawn = new();
        GUI.ResetFrame();
        (s_armedClick, s_click) = (s_click, null);
        (s_armedFill, s_fill) = (s_fill, null);
        if (s_armedClick != null) LastClickHit = false;
    }
    internal static void EndFrame() { LastFrame = Drawn; s_armedClick = null; s_armedFill = null; }
    internal static bool TakeClick(string text)
    {
        if (s_armedClick == null || !string.Equals(text.Trim(), s_armedClick, StringComparison.OrdinalIgnoreCase)) return false;
        s_armedClick = null;
        LastClickHit = true;
        return true;
    }
    internal static string? TakeFill() { var f = s_armedFill; s_armedFill = null; return f; }
}

/// <summary>The audio mixer: pulls OnAudioFilterRead of the components on objects with a playing AudioSource.</summary>
public static class Audio
{
    /// <summary>Mixes one block of <paramref name="frames"/> interleaved frames at AudioSettings.outputSampleRate.</summary>
    public static float[] Pull(int frames, int channels = 2)
    {
        var mix = new float[frames * channels];
        foreach (var source in Object.FindObjectsOfType<AudioSource>())
        {
            if (!source.enabled || !source.isPlaying) continue;
            var block = new float[mix.Length];
            foreach (var c in source.GetComponents<MonoBehaviour>())
                if (c.enabled && Messages.Find(c.GetType(), "OnAudioFilterRead") != null) Messages.Call(c, "OnAudioFilterRead", block, channels);
            for (int i = 0; i < mix.Length; i++) mix[i] += block[i] * source.volume;
        }
        return mix;
    }
}

/// <summary>The seam for messages between processes (TcpLink over loopback); the host in this process delivers to itself directly.</summary>
public interface INetLink : IDisposable
{
    ulong LocalClientId { get; }
    void Send(ulong target, string messageName, byte[] payload, NetworkDelivery delivery);
}

public static class Net
{
    public static INetLink? Link { get; set; }
    /// <summary>Hands a message that arrived over the link to the named handlers, on the next frame's thread.</summary>
    public static void Receive(ulong sender, string messageName, byte[] payload) =>
        Loop.MainThread.Enqueue(() => NetworkManager.Singleton?.CustomMessagingManager?.Deliver(sender, messageName, payload));
}

/// <summary>The microphone: hands recorded samples to every DissonanceComms' subscribers (muting stops sending, not recording).</summary>
public static class Voice
{
    public static void Speak(float[] samples, int sampleRate, int channels = 1)
    {
        var format = new WaveFormat(sampleRate, 16, channels);
        foreach (var comms in UnityEngine.Object.FindObjectsOfType<DissonanceComms>())
            foreach (var s in comms.subscribers.ToArray()) s.ReceiveMicrophoneData(new ArraySegment<float>(samples), format);
    }
}
