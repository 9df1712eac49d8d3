/*
 * Used when a reply frame from the terminal cannot be unpacked or decomposed into a non-empty
 * field dictionary.
 */
namespace LormeDor.Devices.Ralberel.Exceptions
{
    using System;

    [Serializable]
    public class ParsingException : Exception
    {
        public ParsingException() { }
        public ParsingException(string message) : base(message) { }
        public ParsingException(string message, Exception inner) : base(message, inner) { }
    }
}
