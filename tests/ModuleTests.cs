/*
 * Tests of the module classes through a real Connection against the controller stand-in,
 * started in-process on ports picked at run time with a fresh ROOT folder.
 * The tests of one class run one at a time, so they share the stand-in's state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixbeza.IEC61131.RMI.Modules;
using Ixbeza.IEC61131.RMI.Util;
using Xunit;

namespace Tests {
  /// <summary>
  /// xUnit creates this once for ModuleTests and hands the same instance to each of its tests. Port
  /// 0 lets the system choose the web and message ports, which are read back from WebPort and
  /// MessagePort once Start returns.
  /// </summary>
  public class DeviceFixture {
    public DeviceFixture() {
      // A new temporary folder stands for the device's files, so files from earlier runs never
      // show up in the archive tests.
      Root = Directory.CreateTempSubdirectory("controller").FullName;
      Device = new Controller.Device(Root);
      Device.Start(0, 0);
      Connection = new Connection("127.0.0.1:" + Device.WebPort, Device.MessagePort);
    }
    public String Root;
    public Controller.Device Device;
    public Connection Connection;
  }

  public class ModuleTests : IClassFixture<DeviceFixture> {
    public ModuleTests(DeviceFixture fixture) {
      fixture_ = fixture;
    }

    [Fact]
    public void ReadAnalogInputGivesTheValueOrTheDeviceError() {
      AnalogInput ai = new AnalogInput(fixture_.Connection);
      fixture_.Device.SetAnalogInput(3, 2.5);
      Assert.Equal(2.5, ai.ReadAnalogInput(3));
      Assert.Equal("no analog input 99", Assert.Throws<Exception>(() => ai.ReadAnalogInput(99)).Message);
    }

    [Fact]
    public void AnalogInputEventsReachEveryHandlerUntilTheLastIsRemoved() {
      AnalogInput ai = new AnalogInput(fixture_.Connection);
      BlockingCollection<String> got = new BlockingCollection<String>();
      Subscriber<AnalogInputEvent>.EventOccurred h1 = (s, e) => got.Add("h1 " + e.id + " " + e.val);
      Subscriber<AnalogInputEvent>.EventOccurred h2 = (s, e) => got.Add("h2 " + e.id + " " + e.val);
      ai.AddAnalogInputEventHandler(h1, 4);
      ai.AddAnalogInputEventHandler(h2, 4);
      fixture_.Device.SetAnalogInput(4, 1.5);
      // The two handlers may run in either order, so the results are sorted before comparing.
      Assert.Equal(new[] { "h1 4 1.5", "h2 4 1.5" }, Take(got, 2).OrderBy(x => x));
      ai.RemoveAnalogInputEventHandler(h1, 4);
      fixture_.Device.SetAnalogInput(4, 2);
      Assert.Equal(new[] { "h2 4 2" }, Take(got, 1));
      ai.RemoveAnalogInputEventHandler(h2, 4);
      // The device no longer holds the subscription, so a second unsubscribe is refused.
      AnalogInput.CommTypes.UnsubscribeAnalogInputEvent req = new AnalogInput.CommTypes.UnsubscribeAnalogInputEvent();
      req.id = 4;
      req.sub = "ai4Subscription";
      // Send gives back the reply object rather than throwing, so a refusal comes back as a
      // MessageError instead of the AckReply type asked for.
      Assert.IsType<MessageError>(fixture_.Connection.Send("AnalogInput", req, typeof(AckReply)));
    }

    [Fact]
    public void WriteChangesOnlyTheMaskedBits() {
      LogicalOutput lo = new LogicalOutput(fixture_.Connection);
      lo.Write(2, 0xF, 0xF);
      lo.Write(2, 0x2, 0x3);
      // Write takes id, value, mask: 0xF sets bits 0 to 3, then mask 0x3 with value 0x2 clears bit
      // 0 and keeps bit 1, giving 0xC | 0x2 = 0xE.
      Assert.Equal(0xEUL, lo.Read(2));
    }

    [Fact]
    public void OutputEventsFollowTheCombinedMaskAndReachOverlappingHandlers() {
      LogicalOutput lo = new LogicalOutput(fixture_.Connection);
      BlockingCollection<String> got = new BlockingCollection<String>();
      Subscriber<OutputEvent>.EventOccurred a = (s, e) => got.Add("a " + e.val + " " + e.mask);
      Subscriber<OutputEvent>.EventOccurred b = (s, e) => got.Add("b " + e.val + " " + e.mask);
      lo.AddOutputEventHandler(a, 5, 0x1);
      lo.AddOutputEventHandler(b, 5, 0x4);
      lo.Write(5, 0x4, 0x4);
      // Only bit 2 changes, which overlaps b's mask but not a's. The event carries the new value 4
      // and the changed bits within the subscription, 4.
      Assert.Equal(new[] { "b 4 4" }, Take(got, 1));
      // The device subscription has the combined mask 0x5.
      lo.Write(5, 0x3, 0x7);
      // The value becomes 0x3, so bits 0, 1 and 2 change. Within mask 0x5 that leaves bits 0 and
      // 2, so the mask is 5, and both handlers overlap it.
      Assert.Equal(new[] { "a 3 5", "b 3 5" }, Take(got, 2).OrderBy(x => x));
      lo.RemoveOutputEventHandler(b, 5, 0x4);
      lo.Write(5, 0x4, 0x7);
      // With b gone the mask is 0x1. The value becomes 0x4, and of the changed bits only bit 0
      // lies in the mask, so a alone gets value 4 and mask 1.
      Assert.Equal(new[] { "a 4 1" }, Take(got, 1));
      lo.RemoveOutputEventHandler(a, 5, 0x1);
    }

    [Fact]
    public void CreateArchiveSavesTheZipOfUserAndProcon() {
      Write("user/a.txt", "a");
      Write("procon/p.txt", "p");
      // The zip goes into ROOT's parent, outside the user and procon folders being archived.
      String file = Path.Combine(fixture_.Root, "..", Path.GetRandomFileName() + ".zip");
      new ArchiveUtility(fixture_.Connection).CreateArchive(file);
      using (ZipArchive zip = ZipFile.OpenRead(file)) {
        // createUserArchive names each entry by its path relative to ROOT, using forward slashes.
        Assert.Contains("user/a.txt", zip.Entries.Select(e => e.FullName));
        Assert.Contains("procon/p.txt", zip.Entries.Select(e => e.FullName));
      }
      ArchiveUtility failing = new ArchiveUtility(Answering(500, 5, "error"));
      Assert.Throws<WebException>(() => failing.CreateArchive(file));
      ArchiveUtility truncated = new ArchiveUtility(Answering(200, 10, "PK"));
      // Content-Length promises 10 bytes but only 2 arrive before the connection drops, and a
      // plain Exception is expected.
      Assert.Throws<Exception>(() => truncated.CreateArchive(file));
    }

    [Fact]
    public void InstallArchiveReplacesUserAndProconAndDeletesTheUpload() {
      String file = Path.Combine(fixture_.Root, "..", Path.GetRandomFileName() + ".zip");
      using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create)) {
        using (StreamWriter w = new StreamWriter(zip.CreateEntry("user/new.txt").Open())) {
          w.Write("new");
        }
      }
      Write("user/old.txt", "old");
      Write("procon/old.txt", "old");
      new ArchiveUtility(fixture_.Connection).InstallArchive(file);
      Assert.Equal("new", File.ReadAllText(Path.Combine(fixture_.Root, "user/new.txt")));
      Assert.False(File.Exists(Path.Combine(fixture_.Root, "user/old.txt")));
      // The archive holds no procon entry, so procon/old.txt can only vanish if the old folders
      // are cleaned before unpacking.
      Assert.False(File.Exists(Path.Combine(fixture_.Root, "procon/old.txt")));
      Assert.Empty(Directory.GetFiles(Path.Combine(fixture_.Root, "ramdisk/upload")));
      File.WriteAllText(file, "not a zip");
      Assert.Throws<WebException>(() => new ArchiveUtility(fixture_.Connection).InstallArchive(file));
    }

    [Fact]
    public void CleanArchiveUserDirectoryEmptiesIt() {
      Write("user/archives/a.zip", "a");
      new ArchiveUtility(fixture_.Connection).CleanArchiveUserDirectory("user/archives");
      // GetFileSystemEntries throws if the folder is missing, so this also checks that the folder
      // itself is kept.
      Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(fixture_.Root, "user/archives")));
    }

    [Fact]
    public void DeleteRamdiskUserFilesDeletesOnlyThoseFiles() {
      Write("ramdisk/user/archives/a.zip", "a");
      Write("ramdisk/user/archives/b.zip", "b");
      // The directory is given without the ramdisk prefix, yet the files under
      // ramdisk/user/archives are the ones expected to go.
      new ArchiveUtility(fixture_.Connection).DeleteRamdiskUserFiles("user/archives", new List<String> { "a.zip" });
      Assert.Equal(new[] { "b.zip" }, Directory.GetFiles(Path.Combine(fixture_.Root, "ramdisk/user/archives")).Select(Path.GetFileName));
    }

    [Fact]
    public void InitializeSramSetsTheOutputsToZero() {
      LogicalOutput lo = new LogicalOutput(fixture_.Connection);
      lo.Write(9, 0x3, 0x3);
      new SystemUtility(fixture_.Connection).InitializeSRAM();
      Assert.Equal(0UL, lo.Read(9));
      Assert.Throws<WebException>(() => new SystemUtility(Answering(500, 5, "error")).InitializeSRAM());
    }

    private void Write(String path, String text) {
      // File.WriteAllText does not create missing folders, so the parent is made first.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(fixture_.Root, path)));
      File.WriteAllText(Path.Combine(fixture_.Root, path), text);
    }

    /// <summary>
    /// A Connection to the stand-in whose web server is another one: it answers one request with
    /// the status, a Content-Length of length and the body, then drops the connection.
    /// </summary>
    private Connection Answering(int status, int length, String body) {
      // Binding port 0 gets a free port from the system. It is released at once because
      // HttpListener needs a concrete port in its prefix.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      HttpListener web = new HttpListener();
      web.Prefixes.Add("http://127.0.0.1:" + port + "/");
      web.Start();
      web.GetContextAsync().ContinueWith(t => {
        // The request body is read to its end before the answer is sent.
        t.Result.Request.InputStream.CopyTo(Stream.Null);
        t.Result.Response.StatusCode = status;
        t.Result.Response.ContentLength64 = length;
        t.Result.Response.OutputStream.Write(Encoding.ASCII.GetBytes(body));
        // Abort drops the connection without finishing the response, so a body shorter than
        // ContentLength64 reaches the client truncated.
        t.Result.Response.Abort();
      });
      return new Connection("127.0.0.1:" + port, fixture_.Device.MessagePort);
    }

    /// <summary>The next count items, waiting at most five seconds for each.</summary>
    private static List<String> Take(BlockingCollection<String> got, int count) {
      List<String> items = new List<String>();
      String item;
      // A missing item ends the loop early, so the list comes back short and the caller's
      // Assert.Equal fails.
      while (items.Count < count && got.TryTake(out item, 5000)) {
        items.Add(item);
      };
      // The short wait, followed by the empty check, catches duplicate or extra events that arrive
      // just after the expected ones.
      Thread.Sleep(200);
      Assert.Empty(got);
      return items;
    }

    private DeviceFixture fixture_;
  }
}
