/*
 * Delegate for handlers that receive an AssociationEventArgs from a sender.
 */
namespace daldenia.Dock
{
    public delegate void AssociationEventHandler(object sender, AssociationEventArgs args);
}
