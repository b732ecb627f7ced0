/*
 * Holds the handler signature that the publishers deliver events of type T to.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// A subscriber to events of type T.
  /// </summary>
  public class Subscriber<T> {
    /// <summary>
    /// The method called with each event that reaches this subscriber.
    /// </summary>
    /// <param name="sender">The publisher that delivers the event.</param>
    /// <param name="evt">The event.</param>
    public delegate void EventOccurred(Object sender, T evt);
  }
}
