/*
 * A stand-in for the controller's web server, not the device itself. POST /post/PATH runs the
 * form's method_invocation calls and answers ROOT/ramdisk/www/PATH when that file exists;
 * POST /upload/PATH saves the uploaded files to ROOT/ramdisk/upload, then runs the calls in order.
 * A controller path /x is ROOT/x.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Controller {
  public partial class Device {

    public Int32 WebPort { get; private set; }

    private void StartWeb(Int32 port) {
      WebApplicationBuilder builder = WebApplication.CreateBuilder();
      builder.Logging.SetMinimumLevel(LogLevel.Warning);
      web_ = builder.Build();
      web_.Urls.Add("http://127.0.0.1:" + port);
      web_.MapPost("/post/{**path}", async (HttpContext context, String path) => {
        RunMethods(await context.Request.ReadFormAsync());
        String file = Path.Combine(Root, "ramdisk", "www", path);
        return File.Exists(file) ? Results.File(file, "application/zip") : Results.Text("OK");
      });
      web_.MapPost("/upload/{**path}", async (HttpContext context) => {
        IFormCollection form = await context.Request.ReadFormAsync();
        Directory.CreateDirectory(Path.Combine(Root, "ramdisk", "upload"));
        foreach (IFormFile upload in form.Files) {
          using (FileStream file = File.Create(Path.Combine(Root, "ramdisk", "upload", Path.GetFileName(upload.FileName)))) {
            await upload.CopyToAsync(file);
          }
        };
        RunMethods(form);
        return Results.Text("OK");
      }).DisableAntiforgery();
      web_.StartAsync().Wait();
      WebPort = new Uri(web_.Urls.First()).Port;
    }

    /// <summary>Blocks until the web server is stopped, by Ctrl+C or SIGTERM.</summary>
    public void WaitForShutdown() {
      web_.WaitForShutdown();
    }

    /// <summary>Runs each method_invocation field of the form, in order.</summary>
    private void RunMethods(IFormCollection form) {
      foreach (String invocation in form["method_invocation"]) {
        XElement call = XDocument.Parse(invocation.Trim()).Root;
        String[] values = call.Elements().Select(e => e.Value.Trim()).ToArray();
        lock (lock_) {
          switch ((String)call.Attribute("function")) {
          case "initializeSRAM":
            for (UInt64 id = 0; id < Count; id++) {
              WriteOutput(id, 0, UInt64.MaxValue);
            };
            break;
          case "createUserArchive": // <archive>, then the <dir>s to zip
            String archive = DevicePath(values[0]);
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            File.Delete(archive);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
              foreach (String dir in values.Skip(1).Where(d => Directory.Exists(DevicePath(d)))) {
                foreach (String file in Directory.GetFiles(DevicePath(dir), "*", SearchOption.AllDirectories)) {
                  zip.CreateEntryFromFile(file, Path.GetRelativePath(Root, file).Replace('\\', '/'));
                };
              };
            }
            break;
          case "cleanUserDir":
            foreach (String dir in values.Where(d => Directory.Exists(DevicePath(d)))) {
              foreach (String entry in Directory.GetFileSystemEntries(DevicePath(dir))) {
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
              };
            };
            break;
          case "unpackUserArchive":
            ZipFile.ExtractToDirectory(DevicePath(values[0]), Root, true);
            break;
          case "deleteFileUpload":
            foreach (String name in values) {
              File.Delete(Path.GetFullPath(Path.Combine(Root, "ramdisk", "upload", name)));
            };
            break;
          };
        }
      };
    }

    /// <summary>The file under ROOT for a controller path such as /ramdisk/upload/a.zip or user.</summary>
    private String DevicePath(String path) {
      return Path.GetFullPath(Path.Combine(Root, path.TrimStart('/')));
    }

    private WebApplication web_;
  }
}
