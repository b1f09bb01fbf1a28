// Uses GXGPRS as a program would:
//   GprsExample tcp|udp [port]   opens the media on port; a client on 127.0.0.1 plays the modem.
//   GprsExample designer VERB    hosts GXGPRS on a design surface and invokes the designer's verb
//                                ("About...", "Properties..." or "Check for updates...").
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Quarinix.Common;
using Quarinix.GPRS;

static class Program
{
    /// <summary>
    /// Exactly two arguments with "designer" first go to Design. Otherwise the media is opened and
    /// a loopback modem is played against it, and 0 is returned.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "designer")
        {
            return Design(args[1]);
        }
        // A first argument other than "udp", or none at all, means TCP; the port defaults to 5000,
        // and int.Parse throws when it is not a number.
        bool udp = args.Length > 0 && args[0] == "udp";
        int port = args.Length > 1 ? int.Parse(args[1]) : 5000;
        using (GXGPRS gprs = new GXGPRS())
        {
            // The handlers capture media so the received handler can send its answer through the
            // same interface the rest of Main uses.
            IGXMedia2 media = gprs;
            gprs.OnMediaStateChange += delegate(object sender, MediaState state) { Console.WriteLine("State: " + state); };
            gprs.OnError += delegate(object sender, string error) { Console.WriteLine("Error: " + error); };
            // Every received packet is answered with ACK to the address it came from; this is the
            // answer the modem reads after its HELLO.
            gprs.OnReceived += delegate(object sender, byte[] data, string from)
            {
                Console.WriteLine("Received from {0}: {1}", from, Encoding.ASCII.GetString(data));
                object answer = "ACK";
                media.Send(ref answer, from);
            };
            // Settings are a semicolon-separated Key=Value string set before OpenMedia; for "udp
            // 6000" it reads "Port=6000;Protocol=Udp".
            media.SetSettings("Port=" + port + ";Protocol=" + (udp ? "Udp" : "Tcp"));
            media.OpenMedia();
            // The modem runs on this thread while the media listens; both modem kinds end in
            // PingPong, whose reply is printed trimmed.
            string reply = udp ? UdpModem(media, port) : TcpModem(media, port);
            Console.WriteLine("SendSync reply: " + reply.Trim());
            Console.WriteLine("Bytes sent: {0}, received: {1}", media.BytesSent, media.BytesReceived);
            media.Close();
        }
        return 0;
    }

    /// <summary>
    /// A TCP modem: says HELLO, reads the answer, then answers the media's PING with PONG.
    /// </summary>
    static string TcpModem(IGXMedia2 media, int port)
    {
        using (TcpClient modem = new TcpClient("127.0.0.1", port))
        {
            NetworkStream stream = modem.GetStream();
            stream.Write(Encoding.ASCII.GetBytes("HELLO"), 0, 5);
            byte[] buffer = new byte[100];
            // This first Read waits for the ACK that the OnReceived handler sends back for HELLO.
            Console.WriteLine("Modem got: " + Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            // PING is read on a pool thread because PingPong blocks in SendSync on this thread
            // until PONG arrives; reading PING here instead would leave nobody to answer it.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                Console.WriteLine("Modem got: " + Encoding.ASCII.GetString(buffer, 0, count).Trim());
                stream.Write(Encoding.ASCII.GetBytes("PONG\r\n"), 0, 6);
            });
            return PingPong(media, modem.Client.LocalEndPoint.ToString());
        }
    }

    static string UdpModem(IGXMedia2 media, int port)
    {
        // Binding to port 0 on loopback lets the system choose a free port for the modem.
        using (UdpClient modem = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            IPEndPoint server = new IPEndPoint(IPAddress.Loopback, port);
            modem.Send(Encoding.ASCII.GetBytes("HELLO"), 5, server);
            // Receive overwrites server with the end point the datagram came from, and the later
            // send goes there.
            Console.WriteLine("Modem got: " + Encoding.ASCII.GetString(modem.Receive(ref server)));
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Console.WriteLine("Modem got: " + Encoding.ASCII.GetString(modem.Receive(ref server)).Trim());
                modem.Send(Encoding.ASCII.GetBytes("PONG\r\n"), 6, server);
            });
            return PingPong(media, modem.Client.LocalEndPoint.ToString());
        }
    }

    static string PingPong(IGXMedia2 media, string modem)
    {
        object reply = null;
        // SendSync returns false when no reply came, and that becomes a TimeoutException.
        if (!media.SendSync("PING\r\n", VariantType.String, modem, "\r\n", 0, 5000, false, VariantType.String, ref reply))
        {
            throw new TimeoutException("The modem did not answer.");
        }
        media.SendSyncComplete = true;
        return (string)reply;
    }

    /// <summary>
    /// Does a design-time host's part: a design surface with a Form as root, GXGPRS dropped on
    /// it, and the designer's verb invoked.
    /// </summary>
    static int Design(string verbText)
    {
        // The root must be a Form; DesignerTests shows that with a UserControl root
        // CreateComponent throws InvalidCastException.
        using (DesignSurface surface = new DesignSurface(typeof(Form)))
        {
            IDesignerHost host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
            IComponent component = host.CreateComponent(typeof(GXGPRS));
            // Single throws unless exactly one verb has this text, so an unknown verb name ends
            // the program with an exception.
            DesignerVerb verb = host.GetDesigner(component).Verbs.Cast<DesignerVerb>().Single(v => v.Text == verbText);
            verb.Invoke();
            // The settings are printed after the verb, so a change made through "Properties..."
            // shows up in the output.
            Console.WriteLine("Settings: " + ((IGXMedia2)component).GetSettings());
        }
        return 0;
    }
}
