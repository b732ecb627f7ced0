/*
 * Reads analog input values from the controller and passes its analog input change events on to
 * local handlers. Reads and subscription requests go through the Connection as XML messages built
 * from the nested CommTypes classes, and a MessageError reply becomes an exception. Incoming
 * events arrive from the Connection dispatcher at AnalogInputEventOccurred and are republished
 * through a CompositePublisher keyed by input id. The publisher's list-not-empty and list-empty
 * events trigger the controller-side subscribe and unsubscribe requests, which keeps local
 * handlers and controller subscriptions paired per id.
 */
using System;

using Ixbeza.IEC61131.RMI.Util;

namespace Ixbeza.IEC61131.RMI.Modules {
  /// <summary>
  /// Use this class to send and receive comm messages and events to and from any extended modules.
  /// </summary>
  public class AnalogInput : IAnalogInput {

    /// <summary>
    /// Construct an instance of the class from a Connection object.
    /// </summary>
    /// <param name="c">Connection object</param>
    public AnalogInput(Connection c) {
      // The connection is stored before anything is registered because the handlers below and
      // every request method send through connection_.
      connection_ = c;
      // Registers for AnalogInputEvent messages only, and the dispatcher hands them to
      // AnalogInputEventOccurred. publisher_ already exists at this point because field
      // initializers run before the constructor body.
      connection_.AddEventHandler(typeof(AnalogInputEvent),
                                  new Connection.EventOccurred(this.AnalogInputEventOccurred));
      // When the publisher reports a non-empty subscription list for an id, the controller is
      // asked to start events for that id. The tag is built from the id, so id 3 gives
      // "ai3Subscription".
      publisher_.SubscriptionListNotEmpty += delegate(Object sender,
                                                      CompositePublisher<AnalogInputEvent, UInt64>.CompositePublisherEvent evt) {
        SubscribeAnalogInputEvent(evt.key, String.Concat("ai", evt.key, "Subscription"));
      };
      // This handler builds its tag the same way, so the unsubscribe request names the same
      // subscription that the matching subscribe request created.
      publisher_.SubscriptionListEmpty += delegate(Object sender,
                                                   CompositePublisher<AnalogInputEvent, UInt64>.CompositePublisherEvent evt) {
        UnsubscribeAnalogInputEvent(evt.key, String.Concat("ai", evt.key, "Subscription"));
      };
    }

    /// <summary>
    /// Add an event handler for analog input events. An event handler can be added in one of two ways:
    /// Add a method to your class that meets the EventOccurred delegate definition, create a
    /// delegate of type EventOccurred and add the delegate instance to the list of event
    /// handlers for the particular event type.
    /// The following example shows how to create and add an event handler in this manner.
    /// <code>
    /// public class MyClass
    /// {
    ///   public void Initialize()
    ///   {
    ///     AnalogInputEventOccurred eventHandlerRef;
    ///     eventHandlerRef = new AnalogInputEventOccurred(this.MyEventHandler);
    /// analogInputViews_.AddAnalogInputEventHandler(eventHandlerRef, 0, 1);
    /// }
    /// public void MyEventHandler(Object sender, AnalogInputEvent evt)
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
    ///   public void AnalogInputEventHandler(Object sender, AnalogInputEvent evt){}
    /// }
    /// public class MyOtherClass
    /// {
    ///   public void Initialize()
    ///   {
    ///     EventHandlerClass eventHandler = new EventHandlerClass();
    ///     analogInputViews_.AddAnalogInputEventHandler(eventHandler.AnalogInputEventHandler, 0, 1);
    ///   }
    /// }
    /// </code>
    /// 
    /// Name the methods that are defined within a derived class according to how the method
    /// is used (for example, HandleButtonEvent).
    /// <seealso cref="RemoveAnalogInputEventHandler(Subscriber{AnalogInputEvent}.EventOccurred,ulong)"/>
    /// </summary>
    /// <param name="handler">The method that will be called.</param>
    /// <param name="id">The id of the desired analog input.</param>
    public void AddAnalogInputEventHandler(Subscriber<AnalogInputEvent>.EventOccurred handler, 
                                           UInt64 id) {
      // Only the local publisher is touched here. Any request to the controller comes from the
      // SubscriptionListNotEmpty handler set up in the constructor.
      publisher_.Subscribe(handler, id);
    }

    /// <summary>
    /// Call this method to remove an event handler that was added earlier.
    /// <seealso cref="AddAnalogInputEventHandler(Subscriber{AnalogInputEvent}.EventOccurred,ulong)"/>
    /// </summary>
    /// <param name="handler">The method that will be called.</param>
    /// <param name="id">The id of the desired analog input.</param>
    public void RemoveAnalogInputEventHandler(Subscriber<AnalogInputEvent>.EventOccurred handler,
                                              UInt64 id) {
      // The controller is told to stop only through the SubscriptionListEmpty handler, never
      // directly from this method.
      publisher_.Unsubscribe(handler, id);
    }

