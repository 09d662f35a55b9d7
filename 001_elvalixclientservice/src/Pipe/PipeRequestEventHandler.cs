/*
 * Delegate for handlers that receive a PipeRequestEventArgs from a sender.
 */
using daldenia.Pipe;

namespace daldenia.Pipe
{
    public delegate void PipeRequestEventHandler(object sender, PipeRequestEventArgs args);
}
