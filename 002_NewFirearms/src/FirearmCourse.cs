/*
 * Builds a screen-space results panel at runtime and provides dummy targets for a firearm course.
 * FirearmCourseResults creates its canvas, panel, texts and two buttons on the first Show call,
 * then refreshes the localized title, reason-and-time line and best time on every call.
 * FirearmCourseTarget draws its own 16x32 sprite. It takes damage only from a shooter holding the
 * gun it was created for, and it releases its generated texture and sprite when destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace NewFirearms
{
    public class FirearmCourseResults : MonoBehaviour
    {
        private Text title;
        private Text status;
        private Text score;

        internal static string FormatTime(float seconds)
        {
            // Negative times are clamped to zero, and the minutes come from total minutes, so
            // 125.7 s gives "02:05" and 3700 s gives "61:40".
            var span = TimeSpan.FromSeconds(Mathf.Max(0, seconds));
            return ((int)span.TotalMinutes).ToString("00") + ":" + span.Seconds.ToString("00");
        }

        private void BuildResultsPanel()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases that have a
            // lower order.
            canvas.sortingOrder = 30000;
            gameObject.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            GetComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
            gameObject.AddComponent<GraphicRaycaster>();

            GameObject panel = new GameObject("Course results", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(transform, false);
            var rect = panel.GetComponent<RectTransform>();
            // A top-left pivot and anchor make anchoredPosition an offset from the top-left
            // corner, so (16, -16) puts the 480x190 panel 16 units in from the screen corner at
            // the 1920x1080 reference size.
            rect.pivot = new Vector2(0, 1); rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(16, -16); rect.sizeDelta = new Vector2(480, 190);
            panel.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.04f, 0.92f);
            // The background ignores raycasts, so only the buttons react to clicks.
            panel.GetComponent<Image>().raycastTarget = false;

            // Each top value is a distance down from the panel's top edge: the title spans 12–40,
            // the status 44–102 and the score 105–133, leaving 145–177 free for the button row.
            title = MakeText(panel.transform, "Title", 12, 28);
            status = MakeText(panel.transform, "Objective", 44, 58);
            score = MakeText(panel.transform, "Score", 105, 28);
            title.text = ModLocale.Course("ui.resultsTitle");

            var leave = MakeButton(panel.transform, ModLocale.Course("ui.return"), 12);
            leave.onClick.AddListener(delegate ()
            {
                // Before it reloads the "PreGen" scene, this ends the course if a
                // TutorialHandler.main exists; both buttons destroy the panel.
                if (TutorialHandler.main != null) TutorialHandler.main.EndCourse();
                SceneManager.LoadScene("PreGen");
                Destroy(gameObject);
            });
            var dismiss = MakeButton(panel.transform, ModLocale.Course("ui.dismiss"), 245);
            dismiss.onClick.AddListener(delegate () { Destroy(gameObject); });
        }

        private static Text MakeText(Transform parent, string name, float top, float height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0, 1); rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            // The text is inset 12 units from the parent's left edge and placed `top` units down;
            // a width of 456 fills the 480-wide panel less 12 on each side.
            rect.anchoredPosition = new Vector2(12, -top); rect.sizeDelta = new Vector2(456, height);
            var text = go.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 19; text.color = Color.white; text.raycastTarget = false;
            return text;
        }

        private static Button MakeButton(Transform parent, string caption, float left)
        {
            var go = new GameObject(caption, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0, 1); rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(left, -145); rect.sizeDelta = new Vector2(220, 32);
            go.GetComponent<Image>().color = new Color(0.23f, 0.23f, 0.23f);
            var label = MakeText(go.transform, "Label", 3, 26);
            // The label is narrowed to 196 so that, at its 12-unit offset, it stays inside the
            // 220-wide button.
            label.rectTransform.sizeDelta = new Vector2(196, 26);
            label.text = caption;
            return go.GetComponent<Button>();
        }

        internal void Show(string reason, float survived, float highscore)
        {
            // The title field is set only by BuildResultsPanel, so it serves as the built-once
            // check.
            if (title == null) BuildResultsPanel();
            title.text = ModLocale.Course("ui.resultsTitle");
            status.text = ModLocale.Course("ui.result", reason, FormatTime(survived));
            score.text = ModLocale.Course("ui.best", FormatTime(highscore));
        }
    }

    public class FirearmCourseTarget : MonoBehaviour
    {
        private RshGun requiredGun;
        private float health = 60;
        private Texture2D texture;
        private Sprite sprite;
        public bool Destroyed { get { return health <= 0; } }

        public static FirearmCourseTarget Create(Vector2 position, RshGun gun)
        {
            GameObject go = new GameObject("Firearm course dummy");
            go.layer = LayerMask.NameToLayer("Descriptor");
            go.transform.position = position;
            var target = go.AddComponent<FirearmCourseTarget>();
            target.requiredGun = gun;
            target.texture = new Texture2D(16, 32, TextureFormat.RGBA32, false);
            target.texture.filterMode = FilterMode.Point;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // The shape is a head circle of radius about 4.5 centred at (7.5, 26), a body
                    // over x 2–13 and rows 8–21, and two legs at x 3–6 and 9–12 below row 8; row 0
                    // is the bottom of the texture.
                    bool shape = (x - 7.5f) * (x - 7.5f) + (y - 26) * (y - 26) <= 20 ||
                        (x >= 2 && x <= 13 && y >= 8 && y < 22) ||
                        (((x >= 3 && x <= 6) || (x >= 9 && x <= 12)) && y < 8);
                    // The red chest circle has a radius of about 3.5 on row 16 and shows only
                    // where it overlaps the body.
                    bool wound = (x - 7.5f) * (x - 7.5f) + (y - 16) * (y - 16) < 12;
                    target.texture.SetPixel(x, y, shape ? (wound ? Color.red : new Color(0.85f, 0.75f, 0.5f)) : Color.clear);
                }
            }
            target.texture.Apply();
            // At 12 pixels per unit the sprite measures about 1.33x2.67 units, close to the
            // collider size set below.
            target.sprite = Sprite.Create(target.texture, new Rect(0, 0, 16, 32), new Vector2(0.5f, 0.5f), 12);
            go.AddComponent<SpriteRenderer>().sprite = target.sprite;
            go.AddComponent<BoxCollider2D>().size = new Vector2(1.3f, 2.7f);
            return target;
        }

        public void Hit(Body shooter, float damage)
        {
            // A hit is ignored unless the target is alive and the shooter's hand slot holds
            // exactly the required gun's item, so other weapons leave health unchanged.
            if (Destroyed || requiredGun == null || shooter == null || !shooter.HoldingItem(shooter.handSlot) || shooter.GetItem(shooter.handSlot) != requiredGun.it) return;
            // Each accepted hit removes at least 1, so zero or negative damage still counts; 25
            // damage needs three hits (60→35→10→-15).
            health -= Mathf.Max(1, damage);
            if (Destroyed)
            {
                // Disabling the collider stops further hits, and the grey tilt shows that the
                // target is down.
                GetComponent<Collider2D>().enabled = false;
                GetComponent<SpriteRenderer>().color = Color.gray;
                transform.rotation = Quaternion.Euler(0, 0, 80);
            }
        }

        private void OnDestroy()
        {
            // The texture and sprite are created at runtime and are not released along with the
            // GameObject, so they are destroyed here.
            if (sprite != null) Destroy(sprite);
            if (texture != null) Destroy(texture);
        }
    }
}
