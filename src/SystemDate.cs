/*
 * Carries a year, month and day as XML. The root element takes the class name, SystemDate, and
 * each field becomes a named child element.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// The SystemDate structure contains the same information as the .Net System.DateTime structure,
  /// but without the data that we don't need to send over the communication media.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class SystemDate {
    [System.Xml.Serialization.XmlElement("year")]
    public int year;
    [System.Xml.Serialization.XmlElement("month")]
    public int month;
    [System.Xml.Serialization.XmlElement("day")]
    public int day;
  }
}
