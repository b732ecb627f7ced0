/*
 * Defines the XML shape of the controller's error reply. Connection.Send also returns one when the
 * connection is lost or the reply cannot be read, and the module classes turn its text into an
 * exception.
 */
using System;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// The reply to a request that failed.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute("messageError")]
  public class MessageError {
    /// <summary>
    /// The error text, for example "no analog input 99".
    /// </summary>
    [System.Xml.Serialization.XmlElement("returned")]
    public String returned;
    public MessageError() { }
  }
}
