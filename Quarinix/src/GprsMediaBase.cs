/*
 * Base type for a GPRS media object. The constructor keeps the owning GXGPRS component in
 * m_component, and virtual properties give derived media types members to override: name, device
 * ID, byte counters, operation mode, and open and dirty flags. Read-only members are get-only
 * auto-properties that nothing here assigns, so unless a derived type overrides them they return
 * their type's default value.
 */
using System.Runtime.InteropServices;

partial class GprsMediaBase
{
    /// <summary>
    /// Basic constructor
    /// </summary>
    public GprsMediaBase(Quarinix.GPRS.GXGPRS comp)
    {
        // comp is stored exactly as given, with no null check.
        m_component = comp;
    }

    public virtual string Name
    {
        get;
    }

    public virtual string MediaTypeAsString
    {
        get;
    }

    public virtual string DeviceID
    {
        get;
        set;
    }

    public virtual bool UseDeviceID
    {
        // Boolean accessors in this type are marshalled as one-byte U1 values whenever they cross
        // into native code.
        [return: MarshalAs(UnmanagedType.U1)]
        get;
    }

    public virtual int ReplyDataSize
    {
        get;
    }

    public virtual int LocaleIdentifier
    {
        get;
        set;
    }

    public virtual bool SendSyncComplete
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get;
        [param: MarshalAs(UnmanagedType.U1)]
        set;
    }

    public virtual ulong BytesSent
    {
        get;
    }

    public virtual ulong BytesReceived
    {
        get;
    }

    public virtual object Owner
    {
        get;
        set;
    }

    public virtual bool IsShareable
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get;
    }

    public virtual Quarinix.Common.OperationModes OperationMode
    {
        get;
        set;
    }

    public virtual Quarinix.Common.MediaType MediaType
    {
        get;
    }

    public virtual bool Dirty
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get;
        [param: MarshalAs(UnmanagedType.U1)]
        set;
    }

    public virtual bool IsServer
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get;
    }

    public virtual bool IsOpen
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get;
    }

    public virtual Quarinix.Common.OperationModes AvailableOperationModes
    {
        get;
    }
}
