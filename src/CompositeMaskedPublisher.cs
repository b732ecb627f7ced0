/*
 * Keeps one MaskedPublisher per key. Each subscribe or unsubscribe that changes a key's combined
 * mask raises CompositeMaskChanged with the old and new masks, so that the owner can replace the
 * controller subscription for that key; a key with no handlers has the empty mask. Events are
 * raised under the lock, which keeps the controller requests in the order of the changes.
 */
using System;
using System.Collections.Generic;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// A publisher that delivers an event to the handlers of the event's key whose mask overlaps the
  /// event's mask.
  /// </summary>
  public class CompositeMaskedPublisher<TEvent, TMask, TKey> {

    /// <summary>
    /// The argument of CompositeMaskChanged.
    /// </summary>
    public class CompositeMaskedEvent {
      /// <summary>The key whose combined mask changed.</summary>
      public TKey key;
      /// <summary>The combined mask before the change.</summary>
      public TMask oldMask;
      /// <summary>The combined mask after the change.</summary>
      public TMask newMask;
    }

    /// <summary>Raised when the combined mask of a key changes.</summary>
    public event EventHandler<CompositeMaskedEvent> CompositeMaskChanged;

    /// <summary>
    /// Construct a publisher that combines masks with composer, starting each key at emptyMask.
    /// </summary>
    public CompositeMaskedPublisher(MaskedPublisher<TEvent, TMask>.IComposer composer, TMask emptyMask) {
      composer_ = composer;
      emptyMask_ = emptyMask;
    }

    /// <summary>Add a handler for the events of key that overlap mask.</summary>
    public void Subscribe(Subscriber<TEvent>.EventOccurred handler, TMask mask, TKey key) {
      lock (publishers_) {
        MaskedPublisher<TEvent, TMask> publisher;
        if (!publishers_.TryGetValue(key, out publisher)) {
          publisher = new MaskedPublisher<TEvent, TMask>(composer_, emptyMask_);
          publishers_.Add(key, publisher);
        };
        TMask oldMask = publisher.Mask;
        publisher.Subscribe(handler, mask);
        RaiseIfChanged(key, oldMask, publisher.Mask);
      }
    }

    /// <summary>Remove a handler that was added with the same mask and key.</summary>
    public void Unsubscribe(Subscriber<TEvent>.EventOccurred handler, TMask mask, TKey key) {
      lock (publishers_) {
        MaskedPublisher<TEvent, TMask> publisher;
        if (!publishers_.TryGetValue(key, out publisher)) {
          return;
        };
        TMask oldMask = publisher.Mask;
        publisher.Unsubscribe(handler, mask);
        if (publisher.IsEmpty) {
          publishers_.Remove(key);
        };
        RaiseIfChanged(key, oldMask, publisher.Mask);
      }
    }

    /// <summary>
    /// Deliver evt to the handlers of key whose mask overlaps mask. The handlers run outside the
    /// lock, so they may subscribe or unsubscribe.
    /// </summary>
    public void Publish(TEvent evt, TMask mask, TKey key) {
      List<Subscriber<TEvent>.EventOccurred> receivers;
      lock (publishers_) {
        MaskedPublisher<TEvent, TMask> publisher;
        if (!publishers_.TryGetValue(key, out publisher)) {
          return;
        };
        receivers = publisher.Receivers(mask);
      }
      foreach (Subscriber<TEvent>.EventOccurred handler in receivers) {
        handler(this, evt);
      };
    }

    private void RaiseIfChanged(TKey key, TMask oldMask, TMask newMask) {
      if (!composer_.Equals(oldMask, newMask) && CompositeMaskChanged != null) {
        CompositeMaskChanged(this, new CompositeMaskedEvent() { key = key, oldMask = oldMask, newMask = newMask });
      };
    }

    /// <summary>Reference to our composer.</summary>
    protected MaskedPublisher<TEvent, TMask>.IComposer composer_;

    /// <summary>The combined mask of a key with no handlers.</summary>
    protected TMask emptyMask_;

    /// <summary>The publisher of each key that has handlers.</summary>
    protected Dictionary<TKey, MaskedPublisher<TEvent, TMask>> publishers_ =
      new Dictionary<TKey, MaskedPublisher<TEvent, TMask>>();
  }
}
