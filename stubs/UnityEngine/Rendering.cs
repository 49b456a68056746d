// Stand-in for the Unity engine: textures, PNG decoding, sprites, materials, renderers, cameras and Canvas.
using System;
using System.Linq;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20, R8 = 63 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

public class Texture : Object
{
    public virtual int width => 0;
    public virtual int height => 0;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public sealed class Texture2D : Texture
{
    private int w, h;
    private Color32[] pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
    {
        format = textureFormat;
        Reinitialize(width, height);
    }

    public override int width => w;
    public override int height => h;
    public TextureFormat format { get; private set; }
    public bool isReadable => true;

    internal override void ResetClone() => pixels = (Color32[])pixels.Clone();

    public bool Reinitialize(int width, int height)
    {
        w = Math.Max(0, width);
        h = Math.Max(0, height);
        pixels = new Color32[w * h];
        return true;
    }
    internal void SetDecoded(int width, int height, Color32[] data)
    {
        w = width;
        h = height;
        pixels = data;
        format = TextureFormat.RGBA32;
    }

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < w && y < h;
    public Color GetPixel(int x, int y) => Inside(x, y) ? pixels[y * w + x] : Color.clear;
    public void SetPixel(int x, int y, Color color) { if (Inside(x, y)) pixels[y * w + x] = color; }
    public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
    public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height.");
        Array.Copy(colors, pixels, pixels.Length);
    }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public static class ImageConversion
{
    // Decodes PNG (and what else StbImageSharp reads) into the texture, bottom row first.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null || data == null || data.Length == 0) return false;
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (image == null || image.Width <= 0 || image.Height <= 0) return false;
        var pixels = new Color32[image.Width * image.Height];
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        tex.SetDecoded(image.Width, image.Height, pixels);
        return true;
    }
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
}

public sealed class Sprite : Object
{
    private Sprite() { }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public Bounds bounds => new Bounds((rect.size * 0.5f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

    // The pivot is given normalised and kept in pixels, as Unity does.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
}

public sealed class Shader : Object
{
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }

    public Shader shader { get; set; }
    public Color color { get; set; } = Color.white;
}

public class Renderer : Component
{
    private Material shared, instance;

    public bool enabled { get; set; } = true;
    public int sortingOrder { get; set; }
    public string sortingLayerName { get; set; } = "Default";

    // The first read makes a material of this renderer's own.
    public Material material
    {
        get
        {
            if (instance is null)
            {
                instance = shared is null ? new Material((Shader)null) { name = "Default-Material" } : new Material(shared);
                instance.name += " (Instance)";
                shared = instance;
            }
            return instance;
        }
        set => shared = instance = value;
    }
    public Material sharedMaterial { get => shared; set { shared = value; instance = null; } }
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public sealed class SpriteRenderer : Renderer
{
    private Sprite current;

    public Sprite sprite
    {
        get => current;
        set
        {
            current = value;
            if (value is not null) size = value.bounds.size;
        }
    }
    public Color color { get; set; } = Color.white;
    public bool flipX { get; set; }
    public bool flipY { get; set; }
    public Vector2 size { get; set; }

    public override Bounds bounds
    {
        get
        {
            if (current is null) return base.bounds;
            Bounds b = current.bounds;
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
        }
    }
}

public sealed class LineRenderer : Renderer
{
    private Vector3[] positions = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public int positionCount
    {
        get => positions.Length;
        set => Array.Resize(ref positions, Math.Max(0, value));
    }

    internal override void ResetClone() => positions = (Vector3[])positions.Clone();

    public void SetPosition(int index, Vector3 position)
    {
        if (index < 0 || index >= positions.Length) Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds!");
        else positions[index] = position;
    }
    public Vector3 GetPosition(int index) => index >= 0 && index < positions.Length ? positions[index] : Vector3.zero;
    public void SetPositions(Vector3[] newPositions) => Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));
}

public sealed class Camera : Behaviour
{
    public static Camera main =>
        (Camera)Object.all.FirstOrDefault(o => o is Camera c && !c.destroyed && c.isActiveAndEnabled && !c.go.IsAsset && c.CompareTag("MainCamera"));

    public bool orthographic { get; set; } = true;
    public float orthographicSize { get; set; } = 5f;

    // Orthographic mapping: the screen centre is the camera position, the screen height spans 2 * orthographicSize.
    private float UnitsPerPixel => 2f * orthographicSize / Screen.height;
    public Vector3 ScreenToWorldPoint(Vector3 position)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x + (position.x - Screen.width / 2f) * UnitsPerPixel, c.y + (position.y - Screen.height / 2f) * UnitsPerPixel, c.z + position.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 c = transform.position;
        return new Vector3((position.x - c.x) / UnitsPerPixel + Screen.width / 2f, (position.y - c.y) / UnitsPerPixel + Screen.height / 2f, position.z - c.z);
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public bool overrideSorting { get; set; }
}
