// Stand-in for the engine's UnityEngine.EventSystems: the current EventSystem and its selection (its input
// module processed every frame), event data, the handler interfaces and ExecuteEvents.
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
        /// <summary>
        /// Only the left button exists here; the engine also has Right and Middle.
        /// </summary>
        public enum InputButton { Left }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return (h, d) => h.OnPointerClick((PointerEventData)d); } }
        public static EventFunction<ISelectHandler> selectHandler { get { return (h, d) => h.OnSelect(d); } }
        public static EventFunction<IDeselectHandler> deselectHandler { get { return (h, d) => h.OnDeselect(d); } }
        public static EventFunction<IMoveHandler> moveHandler { get { return (h, d) => h.OnMove((AxisEventData)d); } }
        public static EventFunction<ISubmitHandler> submitHandler { get { return (h, d) => h.OnSubmit(d); } }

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
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject _selected;
        bool _selecting;

        public bool m_sendNavigationEvents = true;

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
            // A system not yet in the list is inserted here and becomes current, whereas the
            // engine's setter only moves a system that is already in its list to the front and
            // logs an error for any other value.
            set
            {
                s_systems.Remove(value);
                if (value != null)
                    s_systems.Insert(0, value);
            }
        }

        public bool sendNavigationEvents { get { return m_sendNavigationEvents; } set { m_sendNavigationEvents = value; } }
        public GameObject currentSelectedGameObject { get { return _selected; } }
        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }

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

        /// <summary>
        /// Only the single module found on this object is updated and processed here; the engine
        /// updates every input module on the object and picks the one that should be active.
        /// </summary>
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
}
