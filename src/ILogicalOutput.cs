/*
 * The public operations of LogicalOutput: reading and masked writing of an output word, and adding
 * or removing local handlers for its bit change events.
 */
using System;

using Ixbeza.IEC61131.RMI.Util;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Reads and writes logical outputs and passes their change events on to local handlers.
  /// </summary>
  public interface ILogicalOutput {
    void AddOutputEventHandler(Subscriber<OutputEvent>.EventOccurred handler, UInt64 id, UInt64 mask);
    void RemoveOutputEventHandler(Subscriber<OutputEvent>.EventOccurred handler, UInt64 id, UInt64 mask);
    UInt64 Read(UInt64 id);
    void Write(UInt64 id, UInt64 val, UInt64 mask);
  }
}
