/*
 * Resets the controller's system memory by posting a form to its web server instead of sending a
 * Connection message. InitializeSRAM calls PostInitializeSRAM, which builds the request from the
 * connection's IP address, writes the body and reads the reply as text. Failures are thrown to the
 * caller, and InitializeSRAM discards the reply text.
 */
using System;
using System.Text;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Use this class to send and receive comm messages and events to and from any extended modules.
  /// </summary>
  public class SystemUtility : ISystemUtility {
    /// <summary>
    /// {0} is filled with connection_.IpAddress.
    /// </summary>
    protected const string URI_FORMAT_BASE_ = "http://{0}/post/setup/sram.html";
    protected Ixbeza.IEC61131.RMI.Util.Connection connection_;

    /// <summary>
    /// Construct an instance of the class from a Connection object.
    /// </summary>
    /// <param name="c">Connection object</param>
    public SystemUtility(Ixbeza.IEC61131.RMI.Util.Connection c) {
      connection_ = c;
    }
    protected string PostInitializeSRAM() {
      try {
        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(string.Format(URI_FORMAT_BASE_, connection_.IpAddress));

        req.Method = "POST";
        // Unbuffered, the request goes out as it is written, before the reply is looked for.
        req.AllowWriteStreamBuffering = false;
        req.ContentType = "application/x-www-form-urlencoded";
        req.Headers.Add("Accept-Encoding", "gzip, deflate");
        req.Headers.Add("Cache-Control", "no-cache");
        req.KeepAlive = true;
        // The body is one form field, method_invocation, whose value is an XML webPost element
        // naming the initializeSRAM function.
        String str = "method_invocation=<?xml version=\"1.0\"?>";
        str += "<webPost function=\"initializeSRAM\">";
        str += "</webPost>\r\n";
        byte[] formData = System.Text.Encoding.UTF8.GetBytes(str);

        // ContentLength is set from the UTF-8 byte count, which must match the bytes written to
        // the request stream.
        req.ContentLength = formData.Length;

        // Send Form Data to Server
        System.IO.Stream reqStream = req.GetRequestStream();
        reqStream.Write(formData, 0, formData.Length);
        reqStream.Close();

        req.ContentType = "";
        req.KeepAlive = true;

        // The reply is waited for first, so HaveResponse is true once the device has answered.
        System.Net.HttpWebResponse rsp = (System.Net.HttpWebResponse)req.GetResponse();
        if (req.HaveResponse) {
          // Get response from WebServer
          System.IO.StreamReader sr = new System.IO.StreamReader(rsp.GetResponseStream());

          string ret = sr.ReadToEnd();
          sr.Close();

          return ret;
        } else {
          return "";
        }
      } catch (System.Net.WebException) {
        // Both catches rethrow, so a failed post reaches the caller as its exception.
        throw;
      } catch (Exception) {
        throw;
      }
    }

    /// <summary>
    /// This message initializes all of the system memory on the controller to the hardcoded defaults. You should call this between downloads to make sure that there are no issues arising from when the system tries to map your memtabs/manifest to the current state of system memory. Note - it is a very good idea to run a Save command once you know a download succeeded.
    /// </summary>
    public void InitializeSRAM() {
      PostInitializeSRAM();
    }
  }
}
