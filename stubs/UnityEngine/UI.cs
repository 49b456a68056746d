// Stand-in for the Unity engine: the UI components (UnityEngine.UI).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ScaleWithScreenSize = 1 }

    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
}

/// <summary>
/// This stub GraphicRaycaster is empty and finds nothing; Unity's raycasts UI graphics under the
/// pointer.
/// </summary>
public class GraphicRaycaster : UIBehaviour { }

public abstract class Graphic : UIBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic { }

public class Text : Graphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
}

public class Button : UIBehaviour
{
    public class ButtonClickedEvent : UnityEvent { }

    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
}
