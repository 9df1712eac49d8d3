/*
 * Thrown by each public RalberelDevice operation when it is called before Initialize has opened
 * the port and set the initialized flag.
 */
namespace LormeDor.Devices.Ralberel.Exceptions
{
    using System;

    [Serializable]
    public class UninitializedException : Exception
    {
        public UninitializedException() { }
        public UninitializedException(string message) : base(message) { }
        public UninitializedException(string message, Exception inner) : base(message, inner) { }
    }
}
