/*
 * A stand-in for the controller, not the device itself: starts its web server and message port on
 * this machine, then reads "ai ID VALUE" lines from standard input to change analog inputs.
 * Usage: Controller ROOT WEBPORT MSGPORT, where ROOT is the folder standing for the device's files.
 */
using System;
using System.Globalization;

namespace Controller {
  public static class Program {
    public static int Main(String[] args) {
      if (args.Length != 3) {
        Console.Error.WriteLine("usage: Controller ROOT WEBPORT MSGPORT");
        return 2;
      };
      Device device = new Device(args[0]);
      device.Start(Int32.Parse(args[1]), Int32.Parse(args[2]));
      Console.WriteLine("controller stand-in: web port {0}, message port {1}, root {2}",
                        device.WebPort, device.MessagePort, device.Root);
      System.Threading.Thread input = new System.Threading.Thread(() => ReadInput(device));
      input.IsBackground = true;
      input.Start();
      // Serves until Ctrl+C or SIGTERM, also after standard input ends.
      device.WaitForShutdown();
      return 0;
    }

    /// <summary>Takes "ai ID VALUE" lines until standard input ends.</summary>
    private static void ReadInput(Device device) {
      String line;
      while ((line = Console.ReadLine()) != null) {
        String[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        UInt64 id;
        double val;
        if (words.Length == 3 && words[0] == "ai" && UInt64.TryParse(words[1], out id) &&
            Double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out val)) {
          String error = device.SetAnalogInput(id, val);
          Console.WriteLine(error ?? "ok");
        } else if (words.Length > 0) {
          Console.WriteLine("usage: ai ID VALUE");
        };
      };
    }
  }
}
