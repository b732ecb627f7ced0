/*
 * Defines the XML shape for one frame's info: its name and the names of the axes it includes, each
 * written as a repeated axis element.
 */
namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used for a return of an axis group frame info message.
  /// Name is the name of the frame (from frameNames) and axis represent the axis
  /// name (from axisNames) that the frame includes.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class AxisGroupFrameInfo {
    [System.Xml.Serialization.XmlElement("name")]
    public string name;
    [System.Xml.Serialization.XmlElement("axis")]
    public string[] axis;
  };
}
