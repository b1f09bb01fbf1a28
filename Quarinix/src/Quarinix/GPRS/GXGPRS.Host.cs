/*
 * Builds the GPRS component around a GprsMedia it owns and connects the two. The constructor
 * creates the media with this component as its owner and keeps a COM IUnknown for it in a native
 * slot. InitSink, run once, forwards the media's three events to the component's own handlers with
 * the component as sender, and the explicit IGXMedia members hand their calls to the private
 * Media* methods. CloseAndReleaseBase closes the media and gives back the COM reference and the
 * slot.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Quarinix.GPRS
{
    /// <summary>
    /// Construction, the event sink, the IGXMedia members behind the private Media* methods,
    /// the designer's methods and disposal.
    /// </summary>
    public sealed partial class GXGPRS
    {
        /// <summary>
        /// Created in the constructor and used for the component's whole life; every forwarded
        /// event and Close go through it.
        /// </summary>
        private GprsMediaBase m_media;
        /// <summary>
        /// Native memory holding the COM identity of the object that plays the control: the media.
        /// </summary>
        [NonSerialized]
        private unsafe void* m_base;
        /// <summary>
        /// Subscribers to the component's own events; each is read into a local when forwarding so
        /// a concurrent unsubscribe can't null the call.
        /// </summary>
        private ReceivedEventHandler m_OnReceived;
        private ErrorEventHandler m_OnError;
        private MediaStateChangeEventHandler m_OnMediaStateChange;
        /// <summary>
        /// Set on the first InitSink so the media's events are subscribed once; a second
        /// subscription would raise each event twice.
        /// </summary>
        private bool m_sinkInitialized;

        public GXGPRS()
        {
            m_media = new GprsMedia(this);
            unsafe
            {
                // The slot is one pointer wide; GetIUnknownForObject adds a COM reference that
                // CloseAndReleaseBase releases before freeing the slot.
                m_base = (void*)Marshal.AllocHGlobal(IntPtr.Size);
                *(nint*)m_base = Marshal.GetIUnknownForObject(m_media);
            }
        }

        public GXGPRS(System.ComponentModel.IContainer container)
            : this()
        {
            // Registering with the designer's container lets the container dispose the component
            // with its other components.
            container.Add(this);
        }

        private void InitSink()
        {
            if (m_sinkInitialized)
            {
                return;
            }
            m_sinkInitialized = true;
            m_media.Received += delegate(object sender, byte[] data, string senderInfo)
            {
                ReceivedEventHandler handler = m_OnReceived;
                if (handler != null)
                {
                    handler(this, data, senderInfo);
                }
            };
            m_media.Error += delegate(object sender, string errorInfo)
            {
                ErrorEventHandler handler = m_OnError;
                if (handler != null)
                {
                    handler(this, errorInfo);
                }
            };
            m_media.MediaStateChange += delegate(object sender, Quarinix.Common.MediaState state)
            {
                MediaStateChangeEventHandler handler = m_OnMediaStateChange;
                if (handler != null)
                {
                    handler(this, state);
                }
            };
        }

        void Common.IGXMedia.Copy(object value)
        {
            MediaCopy(value);
        }

        void Common.IGXMedia.LoadSettings(string regPath, bool localMachine)
        {
            MediaLoadSettings(regPath, localMachine);
        }

        void Common.IGXMedia.SaveSettings(string regPath, bool localMachine)
        {
            MediaSaveSettings(regPath, localMachine);
        }

        string Common.IGXMedia.Name
        {
            get { return MediaName(); }
        }

        string Common.IGXMedia.MediaTypeAsString
        {
            get { return MediaTypeAsString(); }
        }

        bool Common.IGXMedia.IsOpen
        {
            get { return MediaIsOpen(); }
        }

        bool Common.IGXMedia.Properties(nint ParentWindow)
        {
            return MediaProperties(ParentWindow);
        }

        void Common.IGXMedia.Send(ref object data, string receiver)
        {
            MediaSend(ref data, receiver);
        }

        void Common.IGXMedia2.OpenMedia()
        {
            Media2OpenMedia();
        }

        /// <summary>
        /// Shows the component's title, version and copyright.
        /// </summary>
        public void AboutBox()
        {
            Assembly assembly = typeof(GXGPRS).Assembly;
            string title = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute))).Title;
            string copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
            MessageBox.Show(title + " " + assembly.GetName().Version + Environment.NewLine + copyright, "About " + title);
        }

        /// <summary>
        /// Shows the settings dialog over parent (a window, or null); true when OK was pressed.
        /// </summary>
        public bool Properties(object parent)
        {
            // A parent that isn't an IWin32Window, null included, gives handle 0, so no owner
            // window is passed.
            IWin32Window window = parent as IWin32Window;
            return MediaProperties(window == null ? 0 : (nint)window.Handle);
        }

        /// <summary>
        /// Closes the media first, so its threads stop, then releases the COM reference and frees
        /// the slot; nulling m_base makes a repeated call only close the media again, which returns
        /// at once when it is already closed.
        /// </summary>
        private unsafe void CloseAndReleaseBase()
        {
            m_media.Close();
            if (m_base != null)
            {
                Marshal.Release(*(nint*)m_base);
                Marshal.FreeHGlobal((IntPtr)m_base);
                m_base = null;
            }
        }

        private unsafe void FreeBase()
        {
            // Frees the slot without calling Release or closing the media; nulling the pointer
            // keeps both cleanup methods from freeing it twice.
            if (m_base != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_base);
                m_base = null;
            }
        }
    }
}
