// Stand-in for the engine's UnityEngine.EventSystems: the current EventSystem and its selection, event data,
// the handler interfaces, ExecuteEvents, and a StandaloneInputModule that turns the "Horizontal"/"Vertical"
// axes and "Submit"/"Cancel" buttons into move, submit and cancel events on the selected object.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() { used = true; }

        readonly EventSystem _eventSystem;
        public BaseEventData(EventSystem eventSystem) { _eventSystem = eventSystem; }
        public GameObject selectedObject
        {
            get { return _eventSystem != null ? _eventSystem.currentSelectedGameObject : null; }
            set { if (_eventSystem != null) _eventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return (h, d) => h.OnPointerClick((PointerEventData)d); } }
        public static EventFunction<ISelectHandler> selectHandler { get { return (h, d) => h.OnSelect(d); } }
        public static EventFunction<IDeselectHandler> deselectHandler { get { return (h, d) => h.OnDeselect(d); } }
        public static EventFunction<IMoveHandler> moveHandler { get { return (h, d) => h.OnMove((AxisEventData)d); } }
        public static EventFunction<ISubmitHandler> submitHandler { get { return (h, d) => h.OnSubmit(d); } }
        public static EventFunction<ICancelHandler> cancelHandler { get { return (h, d) => h.OnCancel(d); } }

        // Calls the handlers of type T among the target's enabled components; true when there was one.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy)
                return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T) || c is Behaviour && !((Behaviour)c).isActiveAndEnabled)
                    continue;
                any = true;
                try
                {
                    functor((T)(object)c, eventData);
                }
                catch (Exception ex)
                {
                    Runtime.ReportException(ex);
                }
            }
            return any;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject))
                    return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            foreach (Component c in go.GetComponents<Component>())
                if (c is T && (!(c is Behaviour) || ((Behaviour)c).isActiveAndEnabled))
                    return true;
            return false;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject h = GetEventHandler<T>(root);
            if (h != null)
                Execute(h, eventData, callbackFunction);
            return h;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject _selected;
        bool _selecting;

        public GameObject m_FirstSelected;
        public bool m_sendNavigationEvents = true;

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
            set
            {
                s_systems.Remove(value);
                if (value != null)
                    s_systems.Insert(0, value);
            }
        }

        public GameObject firstSelectedGameObject { get { return m_FirstSelected; } set { m_FirstSelected = value; } }
        public bool sendNavigationEvents { get { return m_sendNavigationEvents; } set { m_sendNavigationEvents = value; } }
        public GameObject currentSelectedGameObject { get { return _selected; } }
        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }
        public bool alreadySelecting { get { return _selecting; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // Deselects the old object and selects the new one, each told through its handlers.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selecting)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            if (selected == _selected)
                return;
            _selecting = true;
            BaseEventData data = pointer ?? new BaseEventData(this);
            ExecuteEvents.Execute(_selected, data, ExecuteEvents.deselectHandler);
            _selected = selected;
            ExecuteEvents.Execute(_selected, data, ExecuteEvents.selectHandler);
            _selecting = false;
        }

        protected virtual void OnEnable()
        {
            s_systems.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_systems.Remove(this);
        }

        protected virtual void Update()
        {
            if (current != this)
                return;
            if (!ReferenceEquals(_selected, null) && !_selected)
                _selected = null;
            BaseInputModule module = currentInputModule;
            if (module != null && module.isActiveAndEnabled)
            {
                module.UpdateModule();
                module.Process();
            }
        }

        internal static void Reset()
        {
            s_systems.Clear();
        }
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem { get { return GetComponent<EventSystem>(); } }
        public abstract void Process();
        public virtual void UpdateModule() { }
        public virtual void ActivateModule() { }
        protected BaseEventData GetBaseEventData() { return new BaseEventData(eventSystem); }

        protected AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            var data = new AxisEventData(eventSystem) { moveVector = new Vector2(x, y) };
            if (new Vector2(x, y).sqrMagnitude < moveDeadZone * moveDeadZone)
                data.moveDir = MoveDirection.None;
            else if (Mathf.Abs(x) > Mathf.Abs(y))
                data.moveDir = x > 0f ? MoveDirection.Right : MoveDirection.Left;
            else
                data.moveDir = y > 0f ? MoveDirection.Up : MoveDirection.Down;
            return data;
        }
    }

    public class StandaloneInputModule : BaseInputModule
    {
        public string m_HorizontalAxis = "Horizontal";
        public string m_VerticalAxis = "Vertical";
        public string m_SubmitButton = "Submit";
        public string m_CancelButton = "Cancel";
        public float m_InputActionsPerSecond = 10f;
        public float m_RepeatDelay = 0.5f;
        bool _activated;
        Vector2 _lastMove;
        float _nextMove;
        int _consecutiveMoves;

        public override void ActivateModule()
        {
            EventSystem es = eventSystem;
            GameObject toSelect = es.currentSelectedGameObject != null ? es.currentSelectedGameObject : es.firstSelectedGameObject;
            es.SetSelectedGameObject(toSelect, GetBaseEventData());
        }

        public override void Process()
        {
            EventSystem es = eventSystem;
            if (!_activated)
            {
                _activated = true;
                ActivateModule();
            }
            if (!es.sendNavigationEvents)
                return;
            GameObject selected = es.currentSelectedGameObject;
            if (selected == null)
                return;

            Vector2 move = new Vector2(Input.GetAxisRaw(m_HorizontalAxis), Input.GetAxisRaw(m_VerticalAxis));
            if (move != Vector2.zero)
            {
                bool fresh = _lastMove == Vector2.zero || Vector2.Dot(move, _lastMove) <= 0f;
                if (fresh || Time.unscaledTime >= _nextMove)
                {
                    AxisEventData data = GetAxisEventData(move.x, move.y, 0.6f);
                    if (data.moveDir != MoveDirection.None)
                        ExecuteEvents.Execute(selected, data, ExecuteEvents.moveHandler);
                    _consecutiveMoves = fresh ? 1 : _consecutiveMoves + 1;
                    _nextMove = Time.unscaledTime + (_consecutiveMoves == 1 ? m_RepeatDelay : 1f / m_InputActionsPerSecond);
                }
            }
            else
                _consecutiveMoves = 0;
            _lastMove = move;

            selected = es.currentSelectedGameObject;
            if (selected == null)
                return;
            if (Input.GetButtonDown(m_SubmitButton))
                ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.submitHandler);
            if (Input.GetButtonDown(m_CancelButton))
                ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.cancelHandler);
        }
    }
}
