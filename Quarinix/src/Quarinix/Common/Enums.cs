using System;

namespace Quarinix.Common
{
    /// <summary>
    /// States a media reports through its state change notification.
    /// </summary>
    public enum MediaState
    {
        Closed = 0,
        Open = 1,
        Opening = 2,
        Closing = 3
    }

    [Flags]
    public enum OperationModes
    {
        None = 0,
        Halfduplex = 1,
        FullDuplex = 2
    }

    public enum MediaType
    {
        Unknown = 0,
        GPRS = 1
    }

    /// <summary>
    /// Data types of sent and received data, numbered as COM's VARENUM.
    /// </summary>
    public enum VariantType
    {
        Empty = 0,
        String = 8,
        ByteArray = 0x2011
    }
}
