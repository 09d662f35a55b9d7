/*
 * Delegate for handlers that receive a SuccessEventArgs from a sender.
 */
namespace daldenia.Core
{
    public delegate void SuccessEventHandler(object sender, SuccessEventArgs args);
}
