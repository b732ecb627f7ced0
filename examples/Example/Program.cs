/*
 * The example: runs one operation of the library against a controller (or the stand-in in
 * stubs/Controller) and prints what it gives.
 * Usage: Example HOST[:WEBPORT] MSGPORT COMMAND ARGS; numbers are decimal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixbeza.IEC61131.RMI.Modules;
using Ixbeza.IEC61131.RMI.Util;

namespace Example {
  public static class Program {
    private const String Usage = "usage: Example HOST[:WEBPORT] MSGPORT COMMAND ARGS\n" +
      "commands: read-ai ID | watch-ai ID | read-lo ID | write-lo ID VAL MASK | watch-lo ID MASK |\n" +
      "          create-archive FILE | install-archive FILE | clean-dir DIR | delete-files DIR FILE... | init-sram";

    /// <summary>
    /// Exit code 2 means a usage error (too few arguments or an unknown command), 1 means any
    /// exception on the way, and 0 means the command ran.
    /// </summary>
    public static int Main(String[] args) {
      if (args.Length < 3) {
        Console.Error.WriteLine(Usage);
        return 2;
      };
      try {
        // A port or operand that is not a decimal number, or a refused connection, throws here or
        // below and ends in the catch with exit code 1.
        Connection connection = new Connection(args[0], Int32.Parse(args[1]));
        AnalogInput analogInput = new AnalogInput(connection);
        LogicalOutput logicalOutput = new LogicalOutput(connection);
        ArchiveUtility archiveUtility = new ArchiveUtility(connection);
        SystemUtility systemUtility = new SystemUtility(connection);
        // The operands are the arguments after COMMAND; a command given too few operands fails on
        // the index and also exits with 1.
        String[] operands = args.Skip(3).ToArray();
        switch (args[2]) {
        case "read-ai":
          Console.WriteLine("analog input {0}: {1}", operands[0], analogInput.ReadAnalogInput(UInt64.Parse(operands[0])));
          break;
        case "watch-ai":
          // The handler prints each event that reaches it until Enter is pressed.
          Subscriber<AnalogInputEvent>.EventOccurred aiHandler = delegate(Object sender, AnalogInputEvent evt) {
            Console.WriteLine("analog input {0}: {1}", evt.id, evt.val);
          };
          analogInput.AddAnalogInputEventHandler(aiHandler, UInt64.Parse(operands[0]));
          Console.WriteLine("watching analog input {0}; Enter ends", operands[0]);
          Console.ReadLine();
          // The removal passes the same delegate object and id as the add above, so that this
          // handler's subscription is the one removed.
          analogInput.RemoveAnalogInputEventHandler(aiHandler, UInt64.Parse(operands[0]));
          break;
        case "read-lo":
          Console.WriteLine("logical output {0}: {1}", operands[0], logicalOutput.Read(UInt64.Parse(operands[0])));
          break;
        case "write-lo":
          logicalOutput.Write(UInt64.Parse(operands[0]), UInt64.Parse(operands[1]), UInt64.Parse(operands[2]));
          // Reading back after the write shows the whole resulting word, not just the masked bits.
          Console.WriteLine("logical output {0}: {1}", operands[0], logicalOutput.Read(UInt64.Parse(operands[0])));
          break;
        case "watch-lo":
          Subscriber<OutputEvent>.EventOccurred loHandler = delegate(Object sender, OutputEvent evt) {
            // evt.mask holds only the changed bits that fall inside the subscribed mask.
            Console.WriteLine("logical output {0}: {1} (changed bits {2})", evt.id, evt.val, evt.mask);
          };
          logicalOutput.AddOutputEventHandler(loHandler, UInt64.Parse(operands[0]), UInt64.Parse(operands[1]));
          Console.WriteLine("watching logical output {0}, mask {1}; Enter ends", operands[0], operands[1]);
          Console.ReadLine();
          // The removal repeats the handler, id and mask of the add, because a handler is removed
          // only with an equal mask.
          logicalOutput.RemoveOutputEventHandler(loHandler, UInt64.Parse(operands[0]), UInt64.Parse(operands[1]));
          break;
        case "create-archive":
          archiveUtility.CreateArchive(operands[0]);
          Console.WriteLine("archive saved to {0}", operands[0]);
          break;
        case "install-archive":
          archiveUtility.InstallArchive(operands[0]);
          Console.WriteLine("archive {0} installed", operands[0]);
          break;
        case "clean-dir":
          archiveUtility.CleanArchiveUserDirectory(operands[0]);
          Console.WriteLine("{0} cleaned", operands[0]);
          break;
        case "delete-files":
          // Every operand after DIR is a file name to delete there.
          archiveUtility.DeleteRamdiskUserFiles(operands[0], operands.Skip(1).ToList());
          Console.WriteLine("deleted from {0}: {1}", operands[0], String.Join(" ", operands.Skip(1)));
          break;
        case "init-sram":
          systemUtility.InitializeSRAM();
          Console.WriteLine("SRAM initialized");
          break;
        default:
          Console.Error.WriteLine(Usage);
          return 2;
        };
        return 0;
      }
      catch (Exception exp) {
        // Only the exception's message is printed, without its type or stack.
        Console.Error.WriteLine("error: " + exp.Message);
        return 1;
      };
    }
  }
}
