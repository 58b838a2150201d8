// Stand-in for Caliburn.Micro 3: the event aggregator, written from the callers (view models,
// managers and EventPublisher subscribe themselves and publish messages). A message reaches every
// subscriber that implements IHandle<T> or IHandleWithTask<T> for a T the message's type is
// assignable to. Subscribers are held weakly, as in Caliburn.Micro: one that is collected drops out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    /// <summary>
    /// Marks a subscriber.
    /// </summary>
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    /// <summary>
    /// A handler whose work goes on after it returns; the publisher does not wait for the task.
    /// </summary>
    public interface IHandleWithTask<TMessage> : IHandle
    {
        Task Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        /// <summary>
        /// Delivers the message to the subscribers; marshal runs the delivery (on a thread of its
        /// choice).
        /// </summary>
        void Publish(object message, Action<Action> marshal);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<Handler> _handlers = new List<Handler>();

        public virtual void Subscribe(object subscriber)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));

            lock (_handlers)
            {
                if (_handlers.Any(handler => handler.Matches(subscriber))) return;
                _handlers.Add(new Handler(subscriber));
            }
        }

        public virtual void Unsubscribe(object subscriber)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));

            lock (_handlers) _handlers.RemoveAll(handler => handler.Matches(subscriber));
        }

        public virtual void Publish(object message, Action<Action> marshal)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (marshal == null) throw new ArgumentNullException(nameof(marshal));

            Handler[] toNotify;
            lock (_handlers) toNotify = _handlers.ToArray();

            marshal(() =>
            {
                var messageType = message.GetType();
                var dead = toNotify.Where(handler => !handler.Handle(messageType, message)).ToList();
                if (dead.Count > 0)
                    lock (_handlers) dead.ForEach(handler => _handlers.Remove(handler));
            });
        }

        private class Handler
        {
            private readonly WeakReference _reference;
            private readonly Dictionary<Type, MethodInfo> _supportedHandlers = new Dictionary<Type, MethodInfo>();

            public Handler(object handler)
            {
                _reference = new WeakReference(handler);

                foreach (var handlerInterface in handler.GetType().GetInterfaces()
                             .Where(i => i.IsGenericType && typeof(IHandle).IsAssignableFrom(i)))
                {
                    var messageType = handlerInterface.GetGenericArguments()[0];
                    _supportedHandlers[messageType] = handlerInterface.GetMethod("Handle", new[] { messageType });
                }
            }

            public bool Matches(object instance) => _reference.Target == instance;

            /// <summary>
            /// False when the subscriber is gone.
            /// </summary>
            public bool Handle(Type messageType, object message)
            {
                var target = _reference.Target;
                if (target == null) return false;

                foreach (var pair in _supportedHandlers)
                    if (pair.Key.IsAssignableFrom(messageType))
                        pair.Value.Invoke(target, new[] { message });

                return true;
            }
        }
    }

    public static class EventAggregatorExtensions
    {
        /// <summary>
        /// Delivers on the UI thread and returns when the handlers have run.
        /// </summary>
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message) =>
            eventAggregator.Publish(message, Execute.OnUIThread);

        /// <summary>
        /// Queues the delivery on the UI thread and returns at once.
        /// </summary>
        public static void BeginPublishOnUIThread(this IEventAggregator eventAggregator, object message) =>
            eventAggregator.Publish(message, Execute.BeginOnUIThread);

        /// <summary>
        /// Queues the delivery on the UI thread; the task ends when the handlers have run.
        /// </summary>
        public static Task PublishOnUIThreadAsync(this IEventAggregator eventAggregator, object message)
        {
            Task task = null;
            eventAggregator.Publish(message, action => task = Execute.OnUIThreadAsync(action));
            return task;
        }

        /// <summary>
        /// Delivers on a thread-pool thread and returns at once.
        /// </summary>
        public static void PublishOnBackgroundThread(this IEventAggregator eventAggregator, object message) =>
            eventAggregator.Publish(message, action =>
                Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default));
    }
}
