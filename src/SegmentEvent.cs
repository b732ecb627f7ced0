/*
 * Defines the XML shape for a segment event. It names the segment by segID and axis group, and
 * gives the kind of event as a number from EventType.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to transfer an segment based event.
  /// It is not used to return values to the API level.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class SegmentEvent {
    /// <summary>
    /// Enumeration describing each of the different segment events in RMI V2 MC
    /// </summary>
    public enum EventType {
      added = 0,
      removed = 1,
      started = 2,
      completed = 3,
      aborted = 4,
      paused = 5,
      resumed = 6,
      queueEmpty = 7,
      atTarget = 8,
      stopped = 9,
      overridden = 10,
      changedMaxSpeed = 11
    }

    /// <summary>
    /// The event kind is stored as a short rather than the enum. Cast it to EventType to read it;
    /// for example, 3 is completed.
    /// </summary>
    [System.Xml.Serialization.XmlElement("eventType")]
    public short eventType;
    [System.Xml.Serialization.XmlElement("segID")]
    public UInt64 segID;
    [System.Xml.Serialization.XmlElement("axisGroup")]
    public string axisGroup;
  }
}
