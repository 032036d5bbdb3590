// Stand-in för Unity (UnityEngine), inte motorn: de medlemmar som modden och de andra stand-ins anropar, enkelt gjorda.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; } = "";

    // Ett förstört objekt är lika med null.
    public static bool operator ==(Object a, Object b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static GameObject Instantiate(GameObject original, Transform parent) => Clone(original, parent, null);
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Clone(original, null, (position, rotation));
    /// <summary>
    /// Destruction happens at once here, while Unity's Destroy waits until the end of the frame.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj)
    {
        if (obj is Component c && c.gameObject.components.Remove(c)) c.Kill();
        if (obj is GameObject go && go != null) foreach (var t in go.transform.Walk().ToList()) t.gameObject.Remove();
    }

    public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).kept = true;

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    // Referenser inom originalet pekas om till klonens objekt; listor kopieras.
    private static GameObject Clone(GameObject original, Transform parent, (Vector3, Quaternion)? place)
    {
        var map = new Dictionary<Object, Object>();
        var root = CloneTree(original.transform, map);
        // Every instance field is copied, private ones included, and only generic lists are
        // rebuilt, so arrays stay shared with the original; Unity copies only serialized fields
        // and gives the clone its own arrays.
        foreach (var copy in map.Values.OfType<Component>().Where(c => c is not Transform))
            for (var type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, Remap(field.GetValue(copy), map));
        root.transform.SetParent(parent, false);
        if (place is { } at) (root.transform.position, root.transform.rotation) = at;
        if (root.activeInHierarchy) root.Awaken();
        return root;
    }

    private static GameObject CloneTree(Transform source, Dictionary<Object, Object> map)
    {
        var from = source.gameObject;
        // Clones keep the original name, without the (Clone) suffix Unity adds.
        var go = new GameObject(from.name) { tag = from.tag, layer = from.layer, activeSelf = from.activeSelf };
        (map[from], map[source]) = (go, go.transform);
        (go.transform.localPosition, go.transform.localRotation, go.transform.localScale) = (source.localPosition, source.localRotation, source.localScale);
        foreach (var c in from.components.Where(c => c is not Transform))
        {
            var copy = (Component)c.MemberwiseClone();
            copy.gameObject = go;
            (copy as MonoBehaviour)?.Fresh();
            go.components.Add(copy);
            map[c] = copy;
        }
        foreach (var child in source.children) CloneTree(child, map).transform.SetParent(go.transform, false);
        return go;
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
        if (value is not IList list || !value.GetType().IsGenericType) return value;
        var copy = (IList)Activator.CreateInstance(value.GetType());
        foreach (var item in list) copy.Add(Remap(item, map));
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();
    internal bool kept;

    public GameObject(string name = "")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Live.Add(this);
    }

    public Transform transform { get; }
    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only Awake can follow; unlike Unity, no OnEnable or OnDisable is called, and the same holds
    /// for Behaviour.enabled, a plain field.
    /// </summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
        if (activeInHierarchy) Awaken();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        if (activeInHierarchy) component.Awaken();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

    internal void Awaken()
    {
        foreach (var t in transform.Walk().Where(t => t.gameObject.activeInHierarchy).ToList())
            foreach (var component in t.gameObject.components.ToList()) component.Awaken();
    }

    internal void Remove()
    {
        transform.SetParent(null, false);
        Live.Remove(this);
        destroyed = true;
        foreach (var component in components) component.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    internal virtual void Awaken() { }
    internal virtual void Kill() => destroyed = true;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component { public bool enabled = true; }

// Meddelandena (Awake, Start, Update ...) anropas vid namn.
public class MonoBehaviour : Behaviour
{
    private bool awoken, started;

    internal void Fresh() => awoken = started = false;

    internal override void Awaken()
    {
        if (awoken) return;
        awoken = true;
        Call("Awake");
    }

    internal override void Kill()
    {
        base.Kill();
        if (awoken) Call("OnDestroy");
    }

    internal void Step(string message)
    {
        if (!awoken || destroyed || !enabled || !gameObject.activeInHierarchy || started == (message == "Start")) return;
        started = true;
        Call(message);
    }

    private void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
}

// En bildruta, och en scenladdning som förstör allt utom DontDestroyOnLoad.
public static class Engine
{
    public static void Frame()
    {
        // FixedUpdate runs exactly once per frame and after Update, whereas Unity runs it zero or
        // more times on a fixed timestep before Update; there is no physics and there are no
        // coroutines.
        foreach (var message in new[] { "Start", "Update", "FixedUpdate", "LateUpdate" })
            foreach (var behaviour in GameObject.Live.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()))
                behaviour.Step(message);
    }

    public static void LoadScene()
    {
        foreach (var go in GameObject.Live.Where(g => g.transform.parent == null && !g.kept).ToList()) Object.Destroy(go);
    }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// Only world position and rotation are kept, not scale, which Unity also preserves.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        var (worldPosition, worldRotation) = (position, rotation);
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) (position, rotation) = (worldPosition, worldRotation);
    }

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 TransformPoint(Vector3 point)
    {
        var local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parent == null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }

    public bool IsChildOf(Transform other) => this == other || (parent != null && parent.IsChildOf(other));

    internal IEnumerable<Transform> Walk() => children.ToList().SelectMany(c => c.Walk()).Prepend(this);
}

