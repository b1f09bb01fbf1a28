/*
 * Wraps a native GPRS COM object as a .NET component. GetBase turns the stored m_base pointer into
 * the IGXGPRS2 interface pointer and throws ObjectDisposedException once m_base is null. Each
 * event's add accessor calls InitSink before it combines the handler, while remove only detaches
 * it. GetOcx reaches the native object through GetBase; the IGXMedia2 members and private helpers
 * each forward one call to m_media. Dispose closes and releases the base on explicit disposal but
 * only frees it from the finalizer, and runs Component's Dispose in both cases.
 */
using System;
using System.Runtime.InteropServices;

namespace Quarinix.GPRS
{    
    /// <summary>
    /// Defines GPRS network types.
    /// </summary>
    public enum NetworkType
    {
        /// <summary>
        /// User Datagram Protocol
        /// </summary>
        Udp,
        /// <summary>
        /// Transmission Control Protocol
        /// </summary>
        Tcp
    }

    /// <summary>
    /// GPRS events.
    /// </summary>
    public delegate void MediaStateChangeEventHandler(object sender, Quarinix.Common.MediaState state);
    
    /// <summary>
    /// Received data is send through this event.
    /// </summary>
    public delegate void ReceivedEventHandler(object sender, byte[] data, string senderInfo);

    /// <summary>
    /// Errors that occur after the connection is established, are sent through this method.     
    /// </summary>        
    public delegate void ErrorEventHandler(object sender, string errorInfo);

    [System.ComponentModel.Designer(typeof(Quarinix.GXDesigner))]
    [Serializable()]
    /// <summary>
    /// This class handles GPRS communication.
    /// </summary>
    public sealed partial class GXGPRS : System.ComponentModel.Component, IDisposable, Common.IGXMedia2, Common.IGXComponentHost
    {
        /// <summary>
        /// Callers needing the native object go through here, so once m_base is cleared they get
        /// ObjectDisposedException rather than a null dereference.
        /// </summary>
        internal unsafe QuarinixGPRSLib.IGXGPRS2* GetBase()
        {
            // A null m_base is treated as the disposed state.
            if (m_base == null)
            {
                throw new System.ObjectDisposedException("GXGPRS");
            }
            // m_base points to a cell holding the interface address at pointer width.
            return (QuarinixGPRSLib.IGXGPRS2*)*(nint*)m_base;
        }

        [System.ComponentModel.Description("GXGPRS component sends received data through this method.")]
        public event ReceivedEventHandler OnReceived
        {
            add
            {
                // InitSink runs on every subscription, not just the first, and always before the
                // handler is added to m_OnReceived.
                this.InitSink();
                // Delegate.Combine returns value alone when the field is null, so the first
                // subscriber needs no special case; a null value leaves the field unchanged.
                this.m_OnReceived = (ReceivedEventHandler)System.Delegate.Combine(this.m_OnReceived, value);
            }
            remove
            {
                // Delegate.Remove drops the last matching occurrence of value. Removing an unknown
                // handler changes nothing, and removing the only one sets the field back to null.
                // The InitSink call made when subscribing is not undone here.
                this.m_OnReceived = (ReceivedEventHandler)System.Delegate.Remove(this.m_OnReceived, value);
            }
        }

        [System.ComponentModel.Description("Errors that occur after the connection is established, are sent through this method.")]
        public event ErrorEventHandler OnError
        {
            add
            {
                // Same order as OnReceived: InitSink first, then the handler is appended to
                // m_OnError.
                this.InitSink();
                this.m_OnError = (ErrorEventHandler)System.Delegate.Combine(this.m_OnError, value);
            }
            remove
            {
                this.m_OnError = (ErrorEventHandler)System.Delegate.Remove(this.m_OnError, value);
            }
        }

        [System.ComponentModel.Description("Media component sends notification, when its state changes.")]
        public event MediaStateChangeEventHandler OnMediaStateChange
        {
            add
            {
                // Same order again: InitSink runs before the handler joins m_OnMediaStateChange.
                this.InitSink();
                this.m_OnMediaStateChange = (MediaStateChangeEventHandler)System.Delegate.Combine(this.m_OnMediaStateChange, value);
            }
            remove
            {
                this.m_OnMediaStateChange = (MediaStateChangeEventHandler)System.Delegate.Remove(this.m_OnMediaStateChange, value);
            }
        }

        [System.ComponentModel.Description("Retrieves a reference to the underlying ActiveX control.")]
        unsafe object Common.IGXComponentHost.GetOcx()
        {
            // Marshal.GetObjectForIUnknown returns a managed runtime callable wrapper for the raw
            // interface pointer. GetBase throws first if the component was disposed.
            return Marshal.GetObjectForIUnknown((IntPtr)GetBase());
        }

        void Common.IGXMedia2.Close()
        {
            // Close and the other IGXMedia2 members below pass straight through to m_media and add
            // no checks of their own, so their behaviour on null or invalid arguments is
            // m_media's.
            m_media.Close();
        }

        /// <summary>
        /// Private helpers like this one forward a single operation to m_media unchanged.
        /// </summary>
        private void MediaCopy(object value)
        {
            m_media.Copy(value);
        }

