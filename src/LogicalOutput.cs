/*
 * Reads and writes logical output words on the controller and passes bit-level change events for
 * them on to local handlers. Requests go through the Connection as XML messages built from the
 * nested CommTypes classes, and a MessageError reply becomes an exception. Handlers subscribe with
 * an output id and a bit mask. A CompositeMaskedPublisher, given MaskComposer to combine and
 * compare masks, tracks a combined mask per id. When that combined mask changes, the
 * CompositeMaskChanged handler replaces the controller subscription for the id, and incoming
 * OutputEvents are republished by their id and mask.
 */
using System;

using Ixbeza.IEC61131.RMI.Util;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Use this class to send and receive comm messages and events to and from any extended modules.
  /// </summary>
  public class LogicalOutput : ILogicalOutput {

    /// <summary>
    /// Construct an instance of the class from a Connection object.
    /// </summary>
    /// <param name="c">Connection object</param>
    public LogicalOutput(Connection c) {
      // The connection is stored first because the request methods and the mask-change handler
      // send through it.
      connection_ = c;
      // Only OutputEvent messages are routed to OutputEventOccurred.
      connection_.AddEventHandler(typeof(OutputEvent), 
                                  new Connection.EventOccurred(this.OutputEventOccurred));
      // composer_ is already set here because field initializers run before the constructor body.
      // The publisher uses it to combine and compare masks.
      publisher_ = new CompositeMaskedPublisher<OutputEvent, UInt64, UInt64>(composer_, 0);
      // This handler replaces the controller subscription for an id whenever the id's combined
      // mask changes. For example, if the combined mask for id 5 goes from 0x1 to 0x5, the 0x1
      // subscription is removed and a 0x5 subscription is made, both tagged "lo5Subscription".
      publisher_.CompositeMaskChanged += delegate(Object source,
                                                  CompositeMaskedPublisher<OutputEvent, UInt64, UInt64>.CompositeMaskedEvent evt) {
        // A zero old mask means the id had no controller subscription yet, so there is nothing to
        // remove.
        if (evt.oldMask > 0) {
          // The removal is sent before the new subscription because both requests carry the same
          // tag for the id.
          UnsubscribeOutputEvent(evt.key, evt.oldMask, String.Concat("lo", evt.key, "Subscription"));
        };
        // A zero new mask means no handler is interested in the id any more, so only the removal
        // is sent.
        if (evt.newMask > 0) {
          SubscribeOutputEvent(evt.key, evt.newMask, String.Concat("lo", evt.key, "Subscription"));
        };
      };
    }

    /// <summary>
    /// Add an event handler for logical output events. An event handler can be added in one of two ways:
    /// Add a method to your class that meets the EventOccurred delegate definition, create a
    /// delegate of type EventOccurred and add the delegate instance to the list of event
    /// handlers for the particular event type.
    /// The following example shows how to create and add an event handler in this manner.
    /// <code>
    /// public class MyClass
    /// {
    ///   public void Initialize()
    ///   {
    ///     OutputEventOccurred eventHandlerRef;
    ///     eventHandlerRef = new OutputEventOccurred(this.MyEventHandler);
    /// logicalOutputViews_.AddOutputEventHandler(eventHandlerRef, 0, 1);
    /// }
    /// public void MyEventHandler(Object sender, OutputEvent evt)
    /// {
    ///   MessageBox.Show(evt.ToString());
    /// }
    /// }
    /// </code>
    /// In the second method of adding a handler, the client creates an instance of the derived
    /// class with the defined method and passes that object with a reference to the method
    /// (as a delegate) that can handle the event.
    /// Add a method to any class that meets the EventOccurred delegate definition and create an instance of that class and an instance of the EventOccurred delegate;
    /// the method in the class is passed to the constructor method of the delegate class. The pair are then added as a handler for a particular event type.
    /// The following example shows how to create and add an event handler in this manner.
    /// <code>
    /// public class EventHandlerClass
    /// {
    ///   public void OutputEventHandler(Object sender, OutputEvent evt){}
    /// }
    /// public class MyOtherClass
    /// {
    ///   public void Initialize()
    ///   {
    ///     EventHandlerClass eventHandler = new EventHandlerClass();
    ///     logicalOutputViews_.AddOutputEventHandler(eventHandler.OutputEventHandler, 0, 1);
    ///   }
    /// }
    /// </code>
    /// 
    /// Name the methods that are defined within a derived class according to how the method
    /// is used (for example, HandleButtonEvent).
    /// <seealso cref="RemoveOutputEventHandler(Subscriber{OutputEvent}.EventOccurred,ulong,ulong)"/>
    /// </summary>
    /// <param name="handler">The method that will be called.</param>
    /// <param name="id">The id of the desired logical output.</param>
    /// <param name="mask">The bit(s) of the logical output value you are interested in.</param>
    public void AddOutputEventHandler(Subscriber<OutputEvent>.EventOccurred handler, 
                                      UInt64 id,
                                      UInt64 mask) {
      // The publisher takes the mask before the id, which is the reverse of this method's
      // parameter order. Any controller request follows from the CompositeMaskChanged handler, not
      // from this call.
      publisher_.Subscribe(handler, mask, id);
    }

    /// <summary>
    /// Call this method to remove an event handler that was added earlier.
    /// <seealso cref="AddOutputEventHandler(Subscriber{OutputEvent}.EventOccurred,ulong,ulong)"/>
    /// </summary>
    /// <param name="handler">The method that will be called.</param>
    /// <param name="id">The id of the desired logical output.</param>
    /// <param name="mask">The bit(s) of the logical output value you are interested in.</param>
    public void RemoveOutputEventHandler(Subscriber<OutputEvent>.EventOccurred handler,
                                         UInt64 id,
                                         UInt64 mask) {
      // Pass the same handler, id and mask that were used when adding, with mask before id as in
      // AddOutputEventHandler.
      publisher_.Unsubscribe(handler, mask, id);
    }

    /// <summary>
    /// This method gets called from the connection object event dispatcher when an event of the type
    /// OutputEvent is received. This method then delivers the event to the client event handlers
    /// using the pub/sub design pattern.
    /// </summary>
    /// <param name="sender">The sender of the event (usually the connection).</param>
    /// <param name="evt">The remote event from our module.</param>
    protected void OutputEventOccurred(Object sender, Connection.RemoteEvent evt) {
      // Remote events of any other type are ignored.
      if (evt.evt is OutputEvent) {
        OutputEvent opevt = (OutputEvent)evt.evt;
        // The event is published with its own mask and id, in the same mask-then-id order used
        // when subscribing.
        publisher_.Publish(opevt, opevt.mask, opevt.id);
      }
    }

    /// <summary>
    /// This message reads the value of the specified logical output.
    /// </summary>
    /// <param name="id">The id of the logical output to read.</param>
    /// <returns>The current value of the logical output.</returns>
    public virtual UInt64 Read(UInt64 id) {
      //
      // Create request object
      //
      CommTypes.Read req = new CommTypes.Read();
      req.id = id;
      // The reply is either a ReadReply or a MessageError. Any other reply type throws
      // InvalidCastException at the cast below.
      object reply = connection_.Send("LogicalOutput",
                                      req,
                                      typeof(CommTypes.ReadReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
      // This is the whole output word as the controller reports it.
      return ((CommTypes.ReadReply)reply).val;
    }

    /// <summary>
    /// This message writes to the specified logical output. Only the bits specified by the mask are modified.
    /// </summary>
    /// <param name="id">The id of the logical output to modify.</param>
    /// <param name="val">The value to write to the bit(s) specified by the mask.</param>
    /// <param name="mask">The bit(s) of the logical output that should be modified.</param>
    public virtual void Write(UInt64 id, UInt64 val, UInt64 mask) {
      //
      // Create request object
      //
      CommTypes.Write req = new CommTypes.Write();
      req.id = id;
      req.val = val;
      req.mask = mask;
      // The value and the mask travel separately. For example, val 0x2 with mask 0x3 asks for bit
      // 1 set and bit 0 cleared. Only an acknowledgement comes back.
      object reply = connection_.Send("LogicalOutput", req, typeof(AckReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
    }

    /// <summary>
    /// This method is called when the CompositeMaskedPublisher CompositeMaskChanged event reports a new mask.
    /// This method will tell the controller to start generating events for the particular subscription id.
    /// </summary>
    /// <param name="id">The id of the logical output to subscribe to.
    /// </param>
    /// <param name="mask">The bit(s) of the logical output value you are interested in.
    /// </param>
    /// <param name="sub">The subscription id that the events will be tagged with.
    /// </param>
    protected void SubscribeOutputEvent(UInt64 id, UInt64 mask, String sub) {
      //
      // Create request object
      //
      CommTypes.SubscribeOutputEvent req = new CommTypes.SubscribeOutputEvent();
      req.id = id;
      req.mask = mask;
      req.sub = sub;
      // The mask sent is the combined mask that the publisher reports, not a single handler's
      // mask.
      object reply = connection_.Send("LogicalOutput", req, typeof(AckReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
    }

    /// <summary>
    /// This method is called when the CompositeMaskedPublisher CompositeMaskChanged event reports an old mask.
    /// This method will tell the controller to stop generating events for the particular subscription id.
    /// </summary>
    /// <param name="id">The id of the logical output to unsubscribe from.
    /// </param>
    /// <param name="mask">The bit(s) of the logical output value you are interested in.
    /// </param>
    /// <param name="sub">The subscription id that the events will be tagged with.
    /// </param>
    protected void UnsubscribeOutputEvent(UInt64 id, UInt64 mask, String sub) {
      //
      // Create request object
      //
      CommTypes.UnsubscribeOutputEvent req = new CommTypes.UnsubscribeOutputEvent();
      req.id = id;
      req.mask = mask;
      req.sub = sub;
      // The old mask is sent with the same tag that the earlier subscribe used.
      object reply = connection_.Send("LogicalOutput", req, typeof(AckReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
    }

    /// <summary>
    /// This Mask Composer allows users to subscribe to bit fields.
    /// </summary>
    protected class MaskComposer : MaskedPublisher<OutputEvent, UInt64>.IComposer {
      /// <summary>
      /// Compose ORs two masks, so 0x1 and 0x4 give 0x5. Equals is plain equality. Overlaps is true
      /// when the masks share any bit: 0x5 and 0x4 share 0x4, while 0x1 and 0x2 share none.
      /// </summary>
      public ulong Compose(ulong m1, ulong m2) { return (m1 | m2); }
      public bool Equals(ulong m1, ulong m2) { return (m1 == m2); }
      public bool Overlaps(ulong m1, ulong m2) { return ((m1 & m2) != 0); }
    };

    /// <summary>
    /// This class contains definitions for all the comm message send and reply types.
    /// </summary>
    public class CommTypes {

      /// <summary>
      /// The XmlRoot and XmlElement strings are the message's XML names, so changing them changes
      /// the message, while renaming C# members does not. Each type keeps a public parameterless
      /// constructor for XmlSerializer.
      /// </summary>
      [System.Xml.Serialization.XmlRootAttribute("read")]
      public class Read {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        public Read() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("readReply")]
      public class ReadReply {
        [System.Xml.Serialization.XmlElement("val")]
        public UInt64 val;
        public ReadReply() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("write")]
      public class Write {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        [System.Xml.Serialization.XmlElement("val")]
        public UInt64 val;
        [System.Xml.Serialization.XmlElement("mask")]
        public UInt64 mask;
        public Write() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("subscribeOutputEvent")]
      public class SubscribeOutputEvent {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        [System.Xml.Serialization.XmlElement("mask")]
        public UInt64 mask;
        [System.Xml.Serialization.XmlElement("sub")]
        public String sub;
        public SubscribeOutputEvent() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("unsubscribeOutputEvent")]
      public class UnsubscribeOutputEvent {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        [System.Xml.Serialization.XmlElement("mask")]
        public UInt64 mask;
        [System.Xml.Serialization.XmlElement("sub")]
        public String sub;
        public UnsubscribeOutputEvent() { }
      }
    };

    /// <summary>Reference to our connection.</summary>
    protected Connection connection_;

    /// <summary>Reference to our composer.</summary>
    protected MaskComposer composer_ = new MaskComposer();

    /// <summary>
    /// A publisher for broadcasting events to multiple subscribers using a subscription key
    /// to filter which events each subscriber receives.  This composite publisher uses a
    /// UInt64 id and mask as it's key 
    /// </summary>
    protected CompositeMaskedPublisher<OutputEvent, UInt64, UInt64> publisher_;

  }

}
