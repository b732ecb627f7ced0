/*
 * Delivers events to handlers kept in one list per key. A key's first handler raises
 * SubscriptionListNotEmpty and its last removal raises SubscriptionListEmpty, so that the owner can
 * start and stop the controller subscription for that key. The events are raised under the lock,
 * which keeps the controller requests in the order of the list changes.
 */
using System;
using System.Collections.Generic;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// A publisher that delivers an event only to the handlers subscribed with the event's key.
  /// </summary>
  public class CompositePublisher<TEvent, TKey> {

    /// <summary>
    /// The argument of SubscriptionListNotEmpty and SubscriptionListEmpty.
    /// </summary>
    public class CompositePublisherEvent {
      /// <summary>The key whose handler list changed.</summary>
      public TKey key;
    }

    /// <summary>Raised when a key gets its first handler.</summary>
    public event EventHandler<CompositePublisherEvent> SubscriptionListNotEmpty;

    /// <summary>Raised when a key loses its last handler.</summary>
    public event EventHandler<CompositePublisherEvent> SubscriptionListEmpty;

    /// <summary>
    /// Add a handler for the events published with key.
    /// </summary>
    public void Subscribe(Subscriber<TEvent>.EventOccurred handler, TKey key) {
      lock (lists_) {
        List<Subscriber<TEvent>.EventOccurred> list;
        if (!lists_.TryGetValue(key, out list)) {
          list = new List<Subscriber<TEvent>.EventOccurred>();
          lists_.Add(key, list);
        };
        list.Add(handler);
        if (list.Count == 1 && SubscriptionListNotEmpty != null) {
          SubscriptionListNotEmpty(this, new CompositePublisherEvent() { key = key });
        };
      }
    }

    /// <summary>
    /// Remove a handler that was added with key. A handler that is not there is ignored.
    /// </summary>
    public void Unsubscribe(Subscriber<TEvent>.EventOccurred handler, TKey key) {
      lock (lists_) {
        List<Subscriber<TEvent>.EventOccurred> list;
        if (!lists_.TryGetValue(key, out list) || !list.Remove(handler)) {
          return;
        };
        if (list.Count == 0) {
          lists_.Remove(key);
          if (SubscriptionListEmpty != null) {
            SubscriptionListEmpty(this, new CompositePublisherEvent() { key = key });
          };
        };
      }
    }

    /// <summary>
    /// Deliver evt to every handler of key. The handlers run outside the lock, so they may
    /// subscribe or unsubscribe.
    /// </summary>
    public void Publish(TEvent evt, TKey key) {
      Subscriber<TEvent>.EventOccurred[] handlers;
      lock (lists_) {
        List<Subscriber<TEvent>.EventOccurred> list;
        if (!lists_.TryGetValue(key, out list)) {
          return;
        };
        handlers = list.ToArray();
      }
      foreach (Subscriber<TEvent>.EventOccurred handler in handlers) {
        handler(this, evt);
      };
    }

    /// <summary>The handler lists by key; a key with no handlers has no entry.</summary>
    protected Dictionary<TKey, List<Subscriber<TEvent>.EventOccurred>> lists_ =
      new Dictionary<TKey, List<Subscriber<TEvent>.EventOccurred>>();
  }
}
