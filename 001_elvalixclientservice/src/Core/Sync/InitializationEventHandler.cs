/*
 * Delegate for handlers that receive an InitializationEventArgs from a sender.
 */
namespace daldenia.Core.Sync
{
    public delegate void InitializationEventHandler(object sender, InitializationEventArgs args);
}