        private void MediaLoadSettings(string regPath, [MarshalAs(UnmanagedType.U1)] bool localMachine)
        {
            m_media.LoadSettings(regPath, localMachine);
        }

        private string MediaName()
        {
            return m_media.Name;
        }

        private void Media2OpenMedia()
        {
            m_media.OpenMedia();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool MediaProperties(nint ParentWindow)
        {
            return m_media.Properties(ParentWindow);
        }

        private void MediaSaveSettings(string regPath, [MarshalAs(UnmanagedType.U1)] bool localMachine)
        {
            m_media.SaveSettings(regPath, localMachine);
        }

        private void MediaSend(ref object data, string receiver)
        {
            // data is passed by ref, so m_media can replace the object in the caller's variable.
            m_media.Send(ref data, receiver);
        }

        private string MediaTypeAsString()
        {
            return m_media.MediaTypeAsString;
        }

        string Common.IGXMedia2.GetSettings()
        {
            return m_media.GetSettings();
        }

        void Common.IGXMedia2.SetSettings(string value)
        {
            m_media.SetSettings(value);
        }

        string Common.IGXMedia2.DeviceID
        {
            get
            {
                return m_media.DeviceID;
            }
            set
            {
                m_media.DeviceID = value;
            }
        }

        bool Common.IGXMedia2.UseDeviceID
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_media.UseDeviceID;
            }
        }

        int Common.IGXMedia2.LocaleIdentifier
        {
            set
            {
                m_media.LocaleIdentifier = value;
            }
            get
            {
                return m_media.LocaleIdentifier;
            }
        }

        object Common.IGXMedia2.GetAvailableLocaleIdentifiers()
        {
            return m_media.GetAvailableLocaleIdentifiers();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        bool Common.IGXMedia2.SendSync(object data, Quarinix.Common.VariantType dataType, object receiver, object replyTerminator, int replyByteCnt, int waitTime, [MarshalAs(UnmanagedType.U1)] bool copyAllData, Quarinix.Common.VariantType replyDataType, ref object replyData)
        {
            return m_media.SendSync(data, dataType, receiver, replyTerminator, replyByteCnt, waitTime, copyAllData, replyDataType, ref replyData);
        }

        object Common.IGXMedia2.GetReplyData(Quarinix.Common.VariantType ReplyDataType)
        {
            return m_media.GetReplyData(ReplyDataType);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        bool Common.IGXMedia2.WaitMoreReplyData(object replyTerminator, int replyByteCnt, int waitTime, [MarshalAs(UnmanagedType.U1)] bool copyAllData, Quarinix.Common.VariantType type, ref object data)
        {
            return m_media.WaitMoreReplyData(replyTerminator, replyByteCnt, waitTime, copyAllData, type, ref data);
        }

        bool Common.IGXMedia2.SendSyncComplete
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_media.SendSyncComplete = value;
            }
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_media.SendSyncComplete;
            }
        }

        ulong Common.IGXMedia2.BytesSent
        {
            get
            {
                return m_media.BytesSent;
            }
        }

        ulong Common.IGXMedia2.BytesReceived
        {
            get
            {
                return m_media.BytesReceived;
            }
        }

        void Common.IGXMedia2.ResetByteCounters()
        {
            m_media.ResetByteCounters();
        }

        object Common.IGXMedia2.Owner
        {
            set
            {
                m_media.Owner = value;
            }
            get
            {
                return m_media.Owner;
            }
        }

        bool Common.IGXMedia2.IsShareable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_media.IsShareable;
            }
        }

        object Common.IGXMedia2.Validate()
        {
            return m_media.Validate();
        }

        /// <summary>
        /// This implementation provides only a setter, and the value goes straight to
        /// m_media.OperationMode.
        /// </summary>
        Quarinix.Common.OperationModes Common.IGXMedia2.OperationMode
        {
            set
            {
                m_media.OperationMode = value;
            }
        }

        /// <summary>
        /// Parent is a native window handle passed as nint together with Interval; the returned
        /// nint is whatever handle m_media gives back.
        /// </summary>
        nint Common.IGXMedia2.GetInfoWindow(nint Parent, int Interval)
        {
            return m_media.GetInfoWindow(Parent, Interval);
        }

        bool Common.IGXMedia2.Dirty
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_media.Dirty = value;
            }
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_media.Dirty;
            }
        }

        bool Common.IGXMedia2.IsServer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_media.IsServer;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool MediaIsOpen()
        {
            return m_media.IsOpen;
        }

        int Common.IGXMedia2.ReplyDataSize
        {
            get
            {
                return m_media.ReplyDataSize;
            }
        }

        /// <summary>
        /// Sealed override of Component.Dispose(bool). disposing is true when Dispose() is called
        /// explicitly and false when it runs from the finalizer.
        /// </summary>
        protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // try/finally ensures base.Dispose(true) still runs, and so raises Component's
                    // Disposed event, even if CloseAndReleaseBase throws.
                    CloseAndReleaseBase();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    // Only FreeBase runs on the finalizer path, because other managed objects such
                    // as m_media may already have been finalized. base.Dispose(false) follows
                    // regardless.
                    FreeBase();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
