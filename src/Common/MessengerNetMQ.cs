using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NetMQ;
using NetMQ.Sockets;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public delegate void Handler<T>(T message);

    /// <summary>
    /// Receives the messages of one type from a messenger.
    /// </summary>
    public interface ISimpleListener
    {
        Type MessageType { get; }

        void Handle(object message);
    }

    public class SimpleListener<T> : ISimpleListener
    {
        private Handler<T> _handle;

        public Type MessageType => typeof(T);

        public SimpleListener<T> Bind(Handler<T> handle)
        {
            _handle = handle;
            return this;
        }

        public void Handle(object message)
        {
            _handle((T)message);
        }
    }

    /// <summary>
    /// Carries typed messages between two ends: each publishes on the endpoint it binds and
    /// receives from the peer's endpoint it connects to. A message goes as two frames, its type's
    /// name and its JSON body, and is handed to every subscribed listener of that type.
    /// </summary>
    public class MessengerNetMQ
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly PublisherSocket _publisher = new PublisherSocket();
        private readonly SubscriberSocket _subscriber = new SubscriberSocket();
        private readonly List<ISimpleListener> _listeners = new List<ISimpleListener>();
        private NetMQPoller _poller;

        public void Bind(string endpoint)
        {
            _publisher.Bind(endpoint);
        }

        public void Connect(string endpoint)
        {
            _subscriber.Connect(endpoint);
            _subscriber.SubscribeToAnyTopic();
        }

        public void RunAsync()
        {
            _subscriber.ReceiveReady += (sender, e) => Dispatch(e.Socket.ReceiveFrameString(), e.Socket.ReceiveFrameString());
            _poller = new NetMQPoller { _subscriber };
            _poller.RunAsync();
        }

        public void Close()
        {
            _poller?.Dispose();
            _subscriber.Dispose();
            _publisher.Dispose();
        }

        public void Publish<T>(T message)
        {
            var type = message.GetType();
            // Called from timer threads and handlers alike, while a socket serves one thread at a time.
            lock (_publisher)
            {
                _publisher.SendMoreFrame(type.Name).SendFrame(JsonSerializer.Serialize(message, type, JsonOptions));
            }
        }

        public void Subscribe(ISimpleListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public void Unsubscribe(ISimpleListener listener)
        {
            lock (_listeners)
            {
                _listeners.Remove(listener);
            }
        }

        private void Dispatch(string typeName, string json)
        {
            ISimpleListener[] listeners;
            lock (_listeners)
            {
                listeners = _listeners.Where(listener => listener.MessageType.Name == typeName).ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.Handle(JsonSerializer.Deserialize(json, listener.MessageType, JsonOptions));
            }
        }
    }
}
