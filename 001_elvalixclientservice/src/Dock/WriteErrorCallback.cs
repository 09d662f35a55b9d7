/*
 * Delegate called with the ErrorResponse when a write fails.
 */
using daldenia.Dock.Request;

namespace daldenia.Dock
{
    public delegate void WriteErrorCallback(ErrorResponse response);
}
