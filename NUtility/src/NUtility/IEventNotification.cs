namespace NUtility
{
    public interface IEventNotification
    {
        /// <summary>
        /// Called on the notifying thread; eventArg may be null.
        /// </summary>
        void Notify(string eventName, object eventArg);
    }
}
