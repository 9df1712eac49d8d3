/*
 * Signals a reply the terminal finished but did not approve, or one carrying an error code listed
 * in the device's table.
 */
namespace LormeDor.Devices.Ralberel.Exceptions
{
    using System;

    [Serializable]
    public class PaymentException : Exception
    {
        public PaymentException() { }
        public PaymentException(string message) : base(message) { }
        public PaymentException(string message, Exception inner) : base(message, inner) { }
    }
}
