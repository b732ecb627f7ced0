/*
 * Defines the XML shape for a logical output change event: the id of the output, its new value and
 * the mask of the changed bits that the subscription asked for. LogicalOutput routes it by id and
 * mask.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// This structure is used to transfer a logical output based event.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute]
  public class OutputEvent {
    [System.Xml.Serialization.XmlElement("id")]
    public UInt64 id;
    /// <summary>
    /// The whole output word after the change.
    /// </summary>
    [System.Xml.Serialization.XmlElement("val")]
    public UInt64 val;
    /// <summary>
    /// The bits that changed, limited to the bits of the subscription.
    /// </summary>
    [System.Xml.Serialization.XmlElement("mask")]
    public UInt64 mask;
  }
}
