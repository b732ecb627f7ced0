/*
 * Keeps the handlers of one key, each with the mask it subscribed with, and their combined mask.
 * An event carries a mask too, and reaches only the handlers whose mask overlaps it. The composer
 * says how masks combine, compare and overlap. Callers hold their own lock around it.
 */
using System;
using System.Collections.Generic;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// A publisher that delivers an event to the handlers whose mask overlaps the event's mask.
  /// </summary>
  public class MaskedPublisher<TEvent, TMask> {

    /// <summary>
    /// Combines, compares and overlaps masks.
    /// </summary>
    public interface IComposer {
      /// <summary>The mask that covers both masks.</summary>
      TMask Compose(TMask m1, TMask m2);
      /// <summary>True when both masks are the same.</summary>
      bool Equals(TMask m1, TMask m2);
      /// <summary>True when the masks share any part.</summary>
      bool Overlaps(TMask m1, TMask m2);
    }

    /// <summary>
    /// Construct a publisher with no handlers, whose combined mask is emptyMask.
    /// </summary>
    public MaskedPublisher(IComposer composer, TMask emptyMask) {
      composer_ = composer;
      emptyMask_ = emptyMask;
    }

    /// <summary>The composition of every handler's mask, or the empty mask.</summary>
    public TMask Mask {
      get {
        TMask mask = emptyMask_;
        foreach (KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask> entry in subscribers_) {
          mask = composer_.Compose(mask, entry.Value);
        };
        return mask;
      }
    }

    /// <summary>True when no handler is left.</summary>
    public bool IsEmpty {
      get { return subscribers_.Count == 0; }
    }

    /// <summary>Add a handler with its mask.</summary>
    public void Subscribe(Subscriber<TEvent>.EventOccurred handler, TMask mask) {
      subscribers_.Add(new KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask>(handler, mask));
    }

    /// <summary>Remove a handler that was added with an equal mask.</summary>
    public void Unsubscribe(Subscriber<TEvent>.EventOccurred handler, TMask mask) {
      int index = subscribers_.FindIndex(delegate(KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask> entry) {
        return entry.Key == handler && composer_.Equals(entry.Value, mask);
      });
      if (index >= 0) {
        subscribers_.RemoveAt(index);
      };
    }

    /// <summary>The handlers whose mask overlaps mask, which an event with that mask reaches.</summary>
    public List<Subscriber<TEvent>.EventOccurred> Receivers(TMask mask) {
      List<Subscriber<TEvent>.EventOccurred> receivers = new List<Subscriber<TEvent>.EventOccurred>();
      foreach (KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask> entry in subscribers_) {
        if (composer_.Overlaps(entry.Value, mask)) {
          receivers.Add(entry.Key);
        };
      };
      return receivers;
    }

    /// <summary>Reference to our composer.</summary>
    protected IComposer composer_;

    /// <summary>The combined mask of no handlers.</summary>
    protected TMask emptyMask_;

    /// <summary>Each handler with the mask it subscribed with, in the order added.</summary>
    protected List<KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask>> subscribers_ =
      new List<KeyValuePair<Subscriber<TEvent>.EventOccurred, TMask>>();
  }
}
