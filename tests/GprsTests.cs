/*
 * Drives GXGPRS only through IGXMedia2 and IGXComponentHost, with a Modem helper on the loopback
 * address playing the remote device. The Modem connects over TCP or sends UDP datagrams, and a
 * background thread puts everything it receives into a BlockingQueue. It can also be armed to
 * answer its next receipt. Events from the media are handed to BlockingQueues too, so the test
 * thread waits up to thirty seconds for them instead of polling. The tests cover opening,
 * receiving, sending and closing, synchronous sends that end on a marker, a byte count or a
 * timeout, settings handling, the properties dialog, the info window, and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quarinix.Common;
using Quarinix.GPRS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GXGPRS as a program holds it: as IGXMedia2, with a TCP or UDP client on 127.0.0.1 as the modem.
    /// </summary>
    public class GprsTests
    {
        /// <summary>
        /// The test runs once per protocol; for UDP the modem never connects and only sends
        /// datagrams to the media's port.
        /// </summary>
        [Theory]
        [InlineData(NetworkType.Tcp)]
        [InlineData(NetworkType.Udp)]
        public void OpensReceivesFromAModemAnswersItAndCloses(NetworkType protocol)
        {
            using (GXGPRS gprs = new GXGPRS())
            {
                IGXMedia2 media = gprs;
                List<MediaState> states = new List<MediaState>();
                BlockingQueue<string> received = new BlockingQueue<string>();
                // Both handlers are attached before OpenMedia, so the Opening and Open changes are
                // recorded too.
                gprs.OnMediaStateChange += delegate(object sender, MediaState state) { states.Add(state); };
                gprs.OnReceived += delegate(object sender, byte[] data, string from)
                {
                    Assert.Same(gprs, sender);
                    received.Add(from + " " + Encoding.ASCII.GetString(data));
                };
                int port = FreePort();
                media.SetSettings("Port=" + port + ";Protocol=" + protocol);
                media.OpenMedia();
                Assert.True(media.IsOpen);
                // For TCP the modem connects in its constructor, so the media has to be listening
                // first.
                using (Modem modem = new Modem(protocol, port))
                {
                    modem.Send("HELLO");
                    // The media reports the modem's own local endpoint as the sender, so that
                    // string also addresses replies.
                    Assert.Equal(modem.EndPoint + " HELLO", received.Take());
                    object answer = Encoding.ASCII.GetBytes("ACK");
                    media.Send(ref answer, modem.EndPoint);
                    Assert.Equal("ACK", modem.Receive());
                    // The counters count payload bytes: 5 for HELLO received, 3 for ACK sent.
                    Assert.Equal(5ul, media.BytesReceived);
                    Assert.Equal(3ul, media.BytesSent);
                    media.ResetByteCounters();
                    Assert.Equal(0ul, media.BytesReceived + media.BytesSent);
                }
                media.Close();
                Assert.False(media.IsOpen);
                // One change is raised per step, in this order, and Close adds Closing then
                // Closed.
                Assert.Equal(new List<MediaState> { MediaState.Opening, MediaState.Open, MediaState.Closing, MediaState.Closed }, states);
            }
        }

        [Fact]
        public void SendSyncWaitsForTheReplyAndWaitMoreReplyDataForTheRestOfIt()
        {
            using (GXGPRS gprs = new GXGPRS())
            using (Modem modem = Open(gprs, NetworkType.Tcp))
            {
                IGXMedia2 media = gprs;
                BlockingQueue<string> received = new BlockingQueue<string>();
                gprs.OnReceived += delegate(object sender, byte[] data, string from) { received.Add(Encoding.ASCII.GetString(data)); };
                // The modem sends both lines in one write, so SendSync itself must split them at
                // the first end marker.
                modem.AnswerNext("PONG\r\nMORE\r\n");
                object reply = null;
                // Arguments: data, its type, target, end marker, byte count 0, wait 5000 ms, a
                // flag, reply type, and the reply out.
                Assert.True(media.SendSync("PING\r\n", VariantType.String, modem.EndPoint, "\r\n", 0, 5000, false, VariantType.String, ref reply));
                // The reply includes its end marker: 6 bytes.
                Assert.Equal("PONG\r\n", reply);
                Assert.Equal("PING\r\n", modem.Receive());
                // Reading continues where the last reply stopped, now returned as bytes because
                // ByteArray is asked for.
                Assert.True(media.WaitMoreReplyData("\r\n", 0, 5000, false, VariantType.ByteArray, ref reply));
                Assert.Equal(Encoding.ASCII.GetBytes("MORE\r\n"), reply);
                // The size covers everything read since SendSync, 6 + 6 = 12 bytes, and
                // GetReplyData returns all of it.
                Assert.Equal(12, media.ReplyDataSize);
                Assert.Equal("PONG\r\nMORE\r\n", media.GetReplyData(VariantType.String));

                media.SendSyncComplete = true;
                modem.Send("LATER");
                // LATER is the first item queued, so the data read by SendSync and
                // WaitMoreReplyData never reached OnReceived.
                Assert.Equal("LATER", received.Take());
            }
        }

        [Fact]
        public void ReplyWaitEndsAtTheByteCountOrFailsAtTheTimeout()
        {
            using (GXGPRS gprs = new GXGPRS())
            using (Modem modem = Open(gprs, NetworkType.Tcp))
            {
                IGXMedia2 media = gprs;
                object reply = null;
                modem.AnswerNext("ABCDEF");
                // With no end marker and a count of 4, the reply is the first 4 of the 6 bytes,
                // returned as a string even though bytes were sent.
                Assert.True(media.SendSync(Encoding.ASCII.GetBytes("Q"), VariantType.ByteArray, modem.EndPoint, null, 4, 5000, false, VariantType.String, ref reply));
                Assert.Equal("ABCD", reply);
                // Takes the Q the modem received out of its queue.
                modem.Receive();
                // Only EF, 2 bytes, is left, fewer than 4, so the wait fails after 300 ms.
                Assert.False(media.WaitMoreReplyData(null, 4, 300, false, VariantType.String, ref reply));

                reply = null;
                // No answer is armed this time, so nothing arrives and SendSync returns false
                // after 300 ms, leaving reply null.
                Assert.False(media.SendSync("Q", VariantType.String, modem.EndPoint, "\r\n", 0, 300, false, VariantType.String, ref reply));
                Assert.Null(reply);
                object data = "Q";
                // An address with no connected modem and text that is no address both throw.
                Assert.Throws<GXException>(() => media.Send(ref data, "127.0.0.1:1"));
                Assert.Throws<GXException>(() => media.Send(ref data, "nobody"));
                media.Close();
                // Once the media is closed, even the real modem can't be addressed.
                Assert.Throws<GXException>(() => media.Send(ref data, modem.EndPoint));
            }
        }

        [Fact]
        public void SettingsGoThroughTextRegistryAndCopyAndAreValidated()
        {
            using (GXGPRS gprs = new GXGPRS())
            using (GXGPRS other = new GXGPRS())
            {
                IGXMedia2 media = gprs;
                // A new media has port 0, which fails validation, and opening it throws.
                Assert.Equal("Port must be between 1 and 65535.", media.Validate());
                Assert.Throws<GXException>(() => media.OpenMedia());
                Assert.False(media.Dirty);
                media.SetSettings("Port=4059;Protocol=Udp");
                Assert.True(media.Dirty);
                Assert.Null(media.Validate());
                Assert.Equal("Port=4059;Protocol=Udp", media.GetSettings());
                // A value that isn't a number, or an unknown key, throws and leaves the earlier
                // settings unchanged.
                Assert.Throws<GXException>(() => media.SetSettings("Port=x"));
                Assert.Throws<GXException>(() => media.SetSettings("Speed=9600"));
                Assert.Equal("Port=4059;Protocol=Udp", media.GetSettings());

                // Saving clears Dirty, and another instance loads the same text from that registry
                // path.
                media.SaveSettings(@"Software\Tests\Gprs", false);
                Assert.False(media.Dirty);
                ((IGXMedia2)other).LoadSettings(@"Software\Tests\Gprs", false);
                Assert.Equal("Port=4059;Protocol=Udp", ((IGXMedia2)other).GetSettings());
                // Loading the same path with the flag set to true throws.
                Assert.Throws<GXException>(() => ((IGXMedia2)other).LoadSettings(@"Software\Tests\Gprs", true));

                ((IGXMedia2)other).SetSettings("Port=5000;Protocol=Tcp");
                // Copy takes its settings from another GXGPRS instance, while a settings string
                // given to Copy throws.
                media.Copy(other);
                Assert.Equal("Port=5000;Protocol=Tcp", media.GetSettings());
                Assert.Throws<GXException>(() => media.Copy("Port=1"));
                Assert.Equal(new[] { 1033 }, media.GetAvailableLocaleIdentifiers());
            }
        }

        [Fact]
        public void PropertiesDialogChangesTheSettingsOnlyOnOk()
        {
            using (GXGPRS gprs = new GXGPRS())
            {
                IGXMedia2 media = gprs;
                // The answer runs on each open form, sets the port and presses Cancel, so
                // Properties returns false and the default text stays.
                using (Machine.Answer(delegate(Form form) { SetPort(form, 4000); Machine.Click(form, "Cancel"); }))
                {
                    Assert.False(media.Properties(0));
                }
                Assert.Equal("Port=0;Protocol=Tcp", media.GetSettings());
                using (Machine.Answer(delegate(Form form) { SetPort(form, 4000); Machine.Click(form, "OK"); }))
                {
                    // OK stores the new port and marks the settings Dirty.
                    Assert.True(media.Properties(0));
                }
                Assert.Equal("Port=4000;Protocol=Tcp", media.GetSettings());
                Assert.True(media.Dirty);
            }
        }

        [Fact]
        public void InfoWindowShowsStateAndCounters()
        {
            using (GXGPRS gprs = new GXGPRS())
            using (Modem modem = Open(gprs, NetworkType.Udp))
            using (Form parent = new Form())
            {
                IGXMedia2 media = gprs;
                // The returned number is a window handle; Control.FromHandle maps it back to the
                // info control, which is parented to the given form.
                Control info = Control.FromHandle((IntPtr)media.GetInfoWindow(parent.Handle, 50));
                Assert.Same(parent, info.Parent);
                modem.Send("HELLO");
                string expected = "State: Open\nBytes sent: 0\nBytes received: 5";
                // Polls for up to 100 × 20 ms = 2 s, pumping messages so the info text can update
                // on this thread.
                for (int i = 0; i < 100 && info.Text != expected; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal(expected, info.Text);
            }
        }

        [Fact]
        public void GetOcxGivesTheMediaAndDisposeClosesItAndReleasesIt()
        {
            GXGPRS gprs = new GXGPRS();
            IGXComponentHost host = gprs;
            // The OCX object is created once and returned on every later call.
            object ocx = host.GetOcx();
            Assert.Equal("GprsMedia", ocx.GetType().Name);
            Assert.Same(ocx, host.GetOcx());
            Modem modem = Open(gprs, NetworkType.Tcp);
            List<MediaState> states = new List<MediaState>();
            // Attached after the media is open, so only the changes caused by Dispose are
            // recorded.
            gprs.OnMediaStateChange += delegate(object sender, MediaState state) { states.Add(state); };
            gprs.Dispose();
            modem.Dispose();
            Assert.Equal(new List<MediaState> { MediaState.Closing, MediaState.Closed }, states);
            Assert.False(((IGXMedia2)gprs).IsOpen);
            // Once disposed, the host refuses to give out the OCX object.
            Assert.Throws<ObjectDisposedException>(() => host.GetOcx());
        }

        /// <summary>
        /// Only NumericUpDown controls placed directly on the form are changed; controls nested
        /// inside containers are not searched.
        /// </summary>
        internal static void SetPort(Form form, int port)
        {
            foreach (NumericUpDown box in form.Controls.OfType<NumericUpDown>())
            {
                box.Value = port;
            }
        }

        private static Modem Open(GXGPRS gprs, NetworkType protocol)
        {
            int port = FreePort();
            ((IGXMedia2)gprs).SetSettings("Port=" + port + ";Protocol=" + protocol);
            ((IGXMedia2)gprs).OpenMedia();
            // Created after OpenMedia, because a TCP modem connects at once.
            Modem modem = new Modem(protocol, port);
            if (protocol == NetworkType.Tcp)
            {
                // Lets the media take the connection before it is addressed.
                Thread.Sleep(200);
            }
            return modem;
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port, which is read back and released
        /// for the caller to use.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A GPRS modem on 127.0.0.1, connected to the media over TCP or sending it datagrams.
        /// </summary>
        private sealed class Modem : IDisposable
        {
            /// <summary>
            /// Only one of these two clients is set, depending on the protocol, and Send and
            /// Dispose choose between them by testing m_tcp.
            /// </summary>
            private readonly TcpClient m_tcp;
            private readonly UdpClient m_udp;
            /// <summary>
            /// The media's address, which is also the destination of the UDP datagrams.
            /// </summary>
            private IPEndPoint m_server;
            private readonly BlockingQueue<string> m_received = new BlockingQueue<string>();
            /// <summary>
            /// Volatile because the test thread sets it while the receiving thread reads and clears
            /// it.
            /// </summary>
            private volatile string m_answer;

            public Modem(NetworkType protocol, int port)
            {
                m_server = new IPEndPoint(IPAddress.Loopback, port);
                Socket socket;
                if (protocol == NetworkType.Tcp)
                {
                    m_tcp = new TcpClient();
                    m_tcp.Connect(m_server);
                    socket = m_tcp.Client;
                }
                else
                {
                    // Bound to a loopback port up front, so its local endpoint is known before
                    // anything is sent.
                    m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                    socket = m_udp.Client;
                }
                // Kept in the same form the media uses for the sender, so tests compare and
                // address the modem with it.
                EndPoint = socket.LocalEndPoint.ToString();
                // A background thread, so a blocked Receive does not keep the test process alive.
                new Thread(delegate()
                {
                    byte[] buffer = new byte[4096];
                    try
                    {
                        while (true)
                        {
                            int count = socket.Receive(buffer);
                            // Zero bytes means the TCP peer closed the connection.
                            if (count == 0)
                            {
                                return;
                            }
                            string answer = m_answer;
                            // Cleared before sending, so an armed answer goes out only once.
                            m_answer = null;
                            if (answer != null)
                            {
                                // The answer is sent before the received text is queued, so by the
                                // time Receive returns it has already left.
                                Send(answer);
                            }
                            m_received.Add(Encoding.ASCII.GetString(buffer, 0, count));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public readonly string EndPoint;

            /// <summary>
            /// The modem answers the next thing it receives with answer.
            /// </summary>
            public void AnswerNext(string answer)
            {
                m_answer = answer;
            }

            public void Send(string text)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                if (m_tcp != null)
                {
                    m_tcp.GetStream().Write(bytes, 0, bytes.Length);
                }
                else
                {
                    m_udp.Send(bytes, bytes.Length, m_server);
                }
            }

            public string Receive()
            {
                // Waits up to thirty seconds, and fails the test if nothing arrives.
                return m_received.Take();
            }

            public void Dispose()
            {
                // Closing the client also ends the receiving thread.
                if (m_tcp != null)
                {
                    m_tcp.Close();
                }
                else
                {
                    m_udp.Close();
                }
            }
        }
    }

    /// <summary>
    /// What another thread hands over, taken within thirty seconds.
    /// </summary>
    sealed class BlockingQueue<T>
    {
        /// <summary>
        /// The thread-safe collection lets event handlers on other threads add items while the test
        /// thread takes them.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<T> m_items = new System.Collections.Concurrent.BlockingCollection<T>();

        public void Add(T item)
        {
            m_items.Add(item);
        }

        public T Take()
        {
            T item;
            // A timeout fails the test with a message instead of hanging it.
            Assert.True(m_items.TryTake(out item, 30000), "nothing arrived within thirty seconds");
            return item;
        }
    }
}
