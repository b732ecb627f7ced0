/*
 * Carries an hour, minute and second as XML. The unnamed XmlRoot makes the root element
 * SystemTime, and each field becomes a named child element.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// The SystemTime structure contains the same information as the .Net System.DateTime structure,
  /// but without the data that we don't need to send over the communication media.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class SystemTime {
    [System.Xml.Serialization.XmlElement("hour")]
    public int hour;
    [System.Xml.Serialization.XmlElement("minute")]
    public int minute;
    [System.Xml.Serialization.XmlElement("second")]
    public int second;
  }
}
