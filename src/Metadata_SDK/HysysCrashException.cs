/*
 * An exception type that only forwards a message, and optionally an inner exception, to the base
 * Exception constructors.
 */
using System;


namespace Metadata_SDK
{
    public class HysysCrashException : Exception
    {
        public HysysCrashException(string msg)
            : base(msg)
        {

        }

        public HysysCrashException(string msg, Exception innerException)
            : base(msg, innerException)
        { }
    }
}
