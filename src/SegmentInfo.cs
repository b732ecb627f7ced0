/*
 * Defines the XML shape for a segment sent to the controller: its id, type, state, target position
 * and target velocity. segType and state are shorts that hold SegType and State values.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to send data for a new segment to the controller. This is used 
  /// for 
  /// linear, joint, circular, and helical moves
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class SegmentInfo {
    /// <summary>
    /// Enumeration describing each segment type in RMI V2 MC.
    /// </summary>
    public enum SegType {
      other = 0,
      linear = 1,
      circular = 2,
      helical = 3,
      velocity = 4,
      torque = 5
    }

    /// <summary>
    /// Enumeration describing the different segment states in RMI V2 MC.
    /// </summary>
    public enum State {
      unknown = 0,
      queued = 1,
      inProgress = 2,
      paused = 3,
      completed = 4,
      unattached = 5
    }

    [System.Xml.Serialization.XmlElement("segID")]
    public UInt64 segID;
    /// <summary>
    /// Read the type with (SegType)segType, so 2 is circular. Under State, the value 2 is
    /// inProgress.
    /// </summary>
    [System.Xml.Serialization.XmlElement("segType")]
    public short segType;
    [System.Xml.Serialization.XmlElement("state")]
    public short state;
    [System.Xml.Serialization.XmlElement("targetPos")]
    public TargetPos targetPos;
    [System.Xml.Serialization.XmlElement("targetVel")]
    public TargetVel targetVel;

    /// <summary>
    /// Each wrapper holds a double array, written as repeated data elements inside targetPos or
    /// targetVel.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute]
    public class TargetPos {
      [System.Xml.Serialization.XmlElement("data")]
      public double[] data;
    };

    [System.Xml.Serialization.XmlRootAttribute]
    public class TargetVel {
      [System.Xml.Serialization.XmlElement("data")]
      public double[] data;
    };

  };
}
