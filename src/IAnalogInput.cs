/*
 * The public operations of AnalogInput: reading an input and adding or removing local handlers
 * for its change events.
 */
using System;

using Ixbeza.IEC61131.RMI.Util;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Reads analog inputs and passes their change events on to local handlers.
  /// </summary>
  public interface IAnalogInput {
    void AddAnalogInputEventHandler(Subscriber<AnalogInputEvent>.EventOccurred handler, UInt64 id);
    void RemoveAnalogInputEventHandler(Subscriber<AnalogInputEvent>.EventOccurred handler, UInt64 id);
    double ReadAnalogInput(UInt64 id);
  }
}
