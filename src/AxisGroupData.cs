/*
 * Defines the XML shape for one frame's axis data: the frame name plus each axis's index,
 * position, velocity, acceleration and torque.
 */
namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to transfer an axis group based event.
  /// It is not used to return values to the API level.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class AxisGroupData {
    [System.Xml.Serialization.XmlElement("frame")]
    public string frame;
    /// <summary>
    /// XmlElement on an array gives one repeated axis element per entry, with no wrapping element.
    /// </summary>
    [System.Xml.Serialization.XmlElement("axis")]
    public Axis[] axis;

    [System.Xml.Serialization.XmlRootAttribute]
    public class Axis {
      [System.Xml.Serialization.XmlElement("index")]
      public int index;
      [System.Xml.Serialization.XmlElement("pos")]
      public double pos;
      [System.Xml.Serialization.XmlElement("vel")]
      public double vel;
      [System.Xml.Serialization.XmlElement("accel")]
      public double accel;
      [System.Xml.Serialization.XmlElement("trq")]
      public double trq;
    }
  }
}
