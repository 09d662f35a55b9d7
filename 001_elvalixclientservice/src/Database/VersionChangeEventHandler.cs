/*
 * Delegate for handlers that receive a VersionChangeEventArgs from a sender.
 */
namespace daldenia.Database
{
    public delegate void VersionChangeEventHandler(object sender, VersionChangeEventArgs e);
}
