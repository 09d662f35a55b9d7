/*
 * Delegate for handlers that receive an AuthenticationEventArgs from a sender.
 */
namespace daldenia.Dock
{
    public delegate void AuthenticationEventHandler(object sender, AuthenticationEventArgs args);
}
