/*
 * The TCP connection to the controller's message port. Each message is one UTF-8 XML document
 * followed by a zero byte: a request wraps the serialized request object in
 * <request module="...">, and the controller answers with <reply> holding the reply object or a
 * messageError, or sends <event sub="..."> holding an event object at any time. A reader thread
 * takes every message off the socket; replies go to the one waiting Send, and events are queued
 * for a dispatcher thread that hands them to the handlers of their type, so a handler may itself
 * call Send. A lost connection makes Send return a MessageError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Ixbeza.IEC61131.RMI.Util {
  /// <summary>
  /// Use this class to connect to the controller and exchange comm messages and events with it.
  /// </summary>
  public class Connection {

    /// <summary>
    /// The method called from the dispatcher thread with each event of a registered type.
    /// </summary>
    /// <param name="sender">The connection.</param>
    /// <param name="evt">The event received.</param>
    public delegate void EventOccurred(Object sender, RemoteEvent evt);

    /// <summary>
    /// An event received from the controller.
    /// </summary>
    public class RemoteEvent {
      /// <summary>The event object, of one of the types given to AddEventHandler.</summary>
      public Object evt;
    }

    /// <summary>
    /// Connect to the controller's message port and start the reader and dispatcher threads.
    /// </summary>
    /// <param name="ipAddress">The controller's address, with its web port if that is not 80,
    /// for example "127.0.0.1:8080". The web utilities put it into their URLs.</param>
    /// <param name="port">The controller's message port.</param>
    public Connection(String ipAddress, Int32 port) {
      IpAddress = ipAddress;
      client_ = new TcpClient(new Uri("http://" + ipAddress).DnsSafeHost, port);
      stream_ = client_.GetStream();
      Thread reader = new Thread(ReadMessages);
      reader.IsBackground = true;
      reader.Start();
      Thread dispatcher = new Thread(DispatchEvents);
      dispatcher.IsBackground = true;
      dispatcher.Start();
    }

    /// <summary>The controller's address as given to the constructor.</summary>
    public String IpAddress { get; private set; }

    /// <summary>
    /// Register a handler for the events whose XML the serializer of eventType can read.
    /// </summary>
    public void AddEventHandler(Type eventType, EventOccurred handler) {
      lock (handlers_) {
        List<EventOccurred> list;
        if (!handlers_.TryGetValue(eventType, out list)) {
          list = new List<EventOccurred>();
          handlers_.Add(eventType, list);
        };
        list.Add(handler);
      }
    }

    /// <summary>
    /// Send a request to a module and wait for its reply.
    /// </summary>
    /// <param name="module">The module name, for example "AnalogInput".</param>
    /// <param name="request">The request object, serialized by XmlSerializer.</param>
    /// <param name="replyType">The type to read the reply as.</param>
    /// <returns>An object of replyType, or a MessageError.</returns>
    public object Send(String module, object request, Type replyType) {
      lock (sendLock_) {
        try {
          StringBuilder text = new StringBuilder();
          XmlWriterSettings settings = new XmlWriterSettings();
          settings.OmitXmlDeclaration = true;
          using (XmlWriter writer = XmlWriter.Create(text, settings)) {
            writer.WriteStartElement("request");
            writer.WriteAttributeString("module", module);
            new XmlSerializer(request.GetType()).Serialize(writer, request, NoNamespaces);
            writer.WriteEndElement();
          }
          text.Append('\0');
          byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
          stream_.Write(bytes, 0, bytes.Length);
        }
        catch (Exception exp) {
          return Error("connection lost: " + exp.Message);
        };
        XElement reply;
        if (!replies_.TryTake(out reply, Timeout.Infinite)) {
          return Error("connection lost");
        };
        if (reply.Name.LocalName == "messageError") {
          replyType = typeof(MessageError);
        };
        try {
          return new XmlSerializer(replyType).Deserialize(reply.CreateReader());
        }
        catch (Exception exp) {
          return Error("unreadable reply " + reply.Name.LocalName + ": " + exp.Message);
        };
      }
    }

    private static MessageError Error(String text) {
      MessageError error = new MessageError();
      error.returned = text;
      return error;
    }

    /// <summary>
    /// Reads messages until the connection ends, then ends the reply and event queues.
    /// </summary>
    private void ReadMessages() {
      MemoryStream message = new MemoryStream();
      byte[] buffer = new byte[4096];
      try {
        int count;
        while ((count = stream_.Read(buffer, 0, buffer.Length)) > 0) {
          for (int i = 0; i < count; i++) {
            if (buffer[i] != 0) {
              message.WriteByte(buffer[i]);
              continue;
            };
            XElement root = XElement.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
            XElement content = root.Elements().FirstOrDefault();
            if (root.Name.LocalName == "reply" && content != null) {
              replies_.Add(content);
            } else if (root.Name.LocalName == "event" && content != null) {
              events_.Add(content);
            };
          };
        };
      }
      catch (Exception) {
        // A closed socket or an unreadable message ends the connection.
      };
      replies_.CompleteAdding();
      events_.CompleteAdding();
      client_.Close();
    }

    /// <summary>
    /// Hands each queued event to the handlers of the first registered type that can read it.
    /// </summary>
    private void DispatchEvents() {
      foreach (XElement content in events_.GetConsumingEnumerable()) {
        EventOccurred[] handlers = null;
        RemoteEvent remoteEvent = new RemoteEvent();
        lock (handlers_) {
          foreach (KeyValuePair<Type, List<EventOccurred>> entry in handlers_) {
            XmlSerializer serializer = new XmlSerializer(entry.Key);
            if (serializer.CanDeserialize(content.CreateReader())) {
              remoteEvent.evt = serializer.Deserialize(content.CreateReader());
              handlers = entry.Value.ToArray();
              break;
            };
          };
        }
        if (handlers != null) {
          foreach (EventOccurred handler in handlers) {
            handler(this, remoteEvent);
          };
        };
      };
    }

    /// <summary>Namespaces that leave the xsi and xsd declarations out of a request.</summary>
    private static readonly XmlSerializerNamespaces NoNamespaces =
      new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });

    private TcpClient client_;
    private NetworkStream stream_;
    private Object sendLock_ = new Object();
    private BlockingCollection<XElement> replies_ = new BlockingCollection<XElement>();
    private BlockingCollection<XElement> events_ = new BlockingCollection<XElement>();
    private Dictionary<Type, List<EventOccurred>> handlers_ = new Dictionary<Type, List<EventOccurred>>();
  }
}
