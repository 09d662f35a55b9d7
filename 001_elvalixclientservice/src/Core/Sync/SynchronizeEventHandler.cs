/*
 * Delegate for handlers that receive a SynchronizeEventArgs from a sender.
 */
namespace daldenia.Core.Sync
{
    public delegate void SynchronizeEventHandler(object sender, SynchronizeEventArgs args);
}
