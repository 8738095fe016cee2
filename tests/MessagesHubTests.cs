/*
 * Tests the UDP message hub on a port that was free at the time. Each datagram received should
 * raise MessageUpdate with its text. Stop should release the port so that a later Start can listen
 * again. A Start on a port held by another socket should end on its own without blocking the next
 * Start.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SecondScreen.Configuration;
using UDPMessagesHub;
using Xunit;

namespace Tests
{
    public class MessagesHubTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The probe is closed on return, so
        /// the port is likely, though not certain, to stay free.
        /// </summary>
        static int FreeUdpPort()
        {
            using var probe = new UdpClient(0);
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        static string SendAndWait(MessagesHub hub, string text)
        {
            using var received = new ManualResetEventSlim();
            string got = null;
            EventHandler<string> handler = (s, e) => { got = e; received.Set(); };
            hub.MessageUpdate += handler;
            using var sender = new UdpClient();
            // Sends again every 250 ms, up to 20 times (about five seconds), because the listener
            // may not be bound yet when the first datagram arrives. Gives null if nothing came.
            for (int i = 0; i < 20 && !received.IsSet; i++)
            {
                sender.Send(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, hub.UDPPort));
                received.Wait(250);
            }
            // Unsubscribing keeps this handler from catching the datagrams of a later call.
            hub.MessageUpdate -= handler;
            return got;
        }

        [Fact]
        public void DatagramsRaiseMessageUpdateAndStopEndsTheListener()
        {
            var hub = new MessagesHub(new SecondScreenConfiguration { UDPPort = FreeUdpPort() });
            hub.Start();
            Assert.Equal("[{\"Canceled\":false}]", SendAndWait(hub, "[{\"Canceled\":false}]"));
            hub.Stop();
            // The port is released once the loop ends.
            for (int i = 0; i < 40; i++)
            {
                // Up to 40 tries, 50 ms apart (two seconds), to bind the same port before
                // restarting the hub.
                try { using var again = new UdpClient(hub.UDPPort); break; } catch (SocketException) { Thread.Sleep(50); }
            }
            hub.Start();
            Assert.Equal("second", SendAndWait(hub, "second"));
            hub.Stop();
        }

        [Fact]
        public void AStartOnATakenPortEndsAndStartWorksOnceThePortIsFree()
        {
            var hub = new MessagesHub(new SecondScreenConfiguration { UDPPort = FreeUdpPort() });
            // Reads the private cts field by reflection; its return to null is taken as the sign
            // that the failed start has finished.
            var cts = typeof(MessagesHub).GetField("cts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            using (var taken = new UdpClient(hub.UDPPort))
            {
                hub.Start();
                // Polls up to 100 times at 50 ms (five seconds) while the port is still held;
                // leaving the using block then frees the port for the second Start.
                for (int i = 0; i < 100 && cts.GetValue(hub) != null; i++)
                {
                    Thread.Sleep(50);
                }
            }
            hub.Start();
            Assert.Equal("free", SendAndWait(hub, "free"));
            hub.Stop();
        }
    }
}
