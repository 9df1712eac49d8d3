/*
 * Thrown to callers when the RalberelDevice operation timer expires, unless a payment or return
 * request has received no reply byte yet.
 */
namespace LormeDor.Devices.Ralberel.Exceptions
{
    using System;

    [Serializable]
    public class DeviceTimeOutException : Exception
    {
        public DeviceTimeOutException() { }
        public DeviceTimeOutException(string message) : base(message) { }
        public DeviceTimeOutException(string message, Exception inner) : base(message, inner) { }
    }
}
