// Stand-in for the Unity engine: Transform and RectTransform (world values derived from the parent chain).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform parentRaw;
    internal List<Transform> children = new List<Transform>();
    private Vector3 localPos;
    private Quaternion localRot = Quaternion.identity;

    internal Transform() { }

    public Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value; }
    public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => parentRaw is null ? localPos : parentRaw.TransformPoint(localPos);
        set => localPos = parentRaw is null ? value : parentRaw.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentRaw is null ? localRot : parentRaw.rotation * localRot;
        set => localRot = parentRaw is null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Transform parent => parentRaw;
    public Transform root { get { Transform t = this; while (t.parentRaw is not null) t = t.parentRaw; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, parentRaw)) return;
        for (Transform t = parent; t is not null; t = t.parentRaw) if (ReferenceEquals(t, this)) return;
        Vector3 wp = position;
        Quaternion wr = rotation;
        GameObject g = gameObject;
        bool wasLive = g.IsLive, asset = g.IsAsset, keep = g.Root.dontDestroy;
        SceneManagement.Scene scene = g.scene;
        Link(parent);
        if (parent is null) { g.ownScene = scene; g.isAsset = asset; g.dontDestroy = keep; }
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
        }
        if (wasLive == g.IsLive) return;
        if (wasLive) g.Deactivate(); else g.Activate();
    }

    internal void Link(Transform parent)
    {
        if (parentRaw is not null) parentRaw.children.RemoveAll(c => ReferenceEquals(c, this));
        parentRaw = parent;
        parent?.children.Add(this);
    }

    public Transform Find(string n)
    {
        Transform current = this;
        foreach (string part in n.Split('/'))
            if ((current = current.children.FirstOrDefault(c => c.gameObject.name == part)) is null) return null;
        return current;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        // This stub applies only position and rotation, with no scale; Unity's TransformPoint also
        // applies localScale, and InverseTransformPoint undoes it.
        Vector3 p = localPos + localRot * point;
        return parentRaw is null ? p : parentRaw.TransformPoint(p);
    }
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 p = parentRaw is null ? point : parentRaw.InverseTransformPoint(point);
        return Quaternion.Inverse(localRot) * (p - localPos);
    }
}

public sealed class RectTransform : Transform
{
    internal RectTransform() { }

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
}
