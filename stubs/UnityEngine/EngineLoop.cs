// Stand-in for the Unity engine: the frame loop (stand-in only), Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class Time
{
    internal static double timeD, unscaledD;

    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
    public static float time => (float)timeD;
    public static float unscaledTime => (float)unscaledD;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }
}

// Runs frames for the host program and the tests; the plug-ins never call it.
public static class EngineLoop
{
    internal sealed class Invocation
    {
        internal MonoBehaviour owner;
        internal string method;
        internal double due;
        internal float rate;
        internal bool canceled;
    }

    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<Invocation> invokes = new List<Invocation>();
    internal static readonly List<Object> pendingDestroys = new List<Object>();
    internal static readonly List<(Object obj, double due)> delayedDestroys = new List<(Object, double)>();
    internal static readonly List<(int frame, Action complete)> pendingOperations = new List<(int, Action)>();

    public static void RunFrame(float deltaTime = 1f / 60f)
    {
        Time.unscaledDeltaTime = deltaTime;
        Time.deltaTime = deltaTime * Time.timeScale;
        Time.timeD += Time.deltaTime;
        Time.unscaledD += deltaTime;
        Time.frameCount++;

        List<MonoBehaviour> list = MonoBehaviour.behaviours;
        for (int i = 0; i < list.Count; i++)
        {
            MonoBehaviour b = list[i];
            if (b.started || !b.awoken || !b.enabled || b.destroyed || !b.go.IsLive) continue;
            b.started = true;
            if (b.Call(Messages.Start) is IEnumerator routine) b.StartCoroutine(routine);
        }
        // Physics and FixedUpdate run exactly once per frame, with the frame's own scaled delta,
        // before Update. Unity steps them on a fixed timestep, zero or more times per frame, and
        // Time.deltaTime there gives the fixed step.
        Rigidbody2D.Simulate(Time.deltaTime);
        Each(Messages.FixedUpdate);
        Each(Messages.Update);

        var due = pendingOperations.Where(p => p.frame < Time.frameCount).ToList();
        pendingOperations.RemoveAll(p => p.frame < Time.frameCount);
        foreach (var operation in due) operation.complete();

        foreach (Invocation call in invokes.ToArray())
        {
            if (call.canceled || Time.timeD < call.due) continue;
            if (call.rate > 0f) call.due += call.rate; else call.canceled = true;
            if (call.owner.destroyed) { call.canceled = true; continue; }
            var method = Messages.Find(call.owner.GetType(), call.method);
            if (method != null) Messages.Call(method, call.owner);
            else { call.canceled = true; Debug.LogError($"Trying to Invoke method: {call.owner.GetType().Name}.{call.method} couldn't be called."); }
        }

        int count = coroutines.Count;
        for (int i = 0; i < count; i++)
        {
            Coroutine c = coroutines[i];
            if (c.done) continue;
            if (c.owner.destroyed || !c.owner.go.IsLive) c.Stop();
            else if (c.Ready()) c.Step();
        }

        Each(Messages.LateUpdate);

        var expired = delayedDestroys.Where(d => d.due <= Time.timeD).ToList();
        delayedDestroys.RemoveAll(d => d.due <= Time.timeD);
        pendingDestroys.AddRange(expired.Select(d => d.obj));
        FlushDestroys();
        if (SceneManager.LoadPending()) FlushDestroys();

        Object.all.RemoveAll(o => o.destroyed);
        list.RemoveAll(b => b.destroyed);
        Rigidbody2D.bodies.RemoveAll(b => b.destroyed);
        Collider2D.colliders.RemoveAll(c => c.destroyed);
        coroutines.RemoveAll(c => c.done);
        invokes.RemoveAll(i => i.canceled);
        Input.EndFrame();
    }

    public static void RunFrames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) RunFrame(deltaTime);
    }

    public static bool RunUntil(Func<bool> condition, int maxFrames = 10000, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            RunFrame(deltaTime);
        }
        return condition();
    }

    private static void Each(int message)
    {
        List<MonoBehaviour> list = MonoBehaviour.behaviours;
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            MonoBehaviour b = list[i];
            if (b.started && b.messages[message] != null && b.enabled && !b.destroyed && b.go.IsLive) b.Call(message);
        }
    }

    private static void FlushDestroys()
    {
        while (pendingDestroys.Count > 0)
        {
            Object[] batch = pendingDestroys.ToArray();
            pendingDestroys.Clear();
            foreach (Object o in batch) if (!o.destroyed) o.DestroyNow();
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (!owner.go.IsLive)
        {
            Debug.LogError($"Coroutine couldn't be started: the game object '{owner.name}' is inactive.");
            return null;
        }
        var c = new Coroutine(owner, routine);
        coroutines.Add(c);
        c.Step();
        return c;
    }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    private object wait;
    private int frame;
    private double resumeAt;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    internal void Stop()
    {
        done = true;
        stack.Clear();
    }

    // Every wait lasts at least until the next frame.
    internal bool Ready() => Time.frameCount > frame && wait switch
    {
        WaitForSeconds w => Time.timeD >= resumeAt,
        Coroutine c => c.done,
        AsyncOperation op => op.isDone,
        _ => true,
    };

    // Runs up to the next yield; a yielded IEnumerator (CustomYieldInstruction too) runs nested.
    internal void Step()
    {
        while (!done && stack.Count > 0)
        {
            IEnumerator e = stack.Peek();
            bool moved;
            try { moved = e.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex, owner); Stop(); return; }
            if (done) return;
            if (!moved) { stack.Pop(); continue; }
            object current = e.Current;
            if (current is IEnumerator nested) { stack.Push(nested); continue; }
            wait = current;
            frame = Time.frameCount;
            if (current is WaitForSeconds w) resumeAt = Time.timeD + w.seconds;
            return;
        }
        done = true;
    }
}

public class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public sealed class WaitUntil : CustomYieldInstruction
{
    private readonly Func<bool> predicate;
    public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
    public override bool keepWaiting => !predicate();
}

public class AsyncOperation : YieldInstruction
{
    private Action<AsyncOperation> handlers;

    public bool isDone { get; private set; }

    // A handler added after completion runs at once.
    public event Action<AsyncOperation> completed
    {
        add { if (isDone) value?.Invoke(this); else handlers += value; }
        remove => handlers -= value;
    }

    internal void Complete()
    {
        isDone = true;
        Action<AsyncOperation> run = handlers;
        handlers = null;
        foreach (Action<AsyncOperation> h in run?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { h(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
