/*
 * Defines the media contracts in two layers, IGXMedia2 extending IGXMedia with opening and
 * closing, settings as text, a synchronous request and reply, byte counters and ownership;
 * IGXComponentHost, separate from both, hands out the control a component wraps.
 */
namespace Quarinix.Common
{
    /// <summary>
    /// A media: a channel that opens, sends and receives, with settings of its own.
    /// </summary>
    public interface IGXMedia
    {
        string Name { get; }
        string MediaTypeAsString { get; }
        bool IsOpen { get; }
        void Copy(object value);
        void LoadSettings(string regPath, bool localMachine);
        void SaveSettings(string regPath, bool localMachine);
        bool Properties(nint ParentWindow);
        /// <summary>
        /// In GprsMedia, data is a byte array or a string and receiver is "address:port".
        /// </summary>
        void Send(ref object data, string receiver);
    }

    /// <summary>
    /// The media interface that components implement.
    /// </summary>
    public interface IGXMedia2 : IGXMedia
    {
        void OpenMedia();
        void Close();
        string GetSettings();
        void SetSettings(string value);
        string DeviceID { get; set; }
        bool UseDeviceID { get; }
        int LocaleIdentifier { get; set; }
        object GetAvailableLocaleIdentifiers();
        bool SendSync(object data, VariantType dataType, object receiver, object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType replyDataType, ref object replyData);
        object GetReplyData(VariantType ReplyDataType);
        bool WaitMoreReplyData(object replyTerminator, int replyByteCnt, int waitTime, bool copyAllData, VariantType type, ref object data);
        /// <summary>
        /// In GprsMedia, false while a SendSync reply is being collected: received data then goes
        /// into the reply instead of the received event.
        /// </summary>
        bool SendSyncComplete { get; set; }
        ulong BytesSent { get; }
        ulong BytesReceived { get; }
        void ResetByteCounters();
        object Owner { get; set; }
        bool IsShareable { get; }
        object Validate();
        OperationModes OperationMode { set; }
        nint GetInfoWindow(nint Parent, int Interval);
        bool Dirty { get; set; }
        bool IsServer { get; }
        /// <summary>
        /// In GprsMedia, the size in bytes of the whole reply buffer, including parts already
        /// handed out.
        /// </summary>
        int ReplyDataSize { get; }
    }

    /// <summary>
    /// A component that wraps a control.
    /// </summary>
    public interface IGXComponentHost
    {
        object GetOcx();
    }
}
