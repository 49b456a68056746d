// Stand-in for the Unity engine: Object (fake null, Destroy, Instantiate, Find).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    // Every object in creation order; destroyed ones are dropped at the end of a frame.
    internal static readonly List<Object> all = new List<Object>();
    private static int nextId;
    private int instanceId;
    private string objectName = "";
    internal bool destroyed;

    public Object() => Register();

    internal void Register()
    {
        instanceId = ++nextId;
        destroyed = false;
        all.Add(this);
    }

    public virtual string name { get => objectName; set => objectName = value; }
    public override string ToString() => $"{name} ({GetType().FullName})";

    // Unity's "fake null": a destroyed object compares equal to null.
    internal static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => instanceId;

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!Alive(obj)) return;
        if (t > 0f) EngineLoop.delayedDestroys.Add((obj, Time.timeD + t));
        else EngineLoop.pendingDestroys.Add(obj);
    }
    internal virtual void DestroyNow() => destroyed = true;

    public static void DontDestroyOnLoad(Object target)
    {
        // Any object in a hierarchy marks that hierarchy's root to survive here, whereas Unity
        // only does this for root GameObjects and warns otherwise.
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (Alive(go) && !go.IsAsset) go.Root.dontDestroy = true;
    }

    internal virtual bool InScene => true;
    public static T[] FindObjectsOfType<T>() where T : Object => all.ToArray().OfType<T>().Where(o => !o.destroyed && o.InScene).ToArray();
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, position, rotation);

    // A GameObject is copied with its children and components (member-wise), then woken as a scene object.
    private static Object Clone(Object original, Vector3 position, Quaternion rotation)
    {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        // Only a GameObject or a Component can be cloned here, whereas Unity's Instantiate also
        // copies other objects such as a Material.
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject root = CloneTree(source, map);
        root.name = source.name + "(Clone)";
        root.ownScene = SceneManager.GetActiveScene();
        root.transform.position = position;
        root.transform.rotation = rotation;
        if (root.IsLive) root.Activate();
        return map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var go = (GameObject)source.MemberwiseClone();
        go.Register();
        go.isAsset = go.dontDestroy = false;
        go.components = new List<Component>();
        map[source] = go;
        foreach (Component c in source.components)
        {
            // This is a shallow copy: apart from the LineRenderer positions below, references to
            // other objects of the source hierarchy and any arrays or lists stay shared with the
            // source, whereas Unity remaps them to the copies.
            var copy = (Component)c.MemberwiseClone();
            copy.Register();
            if (copy is Transform transform) { transform.parentRaw = null; transform.children = new List<Transform>(); }
            if (copy is LineRenderer line) line.positions = (Vector3[])line.positions.Clone();
            map[c] = go.Attach(copy);
        }
        go.transform = (Transform)map[source.transform];
        foreach (Transform child in source.transform.children) CloneTree(child.gameObject, map).transform.Link(go.transform);
        return go;
    }
}
