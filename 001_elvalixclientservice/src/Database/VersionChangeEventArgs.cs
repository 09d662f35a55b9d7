using System;

namespace daldenia.Database
{
    public class VersionChangeEventArgs : EventArgs
    {
        public string Version { get; private set; }

        public VersionChangeEventArgs(string version)
        {
            this.Version = version;
        }
    }
}
