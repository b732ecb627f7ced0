/*
 * A stand-in for the controller, not the device itself: 16 analog inputs and 16 logical outputs
 * (ids 0-15, all 0 at start) served on a TCP message port. Each message is one UTF-8 XML document
 * followed by a zero byte; a <request module="..."> gets a <reply>, and subscriptions (per
 * connection, by tag) get <event sub="..."> messages when a value they concern changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Controller {
  public partial class Device {

    public Device(String root) {
      Root = Path.GetFullPath(root);
    }

    public String Root { get; private set; }
    public Int32 MessagePort { get; private set; }

    /// <summary>Start the message port and the web server; port 0 picks a free port.</summary>
    public void Start(Int32 webPort, Int32 messagePort) {
      listener_ = new TcpListener(IPAddress.Loopback, messagePort);
      listener_.Start();
      MessagePort = ((IPEndPoint)listener_.LocalEndpoint).Port;
      Thread accept = new Thread(Accept);
      accept.IsBackground = true;
      accept.Start();
      StartWeb(webPort);
    }

    /// <summary>Set an analog input; its subscribers get an event when the value changes.</summary>
    /// <returns>null, or the error text for an unknown id.</returns>
    public String SetAnalogInput(UInt64 id, double val) {
      if (id >= Count) {
        return "no analog input " + id;
      };
      lock (lock_) {
        if (analogInputs_[id] == val) {
          return null;
        };
        analogInputs_[id] = val;
        foreach (Client client in clients_) {
          foreach (KeyValuePair<String, UInt64> sub in client.aiSubs.Where(s => s.Value == id)) {
            client.Write("event", sub.Key, new XElement("AnalogInputEvent", new XElement("id", id),
                                                           new XElement("val", XmlConvert.ToString(val))));
          };
        };
      }
      return null;
    }

    /// <summary>Set the masked bits of a logical output and send events for the changed bits.</summary>
    private void WriteOutput(UInt64 id, UInt64 val, UInt64 mask) {
      UInt64 old = outputs_[id];
      outputs_[id] = (old & ~mask) | (val & mask);
      UInt64 changed = old ^ outputs_[id];
      foreach (Client client in clients_) {
        foreach (KeyValuePair<String, UInt64[]> sub in client.loSubs) {
          if (sub.Value[0] == id && (sub.Value[1] & changed) != 0) {
            client.Write("event", sub.Key, new XElement("OutputEvent", new XElement("id", id),
                                                          new XElement("val", outputs_[id]),
                                                          new XElement("mask", changed & sub.Value[1])));
          };
        };
      };
    }

    private void Accept() {
      while (true) {
        Client client = new Client(listener_.AcceptTcpClient());
        Thread reader = new Thread(() => Serve(client));
        reader.IsBackground = true;
        reader.Start();
      };
    }

    /// <summary>Answers the requests of one connection until it closes.</summary>
    private void Serve(Client client) {
      lock (lock_) {
        clients_.Add(client);
      }
      try {
        Stream stream = client.tcp.GetStream();
        MemoryStream message = new MemoryStream();
        int b;
        while ((b = stream.ReadByte()) >= 0) {
          if (b != 0) {
            message.WriteByte((byte)b);
            continue;
          };
          XElement request = XElement.Parse(Encoding.UTF8.GetString(message.ToArray()));
          message.SetLength(0);
          XElement reply;
          lock (lock_) {
            reply = Answer(client, (String)request.Attribute("module"), request.Elements().First());
          }
          client.Write("reply", null, reply);
        };
      }
      catch (Exception) {
        // A closed or broken connection ends it.
      };
      lock (lock_) {
        clients_.Remove(client);
      }
      client.tcp.Close();
    }

    private XElement Answer(Client client, String module, XElement msg) {
      String name = msg.Name.LocalName;
      if (!Messages.Contains(module + "." + name)) {
        return Error(String.Format("unknown message {0} in module {1}", name, module));
      };
      UInt64 id = (UInt64)msg.Element("id");
      String sub = (String)msg.Element("sub");
      if (id >= Count) {
        return Error(String.Format("no {0} {1}", module == "AnalogInput" ? "analog input" : "logical output", id));
      };
      switch (module + "." + name) {
      case "AnalogInput.readAnalogInput":
        return new XElement("readAnalogInputReply", new XElement("val", XmlConvert.ToString(analogInputs_[id])));
      case "AnalogInput.subscribeAnalogInputEvent":
        client.aiSubs[sub] = id;
        return new XElement("ackReply");
      case "AnalogInput.unsubscribeAnalogInputEvent":
        return client.aiSubs.Remove(sub) ? new XElement("ackReply") : Error("no subscription " + sub);
      case "LogicalOutput.read":
        return new XElement("readReply", new XElement("val", outputs_[id]));
      case "LogicalOutput.write":
        WriteOutput(id, (UInt64)msg.Element("val"), (UInt64)msg.Element("mask"));
        return new XElement("ackReply");
      case "LogicalOutput.subscribeOutputEvent":
        client.loSubs[sub] = new UInt64[] { id, (UInt64)msg.Element("mask") };
        return new XElement("ackReply");
      default: // LogicalOutput.unsubscribeOutputEvent
        return client.loSubs.Remove(sub) ? new XElement("ackReply") : Error("no subscription " + sub);
      };
    }

    private static XElement Error(String text) {
      return new XElement("messageError", new XElement("returned", text));
    }

    /// <summary>One connection with its subscriptions by tag: input id, or output id and mask.</summary>
    private class Client {
      public Client(TcpClient c) { tcp = c; }
      public TcpClient tcp;
      public Dictionary<String, UInt64> aiSubs = new Dictionary<String, UInt64>();
      public Dictionary<String, UInt64[]> loSubs = new Dictionary<String, UInt64[]>();

      /// <summary>Send content wrapped in a reply or event element, ended by a zero byte.</summary>
      public void Write(String wrapper, String sub, XElement content) {
        XElement message = new XElement(wrapper, content);
        if (sub != null) {
          message.SetAttributeValue("sub", sub);
        };
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting) + "\0");
        lock (this) {
          try {
            tcp.GetStream().Write(bytes, 0, bytes.Length);
          }
          catch (Exception) {
            // The reader of this connection ends it.
          };
        }
      }
    }

    private static readonly String[] Messages = {
      "AnalogInput.readAnalogInput", "AnalogInput.subscribeAnalogInputEvent", "AnalogInput.unsubscribeAnalogInputEvent",
      "LogicalOutput.read", "LogicalOutput.write", "LogicalOutput.subscribeOutputEvent", "LogicalOutput.unsubscribeOutputEvent"
    };
    private const UInt64 Count = 16;
    private Object lock_ = new Object();
    private TcpListener listener_;
    private List<Client> clients_ = new List<Client>();
    private double[] analogInputs_ = new double[Count];
    private UInt64[] outputs_ = new UInt64[Count];
  }
}
