using System.Collections.Generic;

namespace NUtility
{
    /// <summary>
    /// Passes named events to every listener, at once on the caller's thread.
    /// </summary>
    public class EventBus
    {
        private static EventBus instance = new EventBus();
        private List<IEventNotification> listeners = new List<IEventNotification>();

        public static EventBus GetInstance()
        {
            return instance;
        }

        public void AddListener(IEventNotification listener)
        {
            lock (listeners)
            {
                // A listener is added once, so it hears each event once.
                if (!listeners.Contains(listener))
                    listeners.Add(listener);
            }
        }

        public void RemoveListener(IEventNotification listener)
        {
            lock (listeners)
                listeners.Remove(listener);
        }

        public void Notify(string eventName)
        {
            Notify(eventName, null);
        }

        public void Notify(string eventName, object eventArg)
        {
            List<IEventNotification> current;
            // Listeners are called on a copy made under the lock, so they may add or remove
            // listeners while being notified; a change applies from the next event.
            lock (listeners)
                current = new List<IEventNotification>(listeners);
            // An exception from a listener skips the listeners after it and reaches the caller.
            foreach (IEventNotification listener in current)
                listener.Notify(eventName, eventArg);
        }
    }
}
