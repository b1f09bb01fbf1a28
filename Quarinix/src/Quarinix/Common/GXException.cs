/*
 * Exception thrown by the media code, with an optional inner cause.
 */
using System;

namespace Quarinix.Common
{
    [Serializable]
    public class GXException : Exception
    {
        public GXException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
