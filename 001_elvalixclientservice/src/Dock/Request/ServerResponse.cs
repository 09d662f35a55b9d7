/*
 * Typed views of received messages: ServerResponse reads the optional "success" header and stays
 * false without it, and ServerQuery keeps the query id and the action in lower case.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace daldenia.Dock.Request {
    public class ServerResponse : RecvRequest {
        public bool Success { get; private set; }

        public ServerResponse(Dictionary<string, dynamic> data) : base(data) {
            if (HasHeader("success")) {
                this.Success = GetHeader("success");
            }
        }
    }

    public class ServerQuery : RecvRequest {
        public long Id { get; private set; }
        public string Action { get; private set; }

        public ServerQuery(long id, string action, Dictionary<string, dynamic> data) : base(data) {
            Id = id;
            Action = action.ToLower();
        }
    }
}
