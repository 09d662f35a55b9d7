/*
 * Callback that receives the exception when opening a flux fails.
 */
using System;

namespace daldenia.VNC
{
    public delegate void OpenFluxErrorCallback(Exception error);
}
