/*
 * Makes a listening endpoint for GPRS modems, over TCP or UDP as Protocol selects, with settings
 * kept as a "Port=...;Protocol=..." text. OpenMedia binds the socket and starts a background
 * thread that either accepts TCP connections, each modem getting its own receiving thread and an
 * m_clients entry under its remote "address:port", or reads UDP datagrams. Every received chunk
 * passes through OnData, which raises Received or, while SendSyncComplete is false, appends to
 * m_reply and wakes a caller blocked in WaitReply. m_lock guards the shared state and is the
 * monitor WaitReply waits on; Close empties that state under it and pulses it before closing the
 * sockets, so waiters and background threads end quietly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Quarinix.Common;

namespace Quarinix.GPRS
{
    /// <summary>
    /// The GPRS media: listens on a port for GPRS modems, over TCP (accepting their connections)
    /// or UDP (receiving their datagrams), and talks to each modem by its "address:port".
    /// </summary>
    sealed class GprsMedia : GprsMediaBase
    {
        // Latin-1 maps each byte to one character and back.
        private static readonly Encoding s_encoding = Encoding.GetEncoding(28591);
        /// <summary>
        /// Guards the client map, byte counters and reply buffer; WaitReply waits on it, and OnData
        /// and Close pulse it.
        /// </summary>
        private readonly object m_lock = new object();
        private int m_port;
        private NetworkType m_protocol = NetworkType.Tcp;
        private TcpListener m_listener;
        private UdpClient m_udp;
        private readonly Dictionary<string, TcpClient> m_clients = new Dictionary<string, TcpClient>();
        private bool m_open;
        private ulong m_bytesSent, m_bytesReceived;
        // The reply of the running SendSync, and how much of it was handed out.
        private readonly List<byte> m_reply = new List<byte>();
        /// <summary>
        /// Index in m_reply where the next WaitReply looks for a reply; bytes before it were
        /// already handed out.
        /// </summary>
        private int m_replyRead;

        public GprsMedia(GXGPRS component)
            : base(component)
        {
            // With SendSyncComplete true from the start, data that arrives before any SendSync
            // raises Received.
            SendSyncComplete = true;
            LocaleIdentifier = 1033;
        }

        public override string Name
        {
            get { return "GPRS"; }
        }

        public override string MediaTypeAsString
        {
            get { return "GPRS"; }
        }

        public override MediaType MediaType
        {
            get { return MediaType.GPRS; }
        }

        public override bool IsServer
        {
            get { return true; }
        }

        public override bool IsOpen
        {
            get { return m_open; }
        }

        public override ulong BytesSent
        {
            get { lock (m_lock) { return m_bytesSent; } }
        }

        public override ulong BytesReceived
        {
            get { lock (m_lock) { return m_bytesReceived; } }
        }

        public override int ReplyDataSize
        {
            get { lock (m_lock) { return m_reply.Count; } }
        }

        public int Port
        {
            get { return m_port; }
            set
            {
                // Dirty is set only on a real change; the range is not checked here but by
                // Validate when the media opens.
                if (m_port != value)
                {
                    m_port = value;
                    Dirty = true;
                }
            }
        }

        public NetworkType Protocol
        {
            get { return m_protocol; }
            set
            {
                if (m_protocol != value)
                {
                    m_protocol = value;
                    Dirty = true;
                }
            }
        }

        public override void ResetByteCounters()
        {
            lock (m_lock)
            {
                m_bytesSent = m_bytesReceived = 0;
            }
        }

        /// <summary>
        /// The settings as one text: "Port=1000;Protocol=Tcp".
        /// </summary>
        public override string GetSettings()
        {
            // Invariant culture keeps the port free of group separators, so the text parses back
            // in SetSettings, e.g. "Port=4059;Protocol=Tcp".
            return string.Format(CultureInfo.InvariantCulture, "Port={0};Protocol={1}", m_port, m_protocol);
        }

        public override void SetSettings(string value)
        {
            // Works on copies so that a bad entry throws before either property changes.
            int port = m_port;
            NetworkType protocol = m_protocol;
            foreach (string setting in (value ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only; an entry with no '=' gets empty text, which
                // neither name accepts, so it throws below.
                string[] pair = setting.Split(new char[] { '=' }, 2);
                string name = pair[0].Trim();
                string text = pair.Length == 2 ? pair[1].Trim() : string.Empty;
                // A Port entry whose number fails to parse falls through to the throw; when an
                // entry repeats, the last one wins.
                if (name == "Port" && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                {
                    continue;
                }
                // Only an exact, case-sensitive enum name passes; a number such as "1" is not a
                // name and throws.
                if (name == "Protocol" && Enum.IsDefined(typeof(NetworkType), text))
                {
                    protocol = (NetworkType)Enum.Parse(typeof(NetworkType), text);
                    continue;
                }
                throw new GXException("Invalid setting: " + setting, null);
            }
            // Null or empty text reassigns the current values, which leaves Dirty unchanged.
            Port = port;
            Protocol = protocol;
        }

        public override void LoadSettings(string regPath, bool localMachine)
        {
            using (RegistryKey key = (localMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(regPath))
            {
                if (key == null)
                {
                    throw new GXException("No settings in " + regPath, null);
                }
                // A missing value falls back to the current setting; what is read goes through the
                // same parser as any settings text.
                SetSettings(string.Format(CultureInfo.InvariantCulture, "Port={0};Protocol={1}",
                    key.GetValue("Port", m_port), key.GetValue("Protocol", m_protocol)));
            }
            Dirty = false;
        }

        public override void SaveSettings(string regPath, bool localMachine)
        {
            using (RegistryKey key = (localMachine ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(regPath))
            {
                key.SetValue("Port", m_port, RegistryValueKind.DWord);
                key.SetValue("Protocol", m_protocol.ToString());
            }
            Dirty = false;
        }

        public override void Copy(object value)
        {
            IGXMedia2 media = value as IGXMedia2;
            if (media == null)
            {
                throw new GXException("Settings can be copied only from another media.", null);
            }
            // Any IGXMedia2 is accepted, but its settings text must parse under this media's rules
            // or GXException is thrown.
            SetSettings(media.GetSettings());
        }

        /// <summary>
        /// Null when the settings are valid, else what is wrong.
        /// </summary>
        public override object Validate()
        {
            if (m_port < 1 || m_port > 65535)
            {
                return "Port must be between 1 and 65535.";
            }
            return null;
        }

        public override object GetAvailableLocaleIdentifiers()
        {
            return new int[] { 1033 };
        }

        public override bool Properties(nint ParentWindow)
        {
            using (GprsSettingsForm form = new GprsSettingsForm(m_port, m_protocol))
            {
                // Port and Protocol change only when the dialog ends with OK; each setter marks
                // Dirty if its value differs.
                if (form.ShowDialog(Control.FromHandle((IntPtr)ParentWindow)) != DialogResult.OK)
                {
                    return false;
                }
                Port = form.Port;
                Protocol = form.Protocol;
                return true;
            }
        }

        public override nint GetInfoWindow(nint Parent, int Interval)
        {
            GprsInfoWindow info = new GprsInfoWindow(this, Interval);
            Control parent = Control.FromHandle((IntPtr)Parent);
            if (parent != null)
            {
                parent.Controls.Add(info);
            }
            // Reading Handle creates the window if needed; the handle is returned even when Parent
            // is not a control of this process.
            return info.Handle;
        }

        public override void OpenMedia()
        {
            if (m_open)
            {
                return;
            }
            string error = (string)Validate();
            if (error != null)
            {
                throw new GXException(error, null);
            }
            // Opening is reported before binding; a socket failure reports Closed and is rethrown
            // as GXException, leaving m_open false.
            NotifyMediaStateChange(MediaState.Opening);
            try
            {
                if (m_protocol == NetworkType.Tcp)
                {
                    // Listens on every local address; Start throws here if the port is taken,
                    // before any field or thread is set.
                    TcpListener listener = new TcpListener(IPAddress.Any, m_port);
                    listener.Start();
                    m_listener = listener;
                    // Each thread gets its own socket, so after Close it can compare that with the
                    // field and tell a stop from a real failure.
                    Start(delegate { Accept(listener); });
                }
                else
                {
                    // The UdpClient binds the port in its constructor; any value other than Tcp
                    // selects UDP.
                    UdpClient udp = new UdpClient(m_port);
                    m_udp = udp;
                    Start(delegate { ReceiveDatagrams(udp); });
                }
            }
            catch (SocketException e)
            {
                NotifyMediaStateChange(MediaState.Closed);
                throw new GXException(e.Message, e);
            }
            m_open = true;
            NotifyMediaStateChange(MediaState.Open);
        }

        public override void Close()
        {
            if (!m_open)
            {
                return;
            }
            NotifyMediaStateChange(MediaState.Closing);
            TcpListener listener;
            UdpClient udp;
            List<TcpClient> clients;
            // State is detached under the lock and the sockets closed after it, so no socket is
            // closed while the lock is held.
            lock (m_lock)
            {
                m_open = false;
                listener = m_listener;
                udp = m_udp;
                m_listener = null;
                m_udp = null;
                clients = new List<TcpClient>(m_clients.Values);
                m_clients.Clear();
                // Wakes a caller blocked in WaitReply, which then sees m_open false and returns
                // false.
                Monitor.PulseAll(m_lock);
            }
            if (listener != null)
            {
                // Stop makes the blocked AcceptTcpClient throw; m_listener is already null, so
                // Accept returns without reporting an error.
                listener.Stop();
            }
            if (udp != null)
            {
                udp.Close();
            }
            foreach (TcpClient client in clients)
            {
                client.Close();
            }
            NotifyMediaStateChange(MediaState.Closed);
        }

        /// <summary>
        /// Sends bytes or a string to the modem named by receiver ("address:port").
        /// </summary>
        public override void Send(ref object data, string receiver)
        {
            // The data type is checked before the open state, so bad data throws even on a closed
            // media.
            byte[] bytes = ToBytes(data);
            if (!m_open)
            {
                throw new GXException("The media is not open.", null);
            }
            IPEndPoint endPoint = ToEndPoint(receiver);
            try
            {
                // The socket that is open decides, not Protocol, which may have changed since.
                TcpClient client;
                UdpClient udp;
                lock (m_lock)
                {
                    // Both are read under the lock and the write happens outside it, so a slow
                    // send doesn't stall the receiving threads.
                    udp = m_udp;
                    m_clients.TryGetValue(endPoint.ToString(), out client);
                }
                if (udp != null)
                {
                    udp.Send(bytes, bytes.Length, endPoint);
                }
                else if (client != null)
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                else
                {
                    throw new GXException("No modem is connected from " + receiver, null);
                }
            }
            catch (Exception e) when (e is SocketException || e is System.IO.IOException || e is ObjectDisposedException)
            {
                // Only socket, stream and disposal errors are wrapped; the GXException about a
                // missing modem passes through as it is.
                throw new GXException(e.Message, e);
            }
            lock (m_lock)
            {
                m_bytesSent += (ulong)bytes.Length;
            }
        }

        /// <summary>
        /// Sends data and waits up to waitTime ms (-1: no limit) for a reply that ends with
        /// replyTerminator or reaches replyByteCnt bytes. Until SendSyncComplete is set, what the
        /// modems send is kept as the reply instead of reaching OnReceived.
        /// </summary>
        public override bool SendSync(object data, VariantType dataType, object receiver, object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType replyDataType, ref object replyData)
        {
            lock (m_lock)
            {
                // The reply is cleared and capture switched on before sending, so a reply that
                // arrives quickly is kept and not raised as Received.
                m_reply.Clear();
                m_replyRead = 0;
                SendSyncComplete = false;
            }
            try
            {
                Send(ref data, Convert.ToString(receiver, CultureInfo.InvariantCulture));
            }
            catch
            {
                // A failed send turns capture off again so later data reaches Received.
                SendSyncComplete = true;
                throw;
            }
            // On success SendSyncComplete stays false: data keeps going into the reply until the
            // caller sets it true.
            return WaitReply(replyTerminator, replyByteCnt, waitTime, copyAllData, replyDataType, ref replyData);
        }

        /// <summary>
        /// Waits for more of the same reply, after what was already handed out.
        /// </summary>
        public override bool WaitMoreReplyData(object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType type, ref object data)
        {
            return WaitReply(replyTerminator, replyByteCnt, waitTime, copyAllData, type, ref data);
        }

        public override object GetReplyData(VariantType ReplyDataType)
        {
            lock (m_lock)
            {
                return FromBytes(m_reply.ToArray(), ReplyDataType);
            }
        }

        private bool WaitReply(object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType type, ref object data)
        {
            byte[] terminator = replyTerminator == null ? null : ToBytes(replyTerminator);
            // A negative waitTime waits int.MaxValue ms, about 24.8 days; this also keeps every
            // later wait within what Monitor.Wait accepts.
            DateTime end = DateTime.Now.AddMilliseconds(waitTime < 0 ? int.MaxValue : waitTime);
            lock (m_lock)
            {
                while (true)
                {
                    int length = ReplyLength(terminator, replyByteCnt);
                    if (length > 0)
                    {
                        // Example: reply bytes A B CR LF C D, m_replyRead 0, terminator CR LF:
                        // length is 4, so A B CR LF is returned and m_replyRead becomes 4; with
                        // copyAllData all 6 bytes are returned but m_replyRead still moves by 4.
                        byte[] reply = copyAllData ? m_reply.ToArray() : m_reply.GetRange(m_replyRead, length).ToArray();
                        m_replyRead += length;
                        data = FromBytes(reply, type);
                        return true;
                    }
                    TimeSpan left = end - DateTime.Now;
                    // On timeout or Close it returns false and leaves data as it was.
                    if (left <= TimeSpan.Zero || !m_open)
                    {
                        return false;
                    }
                    // Wait releases m_lock until OnData or Close pulses it or the time left runs
                    // out.
                    Monitor.Wait(m_lock, left);
                }
            }
        }

        /// <summary>
        /// Length of the complete reply after what was handed out: up to and with the terminator,
        /// or replyByteCnt bytes; with neither, whatever came. 0 while it is not complete.
        /// </summary>
        private int ReplyLength(byte[] terminator, int replyByteCnt)
        {
            int available = m_reply.Count - m_replyRead;
            if (terminator != null && terminator.Length > 0)
            {
                // The search starts at m_replyRead, so a terminator already handed out is not
                // matched again, and stops where a full terminator no longer fits.
                for (int i = m_replyRead; i + terminator.Length <= m_reply.Count; i++)
                {
                    int j = 0;
                    while (j < terminator.Length && m_reply[i + j] == terminator[j])
                    {
                        j++;
                    }
                    if (j == terminator.Length)
                    {
                        return i + j - m_replyRead;
                    }
                }
            }
            // Used when no terminator was found: with replyByteCnt 5, three waiting bytes give 0
            // and seven give 5.
            if (replyByteCnt > 0)
            {
                return available >= replyByteCnt ? replyByteCnt : 0;
            }
            // A terminator given but not found, with no byte count, means keep waiting; with
            // neither, any new bytes count, and none gives 0.
            return terminator == null || terminator.Length == 0 ? available : 0;
        }

        private void OnData(byte[] data, string sender)
        {
            bool reply;
            lock (m_lock)
            {
                m_bytesReceived += (ulong)data.Length;
                // While SendSyncComplete is false every modem's data joins the reply, whichever
                // receiver the request went to.
                reply = !SendSyncComplete;
                if (reply)
                {
                    m_reply.AddRange(data);
                    Monitor.PulseAll(m_lock);
                }
            }
            // Received is raised outside the lock so a slow handler doesn't hold up the other
            // receiving threads or a waiting SendSync.
            if (!reply)
            {
                NotifyReceived(data, sender);
            }
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    // After Close m_listener no longer holds this listener, so the failure is the
                    // expected stop and is not reported.
                    if (m_listener == listener)
                    {
                        NotifyError(e.Message);
                    }
                    return;
                }
                string sender = client.Client.RemoteEndPoint.ToString();
                lock (m_lock)
                {
                    // A new connection from the same address and port replaces the entry; the old
                    // connection's Receive then leaves the map alone.
                    m_clients[sender] = client;
                }
                Start(delegate { Receive(client, sender); });
            }
        }

        private void Receive(TcpClient client, string sender)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                // Read returns 0 when the modem closes the connection, which ends the loop.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each chunk is copied out because buffer is reused by the next Read.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    OnData(data, sender);
                }
            }
            catch (Exception e)
            {
                // Errors are reported only while the media is open; after Close they are the
                // expected result of closing the socket.
                if (m_open)
                {
                    NotifyError(sender + ": " + e.Message);
                }
            }
            finally
            {
                lock (m_lock)
                {
                    TcpClient current;
                    // Removes the entry only if it is still this client, so a newer connection
                    // under the same key stays registered.
                    if (m_clients.TryGetValue(sender, out current) && current == client)
                    {
                        m_clients.Remove(sender);
                    }
                }
                client.Close();
            }
        }

        private void ReceiveDatagrams(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    IPEndPoint remote = null;
                    byte[] data = udp.Receive(ref remote);
                    OnData(data, remote.ToString());
                }
                catch (Exception e)
                {
                    // While this socket is still the current one, a receive error is reported and
                    // receiving goes on; after Close it ends the thread.
                    if (m_udp == udp)
                    {
                        NotifyError(e.Message);
                        continue;
                    }
                    return;
                }
            }
        }

        private static void Start(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        private static IPEndPoint ToEndPoint(string receiver)
        {
            int colon = receiver == null ? -1 : receiver.LastIndexOf(':');
            IPAddress address;
            int port;
            if (colon < 0 || !IPAddress.TryParse(receiver.Substring(0, colon), out address)
                || !int.TryParse(receiver.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                throw new GXException("Receiver must be given as address:port, not " + receiver, null);
            }
            return new IPEndPoint(address, port);
        }

        private static byte[] ToBytes(object data)
        {
            if (data is byte[])
            {
                return (byte[])data;
            }
            if (data is string)
            {
                return s_encoding.GetBytes((string)data);
            }
            throw new GXException("Data must be bytes or a string.", null);
        }

        private static object FromBytes(byte[] data, VariantType type)
        {
            if (type == VariantType.String)
            {
                return s_encoding.GetString(data);
            }
            return data;
        }
    }
}
