/*
 * Delegate for handlers that receive a StopEventArgs from a sender.
 */
using daldenia.Core;
using daldenia.Core.Sync;

namespace daldenia
{
    public delegate void StopEventHandler(object sender, StopEventArgs args);
}
