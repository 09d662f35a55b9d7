/*
 * Delegate for handlers that receive a ReadyEventArgs from a sender.
 */
namespace daldenia.Core.Sync
{
    public delegate void ReadyEventHandler(object sender, ReadyEventArgs args);
}
