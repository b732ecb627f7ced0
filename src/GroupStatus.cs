/*
 * Defines the XML shape for a motion group's status as two boolean child elements, active and
 * singleStep.
 */
namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used for getting motion connection status from the controller.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class GroupStatus {
    [System.Xml.Serialization.XmlElement("active")]
    public bool active;
    [System.Xml.Serialization.XmlElement("singleStep")]
    public bool singleStep;
  }
}
