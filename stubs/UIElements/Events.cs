// Stand-in for Unity's UI Toolkit events (UnityEngine.UIElements: CallbackEventHandler, EventBase, ChangeEvent,
// KeyDownEvent, INotifyValueChanged and its extensions), written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase
    {
        internal bool stopped;
        public void StopPropagation() { stopped = true; }
    }

    /// <summary>
    /// Unity's EventBase&lt;T&gt; also hands out pooled events through GetPooled; this stub has no
    /// pool, so events are made with new.
    /// </summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    /// <summary>
    /// Unity's ChangeEvent also carries previousValue; this stub holds only newValue.
    /// </summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
    }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        /// <summary>
        /// Unity's KeyDownEvent also gives character and the other modifier flags; this stub has
        /// only keyCode and shiftKey.
        /// </summary>
        public KeyCode keyCode { get; internal set; }
        public bool shiftKey { get; internal set; }
    }

    public abstract class CallbackEventHandler
    {
        private readonly List<(Delegate cb, Action<EventBase> call, TrickleDown phase)> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (_callbacks.Exists(c => c.cb.Equals(callback) && c.phase == useTrickleDown))
            {
                return;
            }
            _callbacks.Add((callback, e => { if (e is TEventType t) callback(t); }, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.RemoveAll(c => c.cb.Equals(callback) && c.phase == useTrickleDown);
        }

        // phase null: the target itself, where callbacks of both phases run.
        internal void Invoke(EventBase evt, TrickleDown? phase)
        {
            foreach (var c in _callbacks.ToArray())
            {
                if (phase != null && c.phase != phase)
                {
                    continue;
                }
                try
                {
                    c.call(evt);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }
}
