// Stand-in for the Pusher websocket client package (PusherClient): its error types.
// Codes below 5000 come from the server (pusher:error); 5000 and up are the client's own.
using System;

namespace PusherClient
{
    public enum ErrorCodes
    {
        Unknown = 0,
        ConnectionFailed = 5000,
        OperationTimeout = 5001,
        EventEmitterActionError = 5002,
        ChannelUnauthorized = 5003,
        ChannelAuthorizationFailure = 5004,
        ChannelDecryption = 5005,
    }

    public class PusherException : Exception
    {
        public PusherException(string message, ErrorCodes code, Exception innerException = null)
            : base(message, innerException) { PusherCode = code; }

        public ErrorCodes PusherCode { get; }
    }

    public class ChannelUnauthorizedException : PusherException
    {
        public ChannelUnauthorizedException(string message) : base(message, ErrorCodes.ChannelUnauthorized) { }
    }

    public class ChannelAuthorizationFailureException : PusherException
    {
        public ChannelAuthorizationFailureException(string message) : base(message, ErrorCodes.ChannelAuthorizationFailure) { }
    }

    public class OperationTimeoutException : PusherException
    {
        public OperationTimeoutException(string message) : base(message, ErrorCodes.OperationTimeout) { }
    }

    public class ChannelDecryptionException : PusherException
    {
        public ChannelDecryptionException(string message) : base(message, ErrorCodes.ChannelDecryption) { }
    }
}
