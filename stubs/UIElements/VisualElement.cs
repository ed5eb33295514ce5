// Stand-in for Unity's UI Toolkit element tree (UnityEngine.UIElements: Focusable, VisualElement, IPanel,
// FocusController, UQueryExtensions), written for this project. There is no layout engine: worldBound is
// unknown (NaN, as before Unity's first layout pass) and panel.Pick finds nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }

        /// <summary>
        /// Unlike Unity's Focus, this does not check that the element can take focus (focusable,
        /// enabled, shown) and sends no focus or blur events. It only records the element, and off
        /// the panel it does nothing.
        /// </summary>
        public void Focus()
        {
            focusController?.SetFocus(this);
        }
    }

    public class FocusController
    {
        private readonly IPanel _panel;
        private Focusable _focused;

        internal FocusController(IPanel panel) { _panel = panel; }

        // An element that left the panel has lost the focus.
        public Focusable focusedElement => _focused is VisualElement e && e.panel == _panel ? _focused : null;

        // Unity uses this to skip an event's default action; the stand-in runs no default actions.
        public void IgnoreEvent(EventBase evt)
        {
        }

        internal void SetFocus(Focusable f) { _focused = f; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    // The one runtime panel every UIDocument draws into (Unity's panel of the default PanelSettings).
    internal sealed class RuntimePanel : IPanel
    {
        public static readonly RuntimePanel Instance = new RuntimePanel();
        public VisualElement visualTree { get; } = new VisualElement { name = "RuntimePanel" };
        public FocusController focusController { get; }
        private RuntimePanel() { focusController = new FocusController(this); }
        public VisualElement Pick(Vector2 point) => null;
    }

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style => _style;
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public Rect worldBound => new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
        public IVisualElementScheduler schedule => this;
        public override FocusController focusController => panel?.focusController;

        // Where Add/Remove/Clear/childCount act: the element itself, or e.g. a ScrollView's content container.
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer._children.Count;
        internal IReadOnlyList<VisualElement> hierarchyChildren => _children;

        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null)
                {
                    top = top.parent;
                }
                return top == RuntimePanel.Instance.visualTree ? RuntimePanel.Instance : null;
            }
        }

        // Visibility is inherited: the nearest element with it set decides.
        public bool visible
        {
            get
            {
                for (var e = this; e != null; e = e.parent)
                {
                    if (e.style.visibility.keyword != StyleKeyword.Null)
                    {
                        return e.style.visibility == Visibility.Visible;
                    }
                }
                return true;
            }
            set { style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        public void Add(VisualElement child)
        {
            contentContainer.HierarchyAdd(child);
        }

        internal void HierarchyAdd(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void Remove(VisualElement element)
        {
            var content = contentContainer;
            if (element.parent != content)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            element.RemoveFromHierarchy();
        }

        public void Clear()
        {
            var content = contentContainer;
            foreach (var child in content._children)
            {
                child.parent = null;
            }
            content._children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        /// <summary>
        /// Only the flag is set. Unity also toggles the disabled pseudo-state, which USS rules can
        /// match.
        /// </summary>
        public void SetEnabled(bool value)
        {
            enabledSelf = value;
        }

        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        internal bool ClassListContains(string className) => _classes.Contains(className);

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            return UIScheduler.Add(this, timerUpdateEvent);
        }

        // Unity's dispatch: trickle down from the root, the target, then bubble up; StopPropagation ends it.
        internal void SendEvent(EventBase evt)
        {
            // Dispatch happens at once inside this call, and the method is internal here. Unity's
            // SendEvent is public and passes the event to the panel's dispatcher, which may queue
            // it.
            var path = new List<VisualElement>();
            for (var e = parent; e != null; e = e.parent)
            {
                path.Add(e);
            }
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--)
            {
                path[i].Invoke(evt, TrickleDown.TrickleDown);
            }
            if (!evt.stopped)
            {
                Invoke(evt, null);
            }
            for (int i = 0; i < path.Count && !evt.stopped; i++)
            {
                path[i].Invoke(evt, TrickleDown.NoTrickleDown);
            }
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                return t;
            }
            foreach (var child in e.hierarchyChildren)
            {
                var found = child.Q<T>(name, className);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
        {
            return e.Q<VisualElement>(name, className);
        }
    }
}
