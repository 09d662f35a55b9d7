/*
 * Contract for writers: Write takes a key/value message plus an optional callback that receives an
 * ErrorResponse on failure.
 */
using System.Collections.Generic;

namespace daldenia.Gateway.Client
{
    public delegate void WriteErrorCallback(ErrorResponse response);

    public abstract class AbstractClientWriter
    {
        public abstract void Write(Dictionary<string, object> data, WriteErrorCallback errorCallback = null);
    }
}
