// Stands in for the Unity engine's object model (Object, GameObject, components, transforms) in the game process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HostStandIn;

namespace UnityEngine;

public class Object
{
    static int s_next;
    internal int id;
    internal bool dead;
    string _name = "";

    public Object() { id = ++s_next; World.Live[id] = this; }
    internal static int NextId() => ++s_next;

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public int GetInstanceID() => id;
    /// <summary>
    /// The type shows without its namespace, so a GameObject prints as "name (GameObject)"; Unity
    /// prints the full type name, such as UnityEngine.GameObject.
    /// </summary>
    public override string ToString() => name + " (" + GetType().Name + ")";
    public override bool Equals(object? other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    internal static bool Alive(Object? o) => o is not null && !o.dead;
    public static implicit operator bool(Object? exists) => Alive(exists);
    public static bool operator ==(Object? a, Object? b)
    {
        if (a is null && b is null) return true;
        if (b is null) return !Alive(a);
        if (a is null) return !Alive(b);
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object? a, Object? b) => !(a == b);

    /// <summary>
    /// Destruction happens at once and the delay t is ignored; Unity defers Destroy until after the
    /// current update loop, and waits t seconds more when t is positive.
    /// </summary>
    public static void Destroy(Object? obj, float t = 0f) { if (Alive(obj)) obj!.DestroyNow(); }
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.sceneHandle = Scenes.DontDestroy;
    }

    internal virtual void DestroyNow() { Messages.Call(this, "OnDisable"); Messages.Call(this, "OnDestroy"); MarkDead(); }
    internal void MarkDead() { dead = true; World.Live.Remove(id); }

    /// <summary>A shallow copy registered as a new live object; subclasses copy what must not be shared.</summary>
    internal virtual Object CloneObject()
    {
        var copy = (Object)MemberwiseClone();
        copy.id = NextId(); copy.dead = false;
        World.Live[copy.id] = copy;
        return copy;
    }

    public static T Instantiate<T>(T original) where T : Object => original switch
    {
        GameObject go => (T)(Object)World.CloneGameObject(go, null),
        Component c => (T)(Object)World.CloneGameObject(c.gameObject, null).components[c.gameObject.components.IndexOf(c)],
        _ => Named((T)original.CloneObject(), original.name + "(Clone)")
    };
    static T Named<T>(T o, string name) where T : Object { o.name = name; return o; }
    public static T Instantiate<T>(T original, Transform? parent) where T : Object
    {
        var copy = Instantiate(original);
        var go = copy as GameObject ?? (copy as Component)?.gameObject;
        go?.transform.SetParent(parent, false);
        return copy;
    }
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform? parent)
    {
        var copy = World.CloneGameObject(original, t =>
        {
            t.SetParent(parent, false);
            t.SetPositionAndRotation(position, rotation);
        });
        return copy;
    }

    public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        World.Live.Values.OfType<T>().Where(o => World.Visible(o, includeInactive)).ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Messages.Call(o, "Awake"); Messages.Call(o, "OnEnable");
        return o;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal int sceneHandle = Scenes.Target;
    internal bool asset;
    internal bool _active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        var t = (Transform)Activator.CreateInstance(typeof(Transform), true);
        t.gameObject = this; t.awoken = true;
        this.components.Add(t);
        foreach (var type in components) AddComponent(type);
    }

    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;
    /// <summary>
    /// Any int is kept here, while Unity accepts only layers 0 to 31.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => !dead && _active && !IsAsset && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
    internal bool IsAsset => transform.root.gameObject.asset;
    public SceneManagement.Scene scene => new(transform.root.gameObject.sceneHandle);

    public void SetActive(bool value)
    {
        if (_active == value) return;
        var before = activeInHierarchy;
        _active = value;
        World.ActivationChanged(this, before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (activeInHierarchy) c.Wake();
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => Alive(c as Object))!;
    public Component? GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && Alive(c));
    public T[] GetComponents<T>() => components.OfType<T>().Where(c => Alive(c as Object)).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            if (!includeInactive && !go.activeInHierarchy && !go.IsAsset) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }
    /// <summary>
    /// Inactive objects are searched too, unlike Unity's parameterless GetComponentInParent, which
    /// skips GameObjects that are not active.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent!)
            if (t.gameObject.GetComponent<T>() is { } c) return c;
        return default!;
    }

    /// <summary>
    /// Only an exact name matches, while Unity also takes a hierarchy path with '/' separators.
    /// </summary>
    public static GameObject? Find(string name) =>
        World.Live.Values.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

    /// <summary>
    /// Every primitive gets a MeshRenderer and a BoxCollider but no MeshFilter or mesh; Unity adds
    /// a MeshFilter with the shape's mesh and a matching collider, such as a SphereCollider for a
    /// sphere.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")!);
        go.AddComponent<BoxCollider>();
        return go;
    }

    internal override void DestroyNow()
    {
        var before = activeInHierarchy;
        foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in Enumerable.Reverse(components.ToArray())) if (c is not Transform) c.Remove(before);
        transform.parent?.children.Remove(transform);
        components[0].MarkDead();
        MarkDead();
    }
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    internal bool awoken;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component? GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal bool Enabled => this is not Behaviour b || b.enabled;
    internal void Wake()
    {
        if (!awoken) { awoken = true; Messages.Call(this, "Awake"); }
        if (!dead && Enabled && gameObject.activeInHierarchy) Messages.Call(this, "OnEnable");
    }
    internal void Remove(bool wasActive)
    {
        if (awoken && wasActive && Enabled) Messages.Call(this, "OnDisable");
        if (awoken) Messages.Call(this, "OnDestroy");
        gameObject.components.Remove(this);
        MarkDead();
    }
    internal override void DestroyNow()
    {
        // Unity logs an error and leaves the Transform in place rather than throwing.
        if (this is Transform) throw new InvalidOperationException("A Transform cannot be destroyed on its own.");
        Remove(gameObject.activeInHierarchy);
    }
}

