/*
 * Reply to a server query; it reuses the query's id, and Success starts as true.
 */
namespace daldenia.Dock.Request {
    public class ClientResponse : SendRequest {
        public bool Success { get; private set; } = true;

        public ClientResponse(long id) : base() {
            Id = id;
        }
    }
}
