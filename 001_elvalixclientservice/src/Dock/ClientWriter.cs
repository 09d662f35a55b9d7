/*
 * Turns outgoing dictionaries into length-prefixed UTF-8 frames ended by EOD and writes them to
 * the TLS stream from one watchdog loop. Write builds the frame straight away, adds the session
 * token when one is set, and queues it; each pass of the loop takes one frame and writes it with a
 * one-minute timeout. Failures reach the caller through its error callback on a new thread, and
 * write errors also go to Client.Stat. Stop enqueues null to wake a loop blocked on an empty
 * queue, and Disconnect clears the token, the stream and the pending frames.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Dock.Request;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace daldenia.Dock {
    public class ClientWriter {
        private Watchdog Watchdog;
        private Client Client;
        private LoopProcess QueryProcess;
        /// <summary>
        /// Shared between callers of Write and the writer loop; a null entry is a stop signal, not
        /// a query.
        /// </summary>
        private BlockingQueue<ClientWriteQuery> Queue = new BlockingQueue<ClientWriteQuery>();
        private System.Net.Security.SslStream Stream;
        /// <summary>
        /// Added to every frame built while it is set.
        /// </summary>
        private string Token;
        private UTCDateTimeConverter DateTimeConverter = new UTCDateTimeConverter();
        private TimeSpan WriteTimeout = TimeSpan.FromMinutes(1);

        public ClientWriter(Watchdog watchdog, Client client) {
            this.Watchdog = watchdog;
            this.Client = client;
            this.QueryProcess = new LoopProcess(Watchdog, this.QueryProcessLoop, "dock.client.write");
        }

        public void Start() {
            this.QueryProcess.Start();
        }

        public void Stop() {
            this.QueryProcess.Stop();
            // The null unblocks a Dequeue waiting on an empty queue, so the stopped loop can
            // return.
            this.Queue.Enqueue(null);
        }

        public void Connect(System.Net.Security.SslStream stream) {
            this.Stream = stream;
            this.Stream.WriteTimeout = (int)this.WriteTimeout.TotalMilliseconds;
        }

        public void Disconnect() {
            this.Token = null;
            this.Stream = null;
            // Frames still queued are dropped without calling their error callbacks.
            this.Queue.Clear();
        }

        public void SetToken(string token) {
            this.Token = token;
        }

        protected void QueryProcessLoop() {
            ClientWriteQuery query = (ClientWriteQuery)this.Queue.Dequeue();
            if (query == null) {
                // Signal d'arrêt d'attente d'écriture
                return;
            }

            ExecuteQuery(query);
        }

        /// <summary>
        /// Each callback runs on a new thread inside Watchdog.Wrap, so caller code does not hold up
        /// the writer loop; with no callback the failure is not reported to the caller.
        /// </summary>
        private void CallErrorCallback(string reason, WriteErrorCallback errorCallback = null) {
            if (errorCallback == null) {
                return;
            }
            ErrorResponse errorResponse = new ErrorResponse(reason);
            Thread callThread = new Thread(() => {
                Watchdog.Wrap(() => {
                    errorCallback(errorResponse);
                });
            });
            callThread.Start();
        }

        private byte[] BuildPayload(Dictionary<string, object> data, WriteErrorCallback errorCallback = null) {
            if (Token != null) {
                // Adds to the caller's own dictionary; if that dictionary already has "token",
                // Dictionary.Add throws here, outside the try, back to the caller of Write.
                data.Add("token", Token);
            }
            // On construit les données à envoyer
            try {
                string json = JsonConvert.SerializeObject(data, new UTCDateTimeConverter());
                // The prefix is the UTF-16 character count, not the byte count: {"a":"é"} gets
                // prefix 9 but encodes to 10 bytes, and ClientReader checks the same character
                // count after decoding.
                int payloadLength = json.Length;
                return Encoding.UTF8.GetBytes($"{payloadLength}{json}{Client.EOD}");
            } catch (Exception e) {
                this.Watchdog.LogCritical($"Problème d'encodage JSON(datas {data}, error: {e})");
                // Reports EncodeFailed and returns null, so Write queues nothing.
                CallErrorCallback(ResponseError.EncodeFailed, errorCallback);
            }
            return null;
        }

        public void Write(Dictionary<string, dynamic> data, WriteErrorCallback errorCallback = null) {
            byte[] payload = this.BuildPayload(data, errorCallback);
            if (payload == null) {
                // Encodage impossible : le callback d'erreur a déjà été appelé
                return;
            }
            ClientWriteQuery query = new ClientWriteQuery(payload, errorCallback);
            this.Queue.Enqueue(query);
        }

        private void ExecuteQuery(ClientWriteQuery query) {
            // The connection is checked when the frame is dequeued; if it is down, the caller gets
            // Disconnected and nothing is written.
            if (!Client.Connected) {
                CallErrorCallback(ResponseError.Disconnected, query.ErrorCallback);
                return;
            }

            try {
                IAsyncResult beginWriteResult = Stream.BeginWrite(query.Payload, 0, query.Payload.Length, null, null);
                // Waits up to one minute; on timeout EndWrite is skipped and the frame counts as a
                // write failure.
                if (!beginWriteResult.AsyncWaitHandle.WaitOne(this.WriteTimeout)) {
                    throw new Exception("Write timeout");
                } 
                Stream.EndWrite(beginWriteResult);
                beginWriteResult.AsyncWaitHandle.Close();
            } catch (Exception e) {
                // The caller gets WriteFailed, and the error counts toward the write limit of ten
                // in ClientStat.
                CallErrorCallback(ResponseError.WriteFailed, query.ErrorCallback);
                Client.Stat.AddWriteError(e);
            }
        }
    }

    /// <summary>
    /// One queued frame, with the callback to call if it fails.
    /// </summary>
    public class ClientWriteQuery {
        public byte[] Payload { get; private set; }
        public WriteErrorCallback ErrorCallback { get; private set; }

        public ClientWriteQuery(byte[] payload, WriteErrorCallback errorCallback = null) {
            this.Payload = payload;
            this.ErrorCallback = errorCallback;
        }
    }

    /// <summary>
    /// Received message: header keys sit at the top level of Data and the body sits under
    /// "payload", which must be a JObject. Without a payload, PayloadData is an empty dictionary.
    /// Get and GetHeader return null both for a missing key and for a key stored as null.
    /// </summary>
    public class RecvRequest {
        public Dictionary<string, object> Data { get; private set; }
        public Dictionary<string, object> PayloadData { get; private set; }
        /// <summary>
        /// Set at construction, in local time.
        /// </summary>
        public DateTime RecvAt { get; private set; } = DateTime.Now;

        public RecvRequest(Dictionary<string, object> data) {
            Data = data;
            if (HasHeader("payload")) {
                PayloadData = ((JObject)GetHeader("payload")).ToObject<Dictionary<string, object>>();
            } else {
                PayloadData = new Dictionary<string, object>();
            }
        }

        public bool HasHeader(string key) {
            return Data.ContainsKey(key);
        }

        public dynamic GetHeader(string key) {
            if (HasHeader(key)) {
                return Data[key];
            }
            return null;
        }

        public bool Has(string key) {
            return PayloadData.ContainsKey(key);
        }

        public dynamic Get(string key) {
            if (Has(key)) {
                return PayloadData[key];
            }
            return null;
        }
    }
}
