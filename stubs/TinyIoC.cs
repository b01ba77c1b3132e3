// Stand-in for TinyIoC / TinyMessenger (source-only libraries, not served as packages here).
// Only what the driver calls: the container hands out one shared hub, and Publish passes
// each message on to the hub's subscribers for that message type.
using System;
using System.Collections.Generic;

namespace TinyMessenger
{
    public interface ITinyMessage
    {
        object Sender { get; }
    }

    public class GenericTinyMessage<TContent> : ITinyMessage
    {
        public GenericTinyMessage(object sender, TContent content)
        {
            Sender = sender;
            Content = content;
        }

        public object Sender { get; }
        public TContent Content { get; }
    }

    public interface ITinyMessengerHub
    {
        void Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage;
        void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage;
    }

    public class TinyMessengerHub : ITinyMessengerHub
    {
        private readonly List<Action<ITinyMessage>> _subscribers = new List<Action<ITinyMessage>>();

        /// <summary>
        /// Returns nothing here; TinyMessenger hands back a subscription token that is used to
        /// unsubscribe.
        /// </summary>
        public void Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            lock (_subscribers)
                _subscribers.Add(m => { if (m is TMessage typed) deliveryAction(typed); });
        }

        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            Action<ITinyMessage>[] subscribers;
            lock (_subscribers)
                subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers)
                subscriber(message);
        }
    }
}

namespace TinyIoC
{
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>
        {
            { typeof(TinyMessenger.ITinyMessengerHub), new TinyMessenger.TinyMessengerHub() }
        };

        public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

        public T Resolve<T>() where T : class
        {
            lock (_instances)
            {
                // Every type is created once and then cached; TinyIoC builds an unregistered
                // concrete class anew on each Resolve and throws for an unregistered interface.
                if (!_instances.TryGetValue(typeof(T), out var instance))
                    _instances[typeof(T)] = instance = Activator.CreateInstance<T>();
                return (T)instance;
            }
        }
    }
}