    /// <summary>
    /// This method gets called from the connection object event dispatcher when an event of the type
    /// AnalogInputEvent is received. This method then delivers the event to the client event handlers
    /// using the pub/sub design pattern.
    /// </summary>
    /// <param name="sender">The sender of the event (usually the connection).</param>
    /// <param name="evt">The remote event from our module.</param>
    protected void AnalogInputEventOccurred(Object sender, Connection.RemoteEvent evt) {
      // Remote events of any other type are ignored.
      if (evt.evt is AnalogInputEvent) {
        AnalogInputEvent aievt = (AnalogInputEvent)evt.evt;
        // The event is published under its own id, the same key that AddAnalogInputEventHandler
        // subscribes with, so the publisher routes it by input id.
        publisher_.Publish(aievt, aievt.id);
      }
    }

    /// <summary>
    /// This method reads the value of the specified analog input.
    /// </summary>
    /// <param name="id">The id of the analog input to read.</param>
    /// <returns>The current value of the analog input.</returns>
    public virtual double ReadAnalogInput(UInt64 id) {
      //
      // Create request object
      //
      CommTypes.ReadAnalogInput req = new CommTypes.ReadAnalogInput();
      req.id = id;
      // Send takes the module name, the request object and the reply type to produce. The result
      // is either that reply or a MessageError.
      object reply = connection_.Send("AnalogInput",
                                      req,
                                      typeof(CommTypes.ReadAnalogInputReply));
      if (reply is MessageError) {
        // The controller's error text becomes the exception message.
        throw new Exception(((MessageError)reply).returned);
      };
      // Any reply that is not a MessageError is cast directly, so a reply of another type throws
      // InvalidCastException here.
      return ((CommTypes.ReadAnalogInputReply)reply).val;
    }

    /// <summary>
    /// This method is call from the Add[Event]EventHandler when the CompositePublisher SubscriptionListNotEmpty delegate is called.
    /// This method will tell the controller to start generating events for the particular subscription id.
    /// </summary>
    /// <param name="id">The id of the analog input to subscribe to.
    /// </param>
    /// <param name="sub">The subscription id that the events will be tagged with.
    /// </param>
    protected void SubscribeAnalogInputEvent(UInt64 id, String sub) {
      //
      // Create request object
      //
      CommTypes.SubscribeAnalogInputEvent req = new CommTypes.SubscribeAnalogInputEvent();
      req.id = id;
      req.sub = sub;
      // Only an acknowledgement is expected, so nothing is returned, and an error reply throws.
      object reply = connection_.Send("AnalogInput", req, typeof(AckReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
    }

    /// <summary>
    /// This method is call from the Remove[Event]EventHandler when the CompositePublisher SubscriptionListEmpty delegate is called.
    /// This method will tell the controller to stop generating events for the particular subscription id.
    /// </summary>
    /// <param name="id">The id of the analog input to unsubscribe from.
    /// </param>
    /// <param name="sub">The subscription id that the events will be tagged with.
    /// </param>
    protected void UnsubscribeAnalogInputEvent(UInt64 id, String sub) {
      //
      // Create request object
      //
      CommTypes.UnsubscribeAnalogInputEvent req = new CommTypes.UnsubscribeAnalogInputEvent();
      req.id = id;
      req.sub = sub;
      // This mirrors SubscribeAnalogInputEvent with the unsubscribe request type, sending the same
      // id and tag, and an error reply throws.
      object reply = connection_.Send("AnalogInput", req, typeof(AckReply));
      if (reply is MessageError) {
        throw new Exception(((MessageError)reply).returned);
      };
    }

    /// <summary>
    /// This class contains definitions for all the comm message send and reply types.
    /// </summary>
    public class CommTypes {

      /// <summary>
      /// The XmlRoot and XmlElement strings are the names used in the XML message. Renaming the C#
      /// classes or fields leaves the message unchanged, while editing these strings changes it.
      /// </summary>
      [System.Xml.Serialization.XmlRootAttribute("readAnalogInput")]
      public class ReadAnalogInput {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor on each message type.
        /// </summary>
        public ReadAnalogInput() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("readAnalogInputReply")]
      public class ReadAnalogInputReply {
        /// <summary>
        /// This is the input value as a double, and ReadAnalogInput returns it unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlElement("val")]
        public double val;
        public ReadAnalogInputReply() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("subscribeAnalogInputEvent")]
      public class SubscribeAnalogInputEvent {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        /// <summary>
        /// This is the tag built in the constructor handlers, for example "ai3Subscription".
        /// </summary>
        [System.Xml.Serialization.XmlElement("sub")]
        public String sub;
        public SubscribeAnalogInputEvent() { }
      }

      [System.Xml.Serialization.XmlRootAttribute("unsubscribeAnalogInputEvent")]
      public class UnsubscribeAnalogInputEvent {
        [System.Xml.Serialization.XmlElement("id")]
        public UInt64 id;
        [System.Xml.Serialization.XmlElement("sub")]
        public String sub;
        public UnsubscribeAnalogInputEvent() { }
      }

    };

    /// <summary>Reference to our connection.</summary>
    protected Connection connection_;

    /// <summary>
    /// A publisher for broadcasting events to multiple subscribers using a subscription key
    /// to filter which events each subscriber receives.  This composite publisher uses a
    /// UInt64 id as it's key 
    /// </summary>
    protected CompositePublisher<AnalogInputEvent, UInt64> publisher_ =
      new CompositePublisher<AnalogInputEvent, UInt64>();
  }

}
