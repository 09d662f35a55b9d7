using System;
using System.Collections.Generic;

namespace daldenia.Pipe
{
    public class PipeRequestEventArgs : EventArgs
    {
        public string Action { get; private set; }
        public Dictionary<string, object> RawData;

        public PipeRequestEventArgs(Dictionary<string, object> rawData)
        {
            RawData = rawData;
            // Reads the key that Server.Send adds. A missing key gives a null Action.
            Action = (string)Get("__action");
        }

        /// <summary>
        /// Returns null both for a missing key and for a key whose value is null.
        /// </summary>
        public object Get(string key)
        {
            if (RawData.ContainsKey(key))
            {
                return RawData[key];
            }

            return null;
        }
    }
}
