// Stand-in for the Unity engine (uGUI, EventSystems, TextMeshPro): RectTransform layout maths and plain UI components that hold their state; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100, 100);
        public Vector2 anchorMin { get => aMin; set { var p = anchoredPosition; aMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => aMax; set { var p = anchoredPosition; aMax = value; anchoredPosition = p; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        Vector2 AnchorReference()
        {
            if (!(parentInternal is RectTransform p)) return Vector2.zero;
            var r = p.rect;
            return new Vector2(r.x + r.width * Mathf.LerpUnclamped(aMin.x, aMax.x, piv.x), r.y + r.height * Mathf.LerpUnclamped(aMin.y, aMax.y, piv.y));
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference();
            set { var a = AnchorReference(); localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                var s = size;
                if (parentInternal is RectTransform p) { var pr = p.rect; s += Vector2.Scale(pr.size, aMax - aMin); }
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>
        /// Nothing in this stub sets the selection, so it stays null, unlike Unity, where
        /// SetSelectedGameObject and navigation change it.
        /// </summary>
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Bottom = 1026,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