public class Renderer : Component { public bool enabled = true; public Material[] sharedMaterials = new Material[0]; }

public sealed class MeshRenderer : Renderer { }
public sealed class SkinnedMeshRenderer : Renderer { }
public sealed class MeshFilter : Component { public Mesh sharedMesh; }
public sealed class Mesh : Object { public Bounds bounds; }
public sealed class Rigidbody : Component { }
public class Collider : Component { public bool enabled = true; }
public sealed class BoxCollider : Collider { public Vector3 size = Vector3.one; }
public struct RaycastHit { public Vector3 point; }

public sealed class Material : Object
{
    private readonly Dictionary<int, float> floats;

    public Material(Dictionary<int, float> properties) => floats = properties;
    public Material(Material source) => floats = new Dictionary<int, float>(source.floats);

    public bool HasProperty(int id) => floats.ContainsKey(id);
    public void SetFloat(int id, float value) => floats[id] = value;
}

/// <summary>
/// Two different names can hash to the same ID, which Unity never gives.
/// </summary>
public static class Shader { public static int PropertyToID(string name) => name.GetHashCode(); }
/// <summary>
/// Only these two layers exist, at 0 and 1; any other name gives -1, as in Unity.
/// </summary>
public static class LayerMask { public static int NameToLayer(string layerName) => Array.IndexOf(new[] { "Default", "PhysGrabObject" }, layerName); }

/// <summary>
/// This is fixed at 0.02, while Unity reports the real frame time.
/// </summary>
public static class Time { public static float deltaTime => 0.02f; }
public static class Random
{
    private static readonly System.Random Source = new();
    public static float value => (float)Source.NextDouble();
}

public static class Mathf
{
    public static float Abs(float f) => Math.Abs(f);
    public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Math.Clamp((value - a) / (b - a), 0f, 1f);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
    public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
    public static Vector3 operator -(Vector3 a) => -(N.Vector3)a;
    public static Vector3 operator *(Vector3 a, float d) => (N.Vector3)a * d;
    public static Vector3 operator /(Vector3 a, float d) => (N.Vector3)a / d;
    public static Vector3 Scale(Vector3 a, Vector3 b) => (N.Vector3)a * b;
    public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a, b);
    public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
    public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    private N.Quaternion q;

    public static Quaternion identity => new() { q = N.Quaternion.Identity };
    public static Quaternion Euler(float x, float y, float z) =>
        new() { q = N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f) };
    public static Quaternion Inverse(Quaternion rotation) => new() { q = N.Quaternion.Inverse(rotation.q) };
    public static float Angle(Quaternion a, Quaternion b) => 2f * MathF.Acos(Math.Min(1f, Math.Abs(N.Quaternion.Dot(a.q, b.q)))) * 180f / MathF.PI;
    public static Quaternion operator *(Quaternion a, Quaternion b) => new() { q = a.q * b.q };
    public static Vector3 operator *(Quaternion rotation, Vector3 point) => N.Vector3.Transform(point, rotation.q);
}

public struct Bounds
{
    public Vector3 center, extents;

    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size / 2f);

    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Encapsulate(Vector3 point)
    {
        N.Vector3 low = N.Vector3.Min(min, point), high = N.Vector3.Max(max, point);
        (center, extents) = ((low + high) / 2f, (high - low) / 2f);
    }
}
