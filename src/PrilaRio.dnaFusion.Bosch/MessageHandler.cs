/*
 * Dispatches each message to one handler per concrete message type, and can record a version for
 * each type. Register wraps a typed callback in an untyped delegate that casts back to T,
 * replacing any earlier handler for that type. Execute looks up the handler by the message's
 * runtime type or its BodyType and calls it with the message or its Params. Null messages and
 * unregistered types are ignored.
 */
using PrilaRio.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PrilaRio.dnaFusion.Bosch {
  public class MessageHandler {
    private delegate void Handler(object val);
    public delegate void Handler<in T>(T val);
    private readonly ConcurrentDictionary<Type, Handler> _handlers = new ConcurrentDictionary<Type, Handler>();
    private readonly ConcurrentDictionary<Type, Version> _versions = new ConcurrentDictionary<Type, Version>();

    public void Register<T>(Handler<T> handler) where T : IMessage {
      // If the value passed in is not a T, this cast throws inside Execute.
      Handler h = value => handler.Invoke((T)value);

      var bodyType = typeof(T);
      if (_handlers.ContainsKey(bodyType)) _handlers[bodyType] = h;
      else _handlers.TryAdd(bodyType, h);
    }

    public void Register<T>(Handler<T> handler, Version version) where T : IMessage {
      var bodyType = typeof(T);

      if (version != null) {
        if (_versions.ContainsKey(bodyType)) _versions[bodyType] = version;
        else _versions.TryAdd(bodyType, version);
      }

      Handler h = value => handler.Invoke((T)value);

      if (_handlers.ContainsKey(bodyType)) _handlers[bodyType] = h;
      else _handlers.TryAdd(bodyType, h);
    }

    public void Register<T>(Handler<T> handler, string version) where T : IMessage {
      // A null or unparsable string registers with no version and keeps any version stored
      // earlier.
      if (Version.TryParse(version, out var v)) Register(handler, v);
      else Register(handler);
    }

    /// <summary>
    /// Only the handler is removed; GetVersion still returns a stored version.
    /// </summary>
    public void Unregister<T>() {
      _handlers.TryRemove(typeof(T), out var a);
    }

    public async Task Execute(PrilaRio.Messaging.Specification.Message message) {
      if (message == null) return;
      if (_handlers.TryGetValue(message.BodyType, out var a)) a.Invoke(message.Params);
    }

    public async Task Execute(IMessage message) {
      if (message == null) return;
      if (_handlers.TryGetValue(message.GetType(), out var a)) a.Invoke(message);
    }

    public Version GetVersion(PrilaRio.Messaging.Specification.Message message) {
      if (message == null) return null;
      return _versions.TryGetValue(message.BodyType, out var v) ? v : null;
    }

    public Version GetVersion(IMessage message) {
      if (message == null) return null;
      return _versions.TryGetValue(message.GetType(), out var v) ? v : null;
    }
  }
}
