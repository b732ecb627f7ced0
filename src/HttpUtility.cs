/*
 * Builds the multipart/form-data posts that ArchiveUtility sends to the controller's web server.
 * One boundary is shared by the request and its parts, and UpdateBoundary makes a new one at the
 * start of each request. Every part starts with its boundary line; GetBoundaryBytes gives the last
 * part and the closing boundary. Requests are not buffered, so their headers and body go out as
 * they are written.
 */
using System;
using System.Net;
using System.Text;

namespace Ixbeza.IEC61131.RMI.HttpUtil {
  /// <summary>
  /// Helpers for multipart form posts to the controller.
  /// </summary>
  public static class HttpUtility {

    /// <summary>
    /// Make a new boundary for the next request.
    /// </summary>
    public static void UpdateBoundary() {
      boundary_ = "---------------------------" + DateTime.Now.Ticks.ToString("x");
    }

    /// <summary>
    /// Create a multipart POST request to uri with the current boundary.
    /// </summary>
    public static HttpWebRequest CreatePostRequest(String uri) {
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
      req.Method = "POST";
      req.ContentType = "multipart/form-data; boundary=" + boundary_;
      req.AllowWriteStreamBuffering = false;
      return req;
    }

    /// <summary>
    /// The header of a file part; the file's bytes follow it.
    /// </summary>
    /// <param name="filePath">The file's path; only its name is sent.</param>
    /// <param name="contentType">The file's content type.</param>
    public static String CreateFilePostDataString(String filePath, String contentType) {
      String fileName = filePath.Substring(filePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
      return String.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\n" +
                           "Content-Type: {2}\r\n\r\n", boundary_, fileName, contentType);
    }

    /// <summary>
    /// One method_invocation part for each method, holding a webPost element that names the
    /// method and holds the data at the same index.
    /// </summary>
    public static String CreateMethodPostDataString(String[] methods, String[] data) {
      StringBuilder parts = new StringBuilder();
      for (int i = 0; i < methods.Length; i++) {
        parts.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"method_invocation\"\r\n\r\n" +
                           "<?xml version=\"1.0\"?><webPost function=\"{1}\">{2}</webPost>\r\n",
                           boundary_, methods[i], data[i]);
      };
      return parts.ToString();
    }

    /// <summary>
    /// A last plain field part with name and value, then the closing boundary, as UTF-8 bytes.
    /// It starts with the line end that ends a file's bytes.
    /// </summary>
    public static byte[] GetBoundaryBytes(String name, String value) {
      return Encoding.UTF8.GetBytes(String.Format("\r\n--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n" +
                                                  "{2}\r\n--{0}--\r\n", boundary_, name, value));
    }

    private static String boundary_ = "---------------------------" + DateTime.Now.Ticks.ToString("x");
  }
}
