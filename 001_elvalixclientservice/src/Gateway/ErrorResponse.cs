/*
 * Holds the reason a gateway exchange failed; the constants are the known reason codes, and
 * GatewayClientWriter reports encodeFailed and unexpectedDisconnect.
 */
namespace daldenia.Gateway
{
    public class ErrorResponse
    {
        public const string ERROR_DISCONNECTED = "disconnected";
        public const string ERROR_HANDSHAKE_REQUIRED = "handshakeRequired";
        public const string ERROR_UNEXPECTED_DISCONNECT = "unexpectedDisconnect";
        public const string ERROR_ENCODE_FAILED = "encodeFailed";
        public const string ERROR_UNKNOWN = "unknown";

        public string Reason { get; private set; }

        public ErrorResponse(string reason)
        {
            Reason = reason;
        }
    }
}
