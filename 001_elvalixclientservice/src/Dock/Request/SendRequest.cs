/*
 * Base for outgoing messages: header fields go in Data and body fields in PayloadData, which the
 * first AddData call links into Data under "payload".
 */
using System;
using System.Collections.Generic;

namespace daldenia.Dock.Request {
    public class SendRequest {
        public long Id { get; protected set; }
        public Dictionary<string, dynamic> Data { get; private set; } = new Dictionary<string, dynamic>();
        public Dictionary<string, dynamic> PayloadData { get; private set; } = new Dictionary<string, dynamic>();
        public DateTime? SendAt = null;

        public void AddHeaderData(string key, dynamic value) {
            this.Data[key] = value;
        }
        public void AddData(string key, dynamic value) {
            this.PayloadData[key] = value;
            // Data holds a reference to PayloadData, so later AddData calls show up without
            // linking again.
            if (!Data.ContainsKey("payload")) {
                this.Data["payload"] = PayloadData;
            }
        }
    }
}
