// Stand-in for the engine's RectTransform, Canvas and CanvasGroup: the rect is worked out from the anchors, pivot
// and size against the parent's rect (a screen-space root canvas spans the screen); nothing is drawn.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Only the horizontal axis exists here; the engine also has Vertical, so
        /// SetSizeWithCurrentAnchors can change only the width.
        /// </summary>
        public enum Axis { Horizontal }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);

        public RectTransform()
        {
        }

        // Instantiate: the copy of an object gets a RectTransform with the same layout
        internal void CopyTo(GameObject copy)
        {
            RectTransform rt = (RectTransform)copy.AddComponentRaw(typeof(RectTransform));
            rt._anchorMin = _anchorMin;
            rt._anchorMax = _anchorMax;
            rt._pivot = _pivot;
            rt._sizeDelta = _sizeDelta;
        }

        Rect ParentRect
        {
            get
            {
                RectTransform p = parent as RectTransform;
                if (p != null)
                    return p.rect;
                return new Rect(0f, 0f, 0f, 0f);
            }
        }

        // where anchoredPosition is measured from, in the parent's space
        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x),
                    p.y + p.height * Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            }
        }

        Vector2 Size
        {
            get
            {
                Canvas c = parent as RectTransform == null ? GetComponent<Canvas>() : null;
                if (c != null && c.renderMode != RenderMode.WorldSpace)
                    return new Vector2(Screen.width, Screen.height) / c.scaleFactor;
                return Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 s = Size;
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; return new Vector2(lp.x, lp.y) - AnchorReference; }
            set { Vector2 p = AnchorReference + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }

        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = _sizeDelta;
            s[i] = size - ParentRect.size[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = s;
        }
    }

    /// <summary>
    /// The engine's ScreenSpaceCamera mode is absent here.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        float _alpha = 1f;

        public float alpha { get { return _alpha; } set { _alpha = Mathf.Clamp01(value); } }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
