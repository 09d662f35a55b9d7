/*
 * Wraps a received message with its receipt time. The message's top-level keys are read as
 * headers, and the "payload" header is converted into its own dictionary that Has and Get read.
 * Success comes from the "success" header and stays false when that header is absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace daldenia.Gateway
{
    public delegate void QueryCallback();

    public class Response
    {
        public const string SUCCESS_KEY = "success";

        public DateTime RecvAt { get; private set; }

        public Dictionary<string, object> Data { get; private set; }

        public Dictionary<string, object> PayloadData { get; private set; }

        public bool Success { get; private set; }

        public Response(DateTime recvAt, Dictionary<string, object> data)
        {
            RecvAt = recvAt;
            Data = data;

            if (HasHeader(SUCCESS_KEY))
            {
                // The direct cast throws if "success" holds anything but a boolean.
                Success = (bool)GetHeader(SUCCESS_KEY);
            }

            if(HasHeader("payload"))
            {
                // The payload must be a JObject; only its top level is converted, so nested
                // objects stay as Json.NET tokens.
                PayloadData = ((JObject)GetHeader("payload")).ToObject<Dictionary<string, object>>();
            } 
            else
            {
                // An empty dictionary lets Has and Get work when there is no payload.
                PayloadData = new Dictionary<string, object>();
            }
        }

        public bool HasHeader(string key)
        {
            return Data.ContainsKey(key);
        }

        public object GetHeader(string key)
        {
            if (HasHeader(key))
            {
                return Data[key];
            }

            // Null here cannot be told apart from a header whose stored value is null.
            return null;
        }

        public bool Has(string key)
        {
            return PayloadData.ContainsKey(key);
        }

        public object Get(string key)
        {
            if (Has(key))
            {
                return PayloadData[key];
            }

            return null;
        }
    }
}
