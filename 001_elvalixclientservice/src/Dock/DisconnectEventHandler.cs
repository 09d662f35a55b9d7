/*
 * Delegate for handlers that receive a DisconnectEventArgs from a sender.
 */
namespace daldenia.Dock
{
    public delegate void DisconnectEventHandler(object sender, DisconnectEventArgs args);
}
