/*
 * Tests of the Util classes: the publishers' first-handler and last-handler events, the
 * combined mask changing only when it differs, and Send on a lost connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ixbeza.IEC61131.RMI.Modules;
using Ixbeza.IEC61131.RMI.Util;
using Xunit;

namespace Tests {
  public class UtilTests {
    /// <summary>
    /// The combined mask is the bitwise OR of the handlers' masks. Two masks overlap when they
    /// share a set bit.
    /// </summary>
    private class OrComposer : MaskedPublisher<OutputEvent, UInt64>.IComposer {
      public UInt64 Compose(UInt64 m1, UInt64 m2) { return m1 | m2; }
      public bool Equals(UInt64 m1, UInt64 m2) { return m1 == m2; }
      public bool Overlaps(UInt64 m1, UInt64 m2) { return (m1 & m2) != 0; }
    }

    [Fact]
    public void ListEventsComeWithTheFirstHandlerAndTheLastRemoval() {
      CompositePublisher<AnalogInputEvent, UInt64> publisher = new CompositePublisher<AnalogInputEvent, UInt64>();
      List<String> seen = new List<String>();
      publisher.SubscriptionListNotEmpty += (s, e) => seen.Add("first " + e.key);
      publisher.SubscriptionListEmpty += (s, e) => seen.Add("last " + e.key);
      Subscriber<AnalogInputEvent>.EventOccurred h1 = (s, e) => seen.Add("h1 " + e.id);
      Subscriber<AnalogInputEvent>.EventOccurred h2 = (s, e) => seen.Add("h2 " + e.id);
      publisher.Subscribe(h1, 1);
      publisher.Subscribe(h2, 1);
      // Key 2 has no subscribers, so neither h1 nor h2 runs and nothing is added.
      publisher.Publish(new AnalogInputEvent() { id = 2 }, 2);
      publisher.Unsubscribe(h1, 1);
      publisher.Unsubscribe(h2, 1);
      // Adding h2 to a non-empty list, and removing h1 while h2 remains, raise no list event.
      Assert.Equal(new[] { "first 1", "last 1" }, seen);
    }

    [Fact]
    public void CombinedMaskGoesFromOneToFiveAndBack() {
      CompositeMaskedPublisher<OutputEvent, UInt64, UInt64> publisher =
        new CompositeMaskedPublisher<OutputEvent, UInt64, UInt64>(new OrComposer(), 0);
      List<String> seen = new List<String>();
      publisher.CompositeMaskChanged += (s, e) => seen.Add(e.key + ": " + e.oldMask + "->" + e.newMask);
      Subscriber<OutputEvent>.EventOccurred a = (s, e) => { };
      Subscriber<OutputEvent>.EventOccurred b = (s, e) => { };
      publisher.Subscribe(a, 0x1, 7);
      publisher.Subscribe(b, 0x4, 7);
      publisher.Subscribe(b, 0x1, 7);
      publisher.Unsubscribe(b, 0x4, 7);
      publisher.Unsubscribe(b, 0x1, 7);
      publisher.Unsubscribe(a, 0x1, 7);
      // The trace: a adds 0x1 (0 to 1), and b's 0x4 makes 5. b's 0x1 leaves 5, so no event.
      // Dropping b's 0x4 leaves 1 | 1 = 1 (5 to 1). Dropping b's 0x1 keeps a's 1, so no event.
      // Dropping a gives 0.
      Assert.Equal(new[] { "7: 0->1", "7: 1->5", "7: 5->1", "7: 1->0" }, seen);
    }

    [Fact]
    public void SendOnALostConnectionGivesAMessageError() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      Connection connection = new Connection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
      // AcceptTcpClient takes the Connection's socket and closes it at once, so the next Send
      // finds the peer gone.
      listener.AcceptTcpClient().Close();
      listener.Stop();
      Assert.IsType<MessageError>(connection.Send("AnalogInput", new AnalogInput.CommTypes.ReadAnalogInput(), typeof(AckReply)));
    }
  }
}
