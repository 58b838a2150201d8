namespace Common.Events
{
    public interface IEventPublisher
    {
        /// <summary>
        /// Accepts any object; nothing here restricts which message types are published.
        /// </summary>
        void Publish(object message);
    }
}
