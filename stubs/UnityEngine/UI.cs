// Stand-in for Unity's UI, events and event system (not Unity; nothing is drawn): the UI components
// hold their values and call their listeners; the player delivers clicks and pointer events.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        /// <summary>
        /// Invoke is internal in this stub, so only its own assembly can raise the event, while
        /// Unity's Invoke is public.
        /// </summary>
        internal void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        internal void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; internal set; }
        public Camera pressEventCamera { get; internal set; }
    }

    public enum EventTriggerType { PointerDown = 2, PointerUp = 3 }

    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
                if (entry.eventID == id) entry.callback.Invoke(eventData);
        }

        public void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
        public void OnPointerUp(PointerEventData eventData) { Execute(EventTriggerType.PointerUp, eventData); }
    }
}

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // The local point is the screen point less the rectangle's position.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera and the rectangle's rotation and scale are ignored, and the answer is
            // always true, while Unity projects through them and returns false when the screen
            // point misses the rectangle's plane.
            localPoint = new Vector2(screenPoint.x - rect.position.x, screenPoint.y - rect.position.y);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Image : Behaviour
    {
        public Color color;
        public float fillAmount = 1f;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Button : Behaviour
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();

        // Listeners added by code are not copied with the object, as in Unity.
        internal override Component Clone()
        {
            var copy = (Button)base.Clone();
            copy.onClick = new UnityEvent();
            return copy;
        }

        internal void Click()
        {
            if (interactable) onClick.Invoke();
        }
    }

    public class InputField : Behaviour
    {
        public string text = "";
        public bool interactable = true;
    }

    public class Dropdown : Behaviour
    {
        internal List<string> options = new List<string>();
        /// <summary>
        /// This field is internal, unlike Unity's public onValueChanged, so only this assembly can
        /// add listeners.
        /// </summary>
        internal UnityEvent<int> onValueChanged = new UnityEvent<int>();
        int selected;

        public void ClearOptions() { options.Clear(); selected = 0; }
        public void AddOptions(List<string> options) { this.options.AddRange(options); }

        // Setting a new value calls the listeners, as in Unity.
        public int value
        {
            get { return selected; }
            set
            {
                value = Mathf.Clamp(value, 0, options.Count - 1);
                if (value == selected) return;
                selected = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Scrollbar : Behaviour
    {
        /// <summary>
        /// This field is internal too, where Unity's is public.
        /// </summary>
        internal UnityEvent<float> onValueChanged = new UnityEvent<float>();
        float current;

        public int numberOfSteps { get; set; }

        // With steps, the value snaps to the nearest one; a change calls the listeners.
        public float value
        {
            get { return current; }
            set
            {
                value = Mathf.Clamp01(value);
                if (numberOfSteps > 1)
                    value = (float)System.Math.Round(value * (numberOfSteps - 1)) / (numberOfSteps - 1);
                if (value == current) return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
