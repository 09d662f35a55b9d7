using System;

namespace daldenia.Database
{
    public class ReadyChangeEventArgs : EventArgs
    {
        public bool Ready { get; private set; }

        public ReadyChangeEventArgs(bool ready)
        {
            this.Ready = ready;
        }
    }
}
