using System;

namespace Dratafen.App.Host
{
    /// <summary>
    /// An error the bridge answers the page with, under a code of its own.
    /// </summary>
    public sealed class BridgeError : Exception
    {
        public string Code { get; }
        /// <summary>
        /// With no message given, the code doubles as the message.
        /// </summary>
        public BridgeError(string code, string? message = null) : base(message ?? code) { Code = code; }
    }
}
