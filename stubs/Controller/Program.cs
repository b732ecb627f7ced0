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
      String line;
      while ((line = Console.ReadLine()) != null) {
        String[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 3 && words[0] == "ai") {
          String error = device.SetAnalogInput(UInt64.Parse(words[1]), Double.Parse(words[2], CultureInfo.InvariantCulture));
          Console.WriteLine(error ?? "ok");
        } else if (words.Length > 0) {
          Console.WriteLine("usage: ai ID VALUE");
        };
      };
      // Without standard input the stand-in keeps serving until it is stopped.
      System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
      return 0;
    }
  }
}
