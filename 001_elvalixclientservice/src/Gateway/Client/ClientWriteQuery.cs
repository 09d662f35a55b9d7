/*
 * Pairs an already encoded payload with the optional callback to call if writing it fails; both
 * are fixed at construction.
 */
namespace daldenia.Gateway.Client
{
    public class ClientWriteQuery
    {
        public byte[] Payload { get; private set; }

        public WriteErrorCallback ErrorCallback { get; private set; }

        public ClientWriteQuery(byte[] payload, WriteErrorCallback errorCallback = null)
        {
            Payload = payload;
            ErrorCallback = errorCallback;
        }
    }
}
