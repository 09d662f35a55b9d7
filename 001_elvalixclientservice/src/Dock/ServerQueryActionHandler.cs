/*
 * Delegate that handles a server query and fills the given client response.
 */
using daldenia.Dock.Request;

namespace daldenia.Dock
{
    public delegate void ServerQueryActionHandler(ServerQuery query, ClientResponse response);
}