public class Behaviour : Component
{
    bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (awoken && !dead && gameObject.activeInHierarchy) Messages.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
    public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    public void StopCoroutine(Coroutine? routine) { if (routine != null) routine.done = true; }
}

public sealed class Transform : Component, IEnumerable
{
    internal Transform? _parent;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform? parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent is null ? this : _parent.root;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    public void SetParent(Transform? p) => SetParent(p, true);
    /// <summary>
    /// There is no check against a parent that is this transform or one of its descendants; Unity
    /// refuses such a parent and logs an error.
    /// </summary>
    public void SetParent(Transform? p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent)) return;
        var (position0, rotation0, scale0) = (position, rotation, lossyScale);
        var wasActive = gameObject.activeInHierarchy;
        if (_parent is not null && p is null) gameObject.sceneHandle = _parent.root.gameObject.sceneHandle;
        _parent?.children.Remove(this);
        _parent = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = position0; rotation = rotation0;
            var s = p?.lossyScale ?? Vector3.one;
            localScale = new(Div(scale0.x, s.x), Div(scale0.y, s.y), Div(scale0.z, s.z));
        }
        World.ActivationChanged(gameObject, wasActive);
    }
    static float Div(float a, float b) => b == 0 ? 0 : a / b;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { if ((worldPosition - position).sqrMagnitude > 0) rotation = Quaternion.LookRotation(worldPosition - position, worldUp); }

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 TransformPoint(Vector3 p)
    {
        var v = localRotation * Vector3.Scale(localScale, p) + localPosition;
        return _parent is null ? v : _parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var v = Quaternion.Inverse(localRotation) * ((_parent is null ? p : _parent.InverseTransformPoint(p)) - localPosition);
        return new(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
    }
    public Vector3 TransformVector(Vector3 v)
    {
        var w = localRotation * Vector3.Scale(localScale, v);
        return _parent is null ? w : _parent.TransformVector(w);
    }
}

public static class Resources
{
    static readonly Dictionary<string, Object> s_builtin = new();
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => World.Live.Values.OfType<T>().ToArray();
    /// <summary>
    /// A path that names nothing never fails here: a new empty object of type T is made, named by
    /// the path and cached. Unity loads a built-in asset that ships with the engine and reports an
    /// error when none is found.
    /// </summary>
    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        if (!s_builtin.TryGetValue(path, out var o) || !Object.Alive(o))
        {
            o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            s_builtin[path] = o;
        }
        return (T)o;
    }
}

public static class Debug
{
    public static void Log(object? message) => World.Print("Info", message);
    public static void LogError(object? message) => World.Print("Error", message);
    public static void LogException(Exception exception) => World.Print("Error", exception);
}
