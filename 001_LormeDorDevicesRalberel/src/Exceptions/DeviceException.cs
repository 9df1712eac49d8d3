/*
 * Exception for terminal-level failures such as a busy device, a NAK reply, an oversized amount or
 * an unknown error code.
 */
namespace LormeDor.Devices.Ralberel.Exceptions
{
    using System;

    [Serializable]
    public class DeviceException : Exception
    {
        public DeviceException() { }
        public DeviceException(string message) : base(message) { }
        public DeviceException(string message, Exception inner) : base(message, inner) { }
    }
}
