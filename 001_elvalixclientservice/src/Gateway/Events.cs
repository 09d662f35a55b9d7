/*
 * Event handler types for association, connection status change, disconnect and handshake events,
 * each taking a sender and its matching args type.
 */
namespace daldenia.Gateway
{
    public delegate void AssociationEventHandler(object sender, AssociationEventArgs args);
    public delegate void ConnectionStatusChangeEventHandler(object sender, ConnectionStatusChangeEventArgs args);
    public delegate void DisconnectEventHandler(object sender, DisconnectEventArgs args);
    public delegate void HandshakeEventHandler(object sender, HandshakeEventArgs args);
}
