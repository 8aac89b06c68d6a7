// Stand-in for the engine's UI controls (UnityEngine.UI Selectable, Navigation, Button, Slider):
// selection through the EventSystem, navigation between selectables by direction, Button.onClick on click or
// submit, Slider value clamped to its range (whole numbers if asked) with onValueChanged on each change.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;

        public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
    }

    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        static readonly List<Selectable> s_List = new List<Selectable>();

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] bool m_Interactable = true;

        public Navigation navigation { get { return m_Navigation; } set { m_Navigation = value; } }

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                EventSystem es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject)
                    es.SetSelectedGameObject(null);
            }
        }

        // interactable, and no CanvasGroup above says otherwise
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                        continue;
                    if (!g.interactable)
                        return false;
                    if (g.ignoreParentGroups)
                        return true;
                }
            }
            return true;
        }

        protected virtual void OnEnable()
        {
            if (!s_List.Contains(this))
                s_List.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_List.Remove(this);
        }

        /// <summary>
        /// Both are empty in this stub; Unity's Selectable updates its selection state and its
        /// colour or sprite transition on select and deselect.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        void Navigate(AxisEventData eventData, Selectable sel)
        {
            if (sel != null && sel.IsActive())
                eventData.selectedObject = sel.gameObject;
        }

        public virtual Selectable FindSelectableOnLeft() { return Find(Navigation.Mode.Horizontal, m_Navigation.selectOnLeft, Vector3.left); }
        public virtual Selectable FindSelectableOnRight() { return Find(Navigation.Mode.Horizontal, m_Navigation.selectOnRight, Vector3.right); }
        public virtual Selectable FindSelectableOnUp() { return Find(Navigation.Mode.Vertical, m_Navigation.selectOnUp, Vector3.up); }
        public virtual Selectable FindSelectableOnDown() { return Find(Navigation.Mode.Vertical, m_Navigation.selectOnDown, Vector3.down); }

        Selectable Find(Navigation.Mode axis, Selectable explicitTarget, Vector3 localDir)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit)
                return explicitTarget;
            if ((m_Navigation.mode & axis) != 0)
                return FindSelectable(transform.rotation * localDir);
            return null;
        }

        static Vector3 Center(Transform t)
        {
            RectTransform rt = t as RectTransform;
            return t.TransformPoint(rt != null ? (Vector3)rt.rect.center : Vector3.zero);
        }

        // the selectable ahead in a direction: most along it and nearest, from the edge of this rect
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 from = Center(transform);
            RectTransform rt = transform as RectTransform;
            if (rt != null)
            {
                Rect r = rt.rect;
                Vector2 d = localDir;
                float m = Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y));
                if (m > 0f)
                    d /= m;
                from = transform.TransformPoint(r.center + Vector2.Scale(r.size, d * 0.5f));
            }
            float best = float.NegativeInfinity;
            Selectable found = null;
            foreach (Selectable sel in s_List)
            {
                if (sel == this || sel == null || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None)
                    continue;
                Vector3 v = Center(sel.transform) - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f)
                    continue;
                float score = dot / v.sqrMagnitude;
                if (score > best)
                {
                    best = score;
                    found = sel;
                }
            }
            return found;
        }

        internal static void Reset()
        {
            s_List.Clear();
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

        void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                Press();
        }

        /// <summary>
        /// This only runs onClick; Unity's Button also plays its pressed transition after a submit.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }
    }

    /// <summary>
    /// Always runs left to right in this stub. Unity's Slider also has other directions, which can
    /// flip the step or make the slider vertical. It also handles pointer drags and moves its fill
    /// and handle rects.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public float minValue { get { return m_MinValue; } set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value); } } }
        public float maxValue { get { return m_MaxValue; } set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value); } } }
        public bool wholeNumbers { get { return m_WholeNumbers; } set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value); } } }

        public float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value); }
        }

        float StepSize { get { return m_WholeNumbers ? 1f : (m_MaxValue - m_MinValue) * 0.1f; } }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers)
                v = Mathf.Round(v);
            if (m_Value == v)
                return;
            m_Value = v;
            if (sendCallback)
                m_OnValueChanged.Invoke(v);
        }

        // moving along the slider's own axis (left to right) changes its value by a step
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                base.OnMove(eventData);
                return;
            }
            MoveDirection d = eventData.moveDir;
            bool along = d == MoveDirection.Left || d == MoveDirection.Right;
            Selectable next = d == MoveDirection.Left ? FindSelectableOnLeft() : d == MoveDirection.Right ? FindSelectableOnRight()
                : d == MoveDirection.Up ? FindSelectableOnUp() : FindSelectableOnDown();
            if (!along || next != null)
            {
                base.OnMove(eventData);
                return;
            }
            Set(d == MoveDirection.Right ? value + StepSize : value - StepSize);
        }

        /// <summary>
        /// Automatic navigation gives no horizontal neighbour. Unity does this only along the
        /// slider's own axis, which in this stub is always horizontal.
        /// </summary>
        public override Selectable FindSelectableOnLeft() { return navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnLeft(); }
        public override Selectable FindSelectableOnRight() { return navigation.mode == Navigation.Mode.Automatic ? null : base.FindSelectableOnRight(); }
    }
}
