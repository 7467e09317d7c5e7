// Stand-in for Unity's UnityEngine (not the real engine): objects, components, transforms, the lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Only when the argument is an unreadable Object does the stub drop it, which is also what Unity
/// does. [Unity itself ignores Destroy on an already destroyed object.]
/// </summary>
public class Object {
    internal bool dead;
    public virtual string name { get; set; } = "";
    public static bool operator ==(Object a, Object b) => a is null ? b is null || b.dead : b is null ? a.dead : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null || o.dead);
    public override bool Equals(object o) => o is Object x ? this == x : o is null && dead;
    public override int GetHashCode() => base.GetHashCode();
    // Takes effect at the end of the frame.
    public static void Destroy(Object obj) { if (obj) World.doomed.Add(obj); }
    public static void DestroyImmediate(Object obj) { if (obj) World.Kill(obj); }
    /// <summary>
    /// A child object here marks its topmost ancestor to be kept. Unity keeps only root objects and
    /// components on them, and for a child it warns instead.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { var go = target as GameObject ?? (target as Component)?.gameObject; if (go) go.transform.Root().gameObject.keep = true; }
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum Space { World, Self }

// Lower runs first.
public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) => this.order = order; }
public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

public sealed class GameObject : Object {
    internal readonly List<Component> comps = new();
    internal bool keep, active = true;
    public Transform transform { get; }
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { this.name = name; World.objects.Add(this); transform = AddComponent<Transform>(); }
    public bool activeSelf => active;
    internal bool activeInHierarchy => active && (transform.par is null || transform.par.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (active != value) { active = value; World.SyncTree(transform); } }
    public static GameObject CreatePrimitive(PrimitiveType type) {
        // The renderer gets a size vector rather than a mesh, and every primitive gets a plain
        // Collider and no MeshFilter. Unity adds a MeshFilter and a shape-matched collider such as
        // BoxCollider.
        var go = new GameObject(type.ToString()); var r = go.AddComponent<MeshRenderer>();
        r.mesh = type == PrimitiveType.Quad ? new(1, 1, 0) : type == PrimitiveType.Plane ? new(10, 0, 10)
            : type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new(1, 2, 1) : Vector3.one;
        r.sharedMaterial = new Material(Shader.Find("Standard"));
        go.AddComponent<Collider>(); return go;
    }
    // Awake, then OnEnable, at once.
    public T AddComponent<T>() where T : Component {
        var c = (T)Activator.CreateInstance(typeof(T), true);
        c.gameObject = this; comps.Add(c);
        // Awake runs here even when the GameObject is inactive, while Unity holds it back until
        // the object first becomes active.
        if (c is Behaviour b) { World.behaviours.Add(b); World.Call(b, World.Awake); b.awoken = true; b.Sync(); }
        return c;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (!c.dead && c is T t) return t; return default; }
    public T GetComponentInChildren<T>(bool includeInactive = false) {
        foreach (var tr in transform.All())
            if (includeInactive || tr.gameObject.activeInHierarchy) { T c = tr.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Collider : Component { }

public class Behaviour : Component {
    bool en = true;
    internal bool awoken, on, started;
    public bool enabled { get => en; set { en = value; Sync(); } }
    internal bool Live => !dead && en && gameObject.activeInHierarchy;
    // Calls OnEnable/OnDisable when the enabled-and-active state changes.
    internal void Sync() { if (awoken && Live != on) { on = !on; World.Call(this, on ? World.OnEnable : World.OnDisable); } }
}

public class MonoBehaviour : Behaviour {
    internal int depth;
    /// <summary>
    /// There is no check for an inactive GameObject, so the first step runs here. Unity refuses in
    /// that case, logs an error and starts nothing.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine) {
        var c = new Coroutine { owner = this };
        c.stack.Push(routine); World.Step(c, true);
        if (!c.done) World.coroutines.Add(c);
        return c;
    }
    public void StopAllCoroutines() { foreach (var c in World.coroutines) if (c.owner == this) c.done = true; }
}

public class Transform : Component {
    internal Transform par;
    readonly List<Transform> kids = new();
    internal Transform() { }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => par; set => SetParent(value, true); }
    public void SetParent(Transform parent, bool worldPositionStays = true) {
        Vector3 pos = position, sc = lossyScale; Quaternion rot = rotation;
        Detach(); par = parent; par?.kids.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; localScale = par is null ? sc : Div(sc, par.lossyScale); }
        World.SyncTree(this);
    }
    Vector3 ToWorld(Vector3 p) { p = localPosition + localRotation * Vector3.Mul(localScale, p); return par is null ? p : par.ToWorld(p); }
    Vector3 ToLocal(Vector3 p) { if (!(par is null)) p = par.ToLocal(p); return Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale); }
    static Vector3 Div(Vector3 a, Vector3 b) => new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
    public Vector3 position { get => par is null ? localPosition : par.ToWorld(localPosition); set => localPosition = par is null ? value : par.ToLocal(value); }
    public Quaternion rotation { get => par is null ? localRotation : par.rotation * localRotation; set => localRotation = par is null ? value : Quaternion.Inverse(par.rotation) * value; }
    public Vector3 lossyScale => par is null ? localScale : Vector3.Mul(par.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward; public Vector3 right => rotation * Vector3.right; public Vector3 up => rotation * Vector3.up;
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
    { var q = Quaternion.Euler(xAngle, yAngle, zAngle); if (relativeTo == Space.Self) localRotation *= q; else rotation = q * rotation; }
    /// <summary>
    /// Matches direct children by exact name only; Unity's Find also walks a slash-separated path.
    /// </summary>
    public Transform Find(string n) { foreach (var k in kids) if (k.name == n) return k; return null; }
    public int childCount => kids.Count; public Transform GetChild(int index) => kids[index];
    internal void Detach() { par?.kids.Remove(this); par = null; }
    internal Transform Root() => par is null ? this : par.Root();
    internal IEnumerable<Transform> All() => new[] { this }.Concat(kids.ToArray().SelectMany(k => k.All()));
}

