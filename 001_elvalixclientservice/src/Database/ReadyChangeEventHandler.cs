/*
 * Delegate for handlers that receive a ReadyChangeEventArgs from a sender.
 */
namespace daldenia.Database
{
    public delegate void ReadyChangeEventHandler(object sender, ReadyChangeEventArgs e);
}
