/*
 * Reason strings carried by ErrorResponse into error callbacks; ClientWriter uses Disconnected,
 * EncodeFailed and WriteFailed.
 */
namespace daldenia.Dock.Request {
    public class ResponseError {
        public const string Disconnected = "disconnected";
        public const string AuthenticationRequired = "handshakeRequired";
        public const string EncodeFailed = "encodeFailed";
        public const string WriteFailed = "writeFailed";
        public const string Timeout = "timeout";
    }

    public class ErrorResponse {
        public string Reason { get; private set; }

        public ErrorResponse(string reason) {
            Reason = reason;
        }
    }
}
