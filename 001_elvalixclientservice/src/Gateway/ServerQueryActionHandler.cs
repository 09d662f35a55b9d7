/*
 * Signature of gateway query actions, such as UpdateController's version update handler.
 */
using System.Collections.Generic;

namespace daldenia.Gateway
{
    public delegate void ServerQueryActionHandler(Dictionary<string, object> data, ServerQuery query);
}
