/*
 * Event data carrying the error text a process raises through OnError, which SshPipe logs.
 */
using System;

namespace daldenia.Core.Process
{
    public class ErrorEventArgs : EventArgs
    {
        public string Error { get; private set; }

        public ErrorEventArgs( string error )
        {
            this.Error = error;
        }
    }
}
