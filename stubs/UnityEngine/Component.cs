// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and the lookup of message methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject go;

    /// <summary>
    /// A destroyed component still returns its GameObject here, while Unity throws a
    /// MissingReferenceException when gameObject is read from a destroyed component.
    /// </summary>
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }

    public T GetComponent<T>() => go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

    internal virtual void OnAttach() { }
    internal override bool InScene => go.InScene;

    internal override void DestroyNow()
    {
        if (destroyed) return;
        if (this is Transform) { Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead."); return; }
        if (this is MonoBehaviour mb) { mb.Sleep(); mb.Finish(); }
        go.components.RemoveAll(c => ReferenceEquals(c, this));
        destroyed = true;
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            EnabledChanged();
        }
    }
    internal virtual void EnabledChanged() { }
}

// Message methods are looked up by name on the instance type and its bases, public or not.
internal static class Messages
{
    internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, FixedUpdate = 5, OnDisable = 6, OnDestroy = 7;
    private static readonly string[] names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDisable", "OnDestroy" };
    private static readonly Dictionary<Type, MethodInfo[]> byType = new Dictionary<Type, MethodInfo[]>();
    private static readonly Dictionary<(Type, string), MethodInfo> byName = new Dictionary<(Type, string), MethodInfo>();

    internal static MethodInfo[] For(Type type)
    {
        if (!byType.TryGetValue(type, out MethodInfo[] found)) byType[type] = found = names.Select(n => Find(type, n)).ToArray();
        return found;
    }

    internal static MethodInfo Find(Type type, string name)
    {
        if (byName.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; t != null && found == null; t = t.BaseType)
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return byName[(type, name)] = found;
    }

    // A throwing message is logged, as Unity does, and the frame goes on.
    internal static object Call(MethodInfo method, Object target)
    {
        try { return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Debug.LogException(e, target); return null; }
    }
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal bool awoken, started, notified;
    internal MethodInfo[] messages;

    internal override void OnAttach()
    {
        messages = Messages.For(GetType());
        behaviours.Add(this);
    }

    internal object Call(int message) => messages[message] == null ? null : Messages.Call(messages[message], this);

    internal void Wake()
    {
        if (destroyed || !go.IsLive) return;
        if (!awoken) { awoken = true; Call(Messages.Awake); }
        if (enabled && !notified && !destroyed && go.IsLive) { notified = true; Call(Messages.OnEnable); }
    }

    // The object went inactive or is being destroyed: coroutines and invokes end with it.
    internal void Sleep()
    {
        if (notified) { notified = false; Call(Messages.OnDisable); }
        StopAllCoroutines();
        CancelInvoke();
    }

    internal void Finish()
    {
        if (!awoken) return;
        awoken = false;
        Call(Messages.OnDestroy);
    }

    internal override void EnabledChanged()
    {
        if (!awoken || !go.IsLive) return;
        if (enabled) Wake();
        else if (notified) { notified = false; Call(Messages.OnDisable); }
    }

    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) => routine?.Stop();
    public void StopAllCoroutines() { foreach (Coroutine c in EngineLoop.coroutines) if (ReferenceEquals(c.owner, this)) c.Stop(); }

    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        EngineLoop.invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, due = Time.timeD + time, rate = repeatRate });
    public void CancelInvoke() => CancelInvoke(null);
    public void CancelInvoke(string methodName) { foreach (var i in Invocations(methodName)) i.canceled = true; }
    private IEnumerable<EngineLoop.Invocation> Invocations(string methodName) =>
        EngineLoop.invokes.Where(i => ReferenceEquals(i.owner, this) && !i.canceled && (methodName == null || i.method == methodName));
}
