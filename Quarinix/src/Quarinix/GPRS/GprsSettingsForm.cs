/*
 * Two Windows Forms pieces for the GPRS media: a fixed-size dialog that edits a listening port and
 * a TCP or UDP choice, and a label that prints a media's open state and byte counters. The dialog
 * takes its starting values in the constructor. Port and Protocol read the controls directly, so
 * they give whatever is in them when read, whether the dialog closed with OK or Cancel. The label
 * reads the media once when it is made and then on each timer tick, so its text can lag the media
 * by up to one interval.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarinix.GPRS
{
    /// <summary>
    /// The GPRS media's settings dialog: the port to listen on and the protocol.
    /// </summary>
    sealed class GprsSettingsForm : Form
    {
        private readonly NumericUpDown m_port = new NumericUpDown();
        private readonly ComboBox m_protocol = new ComboBox();

        public GprsSettingsForm(int port, NetworkType protocol)
        {
            Text = "GPRS Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 110);
            Label portLabel = new Label();
            portLabel.Text = "Port:";
            portLabel.Location = new Point(12, 15);
            portLabel.Size = new Size(70, 20);
            m_port.Minimum = 0;
            m_port.Maximum = 65535;
            // The range must be set before Value: NumericUpDown throws ArgumentOutOfRangeException
            // for a value outside 0 to 65535, so a port such as 70000 fails here.
            m_port.Value = port;
            m_port.Location = new Point(90, 12);
            m_port.Size = new Size(158, 20);
            Label protocolLabel = new Label();
            protocolLabel.Text = "Protocol:";
            protocolLabel.Location = new Point(12, 45);
            protocolLabel.Size = new Size(70, 20);
            m_protocol.DropDownStyle = ComboBoxStyle.DropDownList;
            m_protocol.Items.AddRange(new object[] { NetworkType.Tcp, NetworkType.Udp });
            // Only Tcp and Udp are offered, and DropDownList stops the user from typing anything
            // else; a protocol that is neither leaves no item selected.
            m_protocol.SelectedItem = protocol;
            m_protocol.Location = new Point(90, 42);
            m_protocol.Size = new Size(158, 21);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(92, 78);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(173, 78);
            Controls.AddRange(new Control[] { portLabel, m_port, protocolLabel, m_protocol, ok, cancel });
            // Enter and Esc press these buttons, and each button's DialogResult closes the modal
            // dialog with that result, so no click handlers are needed.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public int Port
        {
            // Value is a decimal; the 0 to 65535 range keeps the cast within int.
            get { return (int)m_port.Value; }
        }

        public NetworkType Protocol
        {
            get { return (NetworkType)m_protocol.SelectedItem; }
        }
    }

    /// <summary>
    /// Shows the media's state and byte counters, refreshed every interval ms.
    /// </summary>
    sealed class GprsInfoWindow : Label
    {
        private readonly GprsMediaBase m_media;
        private readonly Timer m_timer = new Timer();

        public GprsInfoWindow(GprsMediaBase media, int interval)
        {
            m_media = media;
            Size = new Size(200, 60);
            // The text is filled at once, so the label is not blank before the first tick;
            // ShowState does not use its sender and event arguments, so null is passed.
            ShowState(null, EventArgs.Empty);
            // An interval of zero or less leaves the timer stopped, so the state is shown only
            // once and never refreshed.
            if (interval > 0)
            {
                m_timer.Interval = interval;
                m_timer.Tick += ShowState;
                m_timer.Start();
            }
        }

        private void ShowState(object sender, EventArgs e)
        {
            Text = string.Format("State: {0}\nBytes sent: {1}\nBytes received: {2}",
                m_media.IsOpen ? "Open" : "Closed", m_media.BytesSent, m_media.BytesReceived);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not among the label's child controls, so the label would not
                // dispose it; disposing it here stops further ticks.
                m_timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
