// Stand-in for UnityEngine.Events (UnityEvent), UnityEngine.UI (Graphic, Image, Selectable, Button)
// and UnityEngine.EventSystems (EventSystem.current, selection). No rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
        public int GetListenerCount() => listeners.Count;
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
        public int GetListenerCount() => listeners.Count;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentSystem;
        public static EventSystem current
        {
            get => currentSystem ? currentSystem : null;
            set => currentSystem = value;
        }
        GameObject selected;
        public GameObject currentSelectedGameObject => selected ? selected : null;
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;
        protected virtual void Awake() { if (!currentSystem) currentSystem = this; }
        protected virtual void OnDestroy() { if (ReferenceEquals(currentSystem, this)) currentSystem = null; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public virtual bool IsInteractable() => interactable;
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        /// <summary>
        /// Nothing here raises onClick on a pointer click or submit as Unity's Button does;
        /// listeners run only when Invoke is called directly.
        /// </summary>
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
