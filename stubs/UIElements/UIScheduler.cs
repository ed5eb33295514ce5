// Stand-in for Unity's UI Toolkit scheduler (UnityEngine.UIElements: IVisualElementScheduler,
// IVisualElementScheduledItem), written for this project. Items run once a frame from the engine's frame
// loop (after LateUpdate), only while their element is on a panel, as Unity's panel scheduler does.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>
    /// Only Every is offered here. Unity's scheduled item also has StartingIn, Until, ForDuration,
    /// Pause, Resume and ExecuteLater.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
    }

    internal sealed class UIScheduler : IVisualElementScheduledItem
    {
        private static readonly List<UIScheduler> s_items = new List<UIScheduler>();
        private readonly VisualElement _element;
        private readonly Action _action;
        private long _nextMs;
        private long _intervalMs;

        private UIScheduler(VisualElement element, Action action)
        {
            _element = element;
            _action = action;
            _nextMs = NowMs;
        }

        private static long NowMs => (long)(Time.realtimeSinceStartup * 1000);

        internal static UIScheduler Add(VisualElement element, Action action)
        {
            if (!EngineHost.LateFrameHooks.Contains(Run))
            {
                EngineHost.LateFrameHooks.Add(Run);
            }
            var item = new UIScheduler(element, action);
            s_items.Add(item);
            return item;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _intervalMs = intervalMs;
            return this;
        }

        private static void Run()
        {
            long now = NowMs;
            foreach (var item in s_items.ToArray())
            {
                if (item._element.panel == null || now < item._nextMs)
                {
                    continue;
                }
                if (item._intervalMs > 0)
                {
                    item._nextMs = now + item._intervalMs;
                }
                else
                {
                    s_items.Remove(item);
                }
                try
                {
                    item._action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
