// Stand-in for the Unity engine: GameObject (components, activation, destruction of a hierarchy).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal List<Component> components = new List<Component>();
    internal bool isAsset, dontDestroy;
    internal Scene ownScene;
    private bool active = true;

    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        ownScene = SceneManager.GetActiveScene();
        transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
        foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public Transform transform { get; internal set; }
    /// <summary>
    /// Any int is accepted here, whereas Unity logs an error for a layer outside 0 to 31; since
    /// Physics2D shifts 1 by this value, a layer of 32 acts as layer 0.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is stored here, whereas Unity reports an error for a tag that is not defined in
    /// the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    /// <summary>
    /// An undefined tag simply compares unequal in this stub, whereas Unity's CompareTag also logs
    /// an error for it.
    /// </summary>
    public bool CompareTag(string tag) => this.tag == tag;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parentRaw is null || transform.parentRaw.gameObject.activeInHierarchy);
    public Scene scene => IsAsset ? default : Root.dontDestroy ? SceneManager.dontDestroyScene : Root.ownScene;

    internal GameObject Root => transform.root.gameObject;
    internal bool IsAsset => Root.isAsset;
    internal bool IsLive => !destroyed && activeInHierarchy && !IsAsset;
    internal override bool InScene => !IsAsset && activeInHierarchy;

    internal Component Attach(Component c)
    {
        c.go = this;
        components.Add(c);
        c.OnAttach();
        return c;
    }

    public static GameObject Find(string name) => all.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.IsLive);

    public void SetActive(bool value)
    {
        if (active == value || destroyed) return;
        bool was = IsLive;
        active = value;
        if (was == IsLive) return;
        if (was) Deactivate(); else Activate();
    }

    // This object became live: wake the behaviours of its active subtree.
    internal void Activate()
    {
        foreach (Component c in components.ToArray()) (c as MonoBehaviour)?.Wake();
        foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Activate();
    }

    internal void Deactivate()
    {
        foreach (Component c in components.ToArray()) (c as MonoBehaviour)?.Sleep();
        foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Deactivate();
    }

    private IEnumerable<GameObject> Tree() => transform.children.ToArray().SelectMany(c => c.gameObject.Tree()).Prepend(this);

    // OnDisable for the whole hierarchy, then OnDestroy, then every part is marked destroyed.
    internal override void DestroyNow()
    {
        if (destroyed) return;
        GameObject[] tree = Tree().ToArray();
        foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) (c as MonoBehaviour)?.Sleep();
        foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) (c as MonoBehaviour)?.Finish();
        transform.Link(null);
        foreach (GameObject g in tree)
        {
            foreach (Component c in g.components) c.destroyed = true;
            g.destroyed = true;
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType)) return GetComponent(componentType);
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (IsLive) (c as MonoBehaviour)?.Wake();
        return c;
    }

    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    private IEnumerable<T> InChildren<T>(bool includeInactive) =>
        includeInactive || activeInHierarchy
            ? components.ToArray().OfType<T>().Concat(transform.children.ToArray().SelectMany(c => c.gameObject.InChildren<T>(includeInactive)))
            : Enumerable.Empty<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t is not null; t = t.parentRaw)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.components.OfType<T>().FirstOrDefault() is T found) return found;
        return default;
    }
}
