// Stand-in for the Unity engine: textures, PNG decoding, sprites, materials, renderers and Canvas.
using System;
using System.Linq;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }

public class Texture : Object
{
    public virtual int width => 0;
    public virtual int height => 0;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public sealed class Texture2D : Texture
{
    private int w, h;
    private Color32[] pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
    {
        w = Math.Max(0, width);
        h = Math.Max(0, height);
        pixels = new Color32[w * h];
    }

    public override int width => w;
    public override int height => h;

    internal void SetDecoded(int width, int height, Color32[] data)
    {
        w = width;
        h = height;
        pixels = data;
    }

    private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < w && y < h;
    /// <summary>
    /// Coordinates outside the texture give clear here, whereas Unity clamps or repeats them
    /// according to the wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => Inside(x, y) ? pixels[y * w + x] : Color.clear;
    public void SetPixel(int x, int y, Color color) { if (Inside(x, y)) pixels[y * w + x] = color; }
    public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
    public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height.");
        Array.Copy(colors, pixels, pixels.Length);
    }
    /// <summary>
    /// This has no effect here: nothing is uploaded, and the pixels stay readable even when
    /// makeNoLongerReadable is true, unlike in Unity.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public static class ImageConversion
{
    // Decodes PNG (and what else StbImageSharp reads) into the texture, bottom row first.
    public static bool LoadImage(this Texture2D tex, byte[] data)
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
}

public sealed class Sprite : Object
{
    private Sprite() { }

    public Texture2D texture { get; private set; }

    /// <summary>
    /// Only the texture is kept; rect, pivot and pixelsPerUnit are ignored, whereas Unity's sprite
    /// keeps them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite { texture = texture };
}

public class Material : Object
{
    public Color color { get; set; } = Color.white;
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    /// <summary>
    /// This is a plain property that starts null here, whereas Unity's renderer.material returns an
    /// instance copied from the shared material.
    /// </summary>
    public Material material { get; set; }
}

public sealed class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
}

public sealed class LineRenderer : Renderer
{
    internal Vector3[] positions = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public int positionCount
    {
        get => positions.Length;
        set => Array.Resize(ref positions, Math.Max(0, value));
    }

    public void SetPosition(int index, Vector3 position)
    {
        if (index < 0 || index >= positions.Length) Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds!");
        else positions[index] = position;
    }
    public Vector3 GetPosition(int index) => index >= 0 && index < positions.Length ? positions[index] : Vector3.zero;
}

public enum RenderMode { ScreenSpaceOverlay }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
