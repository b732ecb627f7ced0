/*
 * Moves user archives between this machine and the controller's web server over plain HTTP instead
 * of Connection messages. CreateArchive posts a fixed form to the create endpoint and saves the
 * response body to a local file. InstallArchive uploads a local zip in a multipart body together
 * with clean, unpack and delete method calls, while the clean and delete operations send method
 * parts only. HttpUtility builds the multipart pieces, and its boundary is refreshed at the start
 * of each of these requests. The Post methods return the reply text, which the public methods do
 * not pass on, and throw a failed request to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using Ixbeza.IEC61131.RMI.HttpUtil;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Use this class to send and receive comm messages and events to and from any extended modules.
  /// </summary>
  public class ArchiveUtility : IArchiveUtility {
    /// <summary>
    /// {0} in both URIs is the connection's IP address.
    /// </summary>
    private const string CREATE_URI_FORMAT_BASE_ = @"http://{0}/post/tmp/archive.zip";
    private const string INSTALL_URI_FORMAT_BASE_ = @"http://{0}/upload/setup/archive.xml";
    /// <summary>
    /// This is a ready-made form body that is already URL-encoded. It is sent byte for byte as
    /// UTF-8 with no formatting applied.
    /// </summary>
    private const string CREATE_METHOD_ = @"method_invocation=%3C%3Fxml+version%3D%221.0%22+encoding%3D%22utf-8%22%3F%3E%3CwebPost+function%3D%22createUserArchive%22%3E%3Carchive%3E+%2Framdisk%2Fwww%2Ftmp%2Farchive.zip+%3C%2Farchive%3E%3Cdir%3E+user+%3C%2Fdir%3E%0D%0A%09%3Cdir%3E+procon+%3C%2Fdir%3E%3C%2FwebPost%3E%0D%0A&downloadButton=Download";
    private Util.Connection connection_;

    public void InstallArchive(string filePath) {
      // The reply text returned by PostInstallArchive is not passed to the caller.
      PostInstallArchive(filePath);
    }

    public void CreateArchive(String filePath) {
      // A failed request throws, and then no local file is created. A failed download or write
      // is thrown as well.
      HttpWebResponse response = PostCreateArchive();
      if (response != null) {
        if (!WriteArchiveFromController(filePath, response)) {
          throw new Exception("the archive could not be saved to " + filePath);
        };
      };
    }

    /// <summary>
    /// This message deletes the specified user files in the specified user directory.
    /// The directory path specified should begin with "user/", "procon/", or "ramdisk/", 
    /// e.g. "user/archives". A list of files are required (these should not have any paths). 
    /// This message can be used to clear the contents of a user directory by specifying 
    /// all of the files in the directory to delete.
    /// 
    /// <seealso cref="DeleteRamdiskUserFiles"/>
    /// </summary>
    /// <param name="userDirectoryPath">The path of the directory containing the file(s) to delete.</param>
    public void CleanArchiveUserDirectory(string userDirectoryPath) {
      // Only the path is sent, and the reply text is dropped.
      PostCleanUserDirectory(userDirectoryPath);
    }

    /// <summary>
    /// This message marks the specified files for deletion at the next start; the specified 
    /// directory in the message is meant to be part of the path that specifies the files, 
    /// and is not required. This message deletes all of the specified files, which are 
    /// relative to the root "/user" directory, at the next start. The path of the files, 
    /// providing that they are relative, should begin with "user/", "procon/", or 
    /// "ramdisk/", e.g. "user/archives".
    /// </summary>
    /// <param name="userDirectoryPath"></param>
    public void DeleteRamdiskUserFiles(string userDirectoryPath, List<string> fileNameList) {
      PostDeleteRamdiskUserFiles(userDirectoryPath, fileNameList);
    }

    public ArchiveUtility(Util.Connection c) {
      connection_ = c;
    }

    protected HttpWebResponse PostCreateArchive() {
      try {
        byte[] formData = System.Text.Encoding.UTF8.GetBytes(CREATE_METHOD_);

        HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(
                                  string.Format(CREATE_URI_FORMAT_BASE_, connection_.IpAddress));
        httpReq.Method = "POST";
        httpReq.ContentType = "application/x-www-form-urlencoded";
        // This must equal the bytes written below, which are exactly formData.
        httpReq.ContentLength = formData.Length;
        httpReq.KeepAlive = true;
        httpReq.Headers.Add("Cache-Control", "no-cache");

        Stream stream = httpReq.GetRequestStream();
        stream.Write(formData, 0, formData.Length);

        // The response is returned open, and WriteArchiveFromController reads it and closes the
        // reader.
        return (HttpWebResponse)httpReq.GetResponse();
      }
      catch {
        // Any failure is rethrown, including an HTTP error status, which GetResponse throws as a
        // WebException.
        throw;
      };
    }

    protected bool WriteArchiveFromController(String filePath, HttpWebResponse response) {
      try {
        // The streams are closed when the method is left, also on a failure.
        using Stream responseStream = response.GetResponseStream();
        // FileMode.Create creates the file or truncates an existing one.
        using FileStream fileStream = new FileStream(filePath, FileMode.Create);
        using BinaryReader rd = new BinaryReader(responseStream);

        byte b;
        // This is the header's length. The loop copies exactly that many bytes, one at a time.
        // When the length is 0, or -1 for an unknown length, it copies none and leaves an empty
        // file.
        long fileLength = response.ContentLength;
        try {
          while (fileLength > 0) {
            b = rd.ReadByte();
            fileStream.WriteByte(b);
            fileLength--;
          }
        }
        catch {
          // The stream ended before the header's length, or the file could not be written.
          return false;
        };

        fileStream.Flush();
        fileStream.Close();
        rd.Close();
        return true;
      }
      catch {
        // Any failure while opening the response stream or the local file, or while closing it,
        // returns false.
        return false;
      };
    }

    protected String PostInstallArchive(String filePath) {
      String retStr;

      try {
        String fileName = filePath;
        Int32 nIndex;

        // A backslash or a slash counts as a separator, so "C:\data\a.zip" and "/data/a.zip" give
        // "a.zip", the name that the file part carries.
        nIndex = filePath.LastIndexOfAny(new char[] { '\\', '/' });
        if (nIndex >= 0)
          fileName = filePath.Substring(nIndex + 1);

        // The boundary is refreshed first, so the request, the part strings and the boundary bytes
        // are all built after it.
        HttpUtility.UpdateBoundary();
        HttpWebRequest req = HttpUtility.CreatePostRequest(
                              string.Format(INSTALL_URI_FORMAT_BASE_, connection_.IpAddress));

        req.Headers.Add("Accept-Encoding", "gzip, deflate");
        req.KeepAlive = true;

        // This is the file part's header text, built from the path and the zip content type. The
        // file bytes themselves are written to the stream after it.
        string fileDataString = HttpUtility.CreateFilePostDataString(filePath, "application/x-zip-compressed");
        byte[] fileData = Encoding.UTF8.GetBytes(fileDataString);

        // Three method calls are listed in order, each with its data string at the same index:
        // clean the user and procon directories, unpack the uploaded archive, then delete the
        // upload. With fileName "a.zip" the unpack data is
        // "<archive>/ramdisk/upload/a.zip</archive>".
        string[] methods = new string[] { "cleanUserDir", "unpackUserArchive", "deleteFileUpload" };
        string[] data = new string[] { "<dir>user</dir><dir>procon</dir>", 
                                       string.Format("<archive>/ramdisk/upload/{0}</archive>", fileName), 
                                       string.Format("<filename>{0}</filename>", fileName) };

        String methodDataString = HttpUtility.CreateMethodPostDataString(methods, data);
        byte[] methodData = Encoding.UTF8.GetBytes(methodDataString);
        byte[] boundaryData = GetBoundaryBytes();

        // Prepare File its not loaded from the buffer but streamed directly later 
        // cannot know in advance whether whole file will be posted and therefore not in buffer
        FileInfo file = new FileInfo(filePath);
        using FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read);
        BinaryReader br = new BinaryReader(fileStream);

        // add together the length and fix the content length
        req.ContentLength = fileData.Length + fileStream.Length + methodData.Length + boundaryData.Length;

        // send everything but the File
        Stream httpReqStream = req.GetRequestStream();
        // The body goes out in this order: method parts, file part header, file bytes, closing
        // boundary.
        httpReqStream.Write(methodData, 0, methodData.Length);
        httpReqStream.Write(fileData, 0, fileData.Length);

        // Send the file with repeated write on the stream
        byte[] fileBuffer = new byte[fileStream.Length];
        int count = 0;
        while ((count = br.Read(fileBuffer, 0, fileBuffer.Length)) != 0)
          httpReqStream.Write(fileBuffer, 0, count);
        httpReqStream.Write(boundaryData, 0, boundaryData.Length);

        httpReqStream.Close();

        fileStream.Close();

        req.ContentType = "";
        req.KeepAlive = true;
        HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();

        // Get response from WebServer
        StreamReader sr = new StreamReader(rsp.GetResponseStream());

        retStr = sr.ReadToEnd();
        sr.Close();
      }
      catch (WebException) {
        // As in the other Post methods, errors are rethrown to the caller.
        throw;
      }
      catch (Exception) {
        throw;
      };

      return retStr;
    }

    protected String PostCleanUserDirectory(String userDirectoryPath) {
      String retStr;

      try {
        HttpUtility.UpdateBoundary();
        HttpWebRequest req = HttpUtility.CreatePostRequest(
                              string.Format(INSTALL_URI_FORMAT_BASE_, connection_.IpAddress));

        req.Headers.Add("Accept-Encoding", "gzip, deflate");
        req.KeepAlive = true;

        string[] methods = new string[] { "cleanUserDir" };
        // For example, "user/archives" gives "<dir>user/archives</dir>".
        string[] data = new string[] { string.Format("<dir>{0}</dir>", userDirectoryPath) };

        String methodDataString = HttpUtility.CreateMethodPostDataString(methods, data);
        byte[] methodData = Encoding.UTF8.GetBytes(methodDataString);
        byte[] boundaryData = GetBoundaryBytes();

        // Only the method part and the boundary are written, so together they make up the whole
        // length.
        req.ContentLength = methodData.Length + boundaryData.Length;

        Stream httpReqStream = req.GetRequestStream();
        httpReqStream.Write(methodData, 0, methodData.Length);
        httpReqStream.Write(boundaryData, 0, boundaryData.Length);
        httpReqStream.Close();

        req.ContentType = "";
        req.KeepAlive = true;

        HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();

        // Get response from WebServer
        StreamReader sr = new StreamReader(rsp.GetResponseStream());

        retStr = sr.ReadToEnd();
        sr.Close();
      }
      catch (WebException) {
        throw;
      }
      catch (Exception) {
        throw;
      };

      return retStr;
    }

    protected String PostDeleteRamdiskUserFiles(String userDirectoryPath, List<string> fileNameList) {
      String retStr;

      try {
        // For example, path "user/archives" with files "a.zip" and "b.zip" gives
        // "<filename>../user/archives/a.zip</filename><filename>../user/archives/b.zip</filename>".
        // An empty list sends an empty data string. A null list throws inside the try, and that
        // is rethrown.
        string iFileNames = "";
        foreach(string fileName in fileNameList) {
          iFileNames += string.Format("<filename>../{0}/{1}</filename>", userDirectoryPath, fileName);
        };
        HttpUtility.UpdateBoundary();
        HttpWebRequest req = HttpUtility.CreatePostRequest(
                              string.Format(INSTALL_URI_FORMAT_BASE_, connection_.IpAddress));

        req.Headers.Add("Accept-Encoding", "gzip, deflate");
        req.KeepAlive = true;

        string[] methods = new string[] { "deleteFileUpload" };
        string[] data = new string[] { iFileNames };

        String methodDataString = HttpUtility.CreateMethodPostDataString(methods, data);
        byte[] methodData = Encoding.UTF8.GetBytes(methodDataString);
        byte[] boundaryData = GetBoundaryBytes();

        req.ContentLength = methodData.Length + boundaryData.Length;

        Stream httpReqStream = req.GetRequestStream();
        httpReqStream.Write(methodData, 0, methodData.Length);
        httpReqStream.Write(boundaryData, 0, boundaryData.Length);
        httpReqStream.Close();

        req.ContentType = "";
        req.KeepAlive = true;

        HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();

        // Get response from WebServer
        StreamReader sr = new StreamReader(rsp.GetResponseStream());

        retStr = sr.ReadToEnd();
        sr.Close();
      }
      catch (WebException) {
        throw;
      }
      catch (Exception) {
        throw;
      };

      return retStr;
    }

    private byte[] GetBoundaryBytes() {
      // The boundary bytes are built from the name uploadButton and the value Upload for every
      // request in this class.
      return HttpUtility.GetBoundaryBytes("uploadButton", "Upload");
    }
  }
}