// Every live object and behaviour; lifecycle calls by reflection; destruction.
static class World {
    internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnGUI = 5, OnDisable = 6, OnDestroy = 7, Focus = 8;
    static readonly string[] names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy", "OnApplicationFocus" };
    static readonly Dictionary<Type, MethodInfo[]> methods = new();
    static readonly Dictionary<Type, int> orders = new();
    internal static readonly List<GameObject> objects = new(); internal static readonly List<Behaviour> behaviours = new();
    internal static readonly List<Coroutine> coroutines = new(); internal static readonly List<Object> doomed = new();
    static MethodInfo[] Methods(Type type) {
        if (methods.TryGetValue(type, out var m)) return m;
        m = new MethodInfo[names.Length];
        const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (int i = 0; i < names.Length; i++)
            for (Type t = type; m[i] == null && t != null && t != typeof(MonoBehaviour) && typeof(MonoBehaviour).IsAssignableFrom(t); t = t.BaseType)
                m[i] = t.GetMethod(names[i], f, null, i == Focus ? new[] { typeof(bool) } : Type.EmptyTypes, null);
        return methods[type] = m;
    }
    // Like Unity, an exception in a callback is logged and the frame goes on.
    internal static void Call(Behaviour b, int m, object arg = null) {
        try {
            object r = Methods(b.GetType())[m]?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, arg == null ? null : new[] { arg }, null);
            if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
        } catch (Exception e) { Debug.LogError(e.ToString()); }
    }
    // Live behaviours by DefaultExecutionOrder, then creation order.
    internal static List<Behaviour> Sorted() => behaviours.Where(b => !b.dead).OrderBy(b => Order(b.GetType())).ToList();
    static int Order(Type t) => orders.TryGetValue(t, out int o) ? o : orders[t] = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
    internal static void SyncTree(Transform t) { foreach (var x in t.All()) foreach (var b in x.gameObject.comps.OfType<Behaviour>().ToList()) b.Sync(); }
    // Resumes when what it waits on is over, never in the frame it yielded.
    internal static void Step(Coroutine c, bool first) {
        // A coroutine ends once its owner is disabled as well as when it is deactivated. In Unity,
        // setting enabled to false leaves its coroutines running.
        if (!first && (c.done || (c.done = !c.owner.Live) || Time.frameCount <= c.frame || c.wait is WaitForSeconds && Time.t < c.until
            || c.wait is AsyncOperation op && !op.isDone || c.wait is Coroutine k && !k.done)) return;
        try {
            while (c.stack.Count > 0) {
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator sub) { c.stack.Push(sub); continue; }
                c.wait = y; c.frame = Time.frameCount;
                if (y is WaitForSeconds w) c.until = Time.t + w.seconds;
                return;
            }
        } catch (Exception e) { Debug.LogError(e.ToString()); }
        c.done = true;
    }
    // OnDisable then OnDestroy on the object and all its children.
    internal static void Kill(Object o) {
        // Destroying a Transform is ignored without a message here; Unity reports an error for it.
        if (o.dead || o is Transform) return;
        if (o is GameObject g) {
            var all = g.transform.All().Select(t => t.gameObject).ToList(); var bs = all.SelectMany(x => x.comps.OfType<Behaviour>()).ToList();
            bs.ForEach(Off);
            foreach (var b in bs) Call(b, OnDestroy);
            foreach (var x in all) { x.dead = true; foreach (var c in x.comps) c.dead = true; }
            g.transform.Detach();
        } else if (o is Component c) {
            if (c is Behaviour b) { Off(b); Call(b, OnDestroy); }
            c.dead = true; c.gameObject.comps.Remove(c);
        } else o.dead = true;
    }
    static void Off(Behaviour b) { if (b.on) { b.on = false; Call(b, OnDisable); } }
    internal static void Flush() { while (doomed.Count > 0) { var d = doomed.ToList(); doomed.Clear(); d.ForEach(Kill); } }
    internal static void Unload() { foreach (var g in objects.ToList()) if (!g.dead && g.transform.par is null && !g.keep) Kill(g); Flush(); }
    internal static void Compact() { objects.RemoveAll(g => g.dead); behaviours.RemoveAll(b => b.dead); coroutines.RemoveAll(c => c.done); }
    internal static void Clear() {
        foreach (var g in objects) { g.dead = true; foreach (var c in g.comps) c.dead = true; }
        objects.Clear(); behaviours.Clear(); coroutines.Clear(); doomed.Clear();
    }
}
