/*
 * Raises a media's notifications and declares the operations a concrete media must implement.
 * Derived code calls the protected Notify methods from whatever thread produced the event, and
 * each passes the owning component, not the media, to the subscribed handlers. The abstract
 * members match the IGXMedia2 operations by name and signature.
 */
using Quarinix.Common;

/// <summary>
/// What a media does: the GPRS media derives from this class and does the work.
/// </summary>
abstract partial class GprsMediaBase
{
    /// <summary>
    /// The component that owns this media; notifications are raised with it as the sender.
    /// </summary>
    protected readonly Quarinix.GPRS.GXGPRS m_component;

    /// <summary>
    /// GXGPRS subscribes to these once, in InitSink, and re-raises each to its own handlers.
    /// </summary>
    internal event Quarinix.GPRS.ReceivedEventHandler Received;
    internal event Quarinix.GPRS.ErrorEventHandler Error;
    internal event Quarinix.GPRS.MediaStateChangeEventHandler MediaStateChange;

    protected void NotifyReceived(byte[] data, string senderInfo)
    {
        // Copying the delegate first means a subscriber removed on another thread between the
        // check and the call cannot leave a null to invoke.
        Quarinix.GPRS.ReceivedEventHandler handler = Received;
        if (handler != null)
        {
            handler(m_component, data, senderInfo);
        }
    }

    protected void NotifyError(string errorInfo)
    {
        Quarinix.GPRS.ErrorEventHandler handler = Error;
        if (handler != null)
        {
            handler(m_component, errorInfo);
        }
    }

    protected void NotifyMediaStateChange(MediaState state)
    {
        Quarinix.GPRS.MediaStateChangeEventHandler handler = MediaStateChange;
        if (handler != null)
        {
            handler(m_component, state);
        }
    }

    /// <summary>
    /// Each concrete media supplies these; GprsMedia implements them over TCP and UDP sockets.
    /// </summary>
    public abstract void OpenMedia();
    public abstract void Close();
    public abstract void Copy(object value);
    public abstract void LoadSettings(string regPath, bool localMachine);
    public abstract void SaveSettings(string regPath, bool localMachine);
    public abstract string GetSettings();
    public abstract void SetSettings(string value);
    public abstract object Validate();
    public abstract bool Properties(nint ParentWindow);
    public abstract nint GetInfoWindow(nint Parent, int Interval);
    public abstract object GetAvailableLocaleIdentifiers();
    public abstract void Send(ref object data, string receiver);
    public abstract bool SendSync(object data, VariantType dataType, object receiver, object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType replyDataType, ref object replyData);
    public abstract object GetReplyData(VariantType ReplyDataType);
    public abstract bool WaitMoreReplyData(object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType type, ref object data);
    public abstract void ResetByteCounters();
}
