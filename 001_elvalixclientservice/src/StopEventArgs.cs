using System;

namespace daldenia
{
    /// <summary>
    /// Carries no data; the event only signals a stop.
    /// </summary>
    public class StopEventArgs : EventArgs
    {
        public StopEventArgs()
        {
        }
    }
}
