/*
 * Defines the XML shape of the controller's plain acknowledgement, the reply to requests that
 * return no value.
 */
namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// The reply to a request that succeeded and returns nothing.
  /// </summary>
  [System.Xml.Serialization.XmlRootAttribute("ackReply")]
  public class AckReply {
    public AckReply() { }
  }
}
