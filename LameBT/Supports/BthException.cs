using System;

namespace LameBT.Supports
{
    /// <summary>
    /// Raised when an adaptor can not be opened or answers wrongly
    /// </summary>
    public class BthException : Exception
    {
        public BthException(string message) : base(message) { }
        public BthException(string message, Exception inner) : base(message, inner) { }
    }
}
