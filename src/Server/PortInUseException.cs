using System;

namespace SnailPrinter.Server
{
    /// <summary>The fixed local port is already bound — almost always a leftover Java printer.</summary>
    internal sealed class PortInUseException : Exception
    {
        /// <summary>
        /// When thrown by PrintServer.Start, inner is the HttpListenerException that caused it.
        /// </summary>
        public PortInUseException(string message, Exception inner = null)
            : base(message, inner) { }
    }
}
