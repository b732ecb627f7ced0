/*
 * Defines the XML shape for an axis group event: the group name and one repeated data element per
 * AxisGroupData entry.
 */
namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to transfer an axis group based event.
  /// It is not used to return values to the API level.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class AxisGroupDataEvent {
    [System.Xml.Serialization.XmlElement("groupName")]
    public string groupName;
    [System.Xml.Serialization.XmlElement("data")]
    public AxisGroupData[] data;
  }

}
