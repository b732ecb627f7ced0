/*
 * Defines the XML shape for an analog input change event: the id of the input and its new value.
 * The controller sends it to each subscription of that input, and AnalogInput routes it by id.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to transfer an analog input based event.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class AnalogInputEvent {
    [System.Xml.Serialization.XmlElement("id")]
    public UInt64 id;
    [System.Xml.Serialization.XmlElement("val")]
    public double val;
  }
}
