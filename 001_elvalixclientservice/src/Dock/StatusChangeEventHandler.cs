/*
 * Delegate for handlers that receive a StatusChangeEventArgs from a sender.
 */
namespace daldenia.Dock
{
    public delegate void StatusChangeEventHandler(object sender, StatusChangeEventArgs args);
}
