/*
 * Delegate for handlers that receive an ErrorEventArgs from a sender.
 */
namespace daldenia.Core.Process
{
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs args);
}
