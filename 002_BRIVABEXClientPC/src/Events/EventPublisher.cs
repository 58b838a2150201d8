/*
 * Thin IEventPublisher adapter over Caliburn.Micro's event aggregator. It delivers every message
 * on a background thread, so handlers that touch the UI must marshal themselves.
 */
using Caliburn.Micro;
using Common.Events;

namespace BRIVABEX.ClientPC.Events
{
    public class EventPublisher : IEventPublisher
    {
        private readonly IEventAggregator _eventAggregator;

        public EventPublisher(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public void Publish(object message)
        {
            _eventAggregator.PublishOnBackgroundThread(message);
        }
    }
}
