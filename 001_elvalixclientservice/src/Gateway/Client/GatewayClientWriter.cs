/*
 * Turns dictionaries into framed JSON and writes them to an SslStream from a background loop.
 * Write encodes on the caller's thread, adding the token if one is set, and queues the bytes. Each
 * loop iteration dequeues one query and writes it with a one-minute timeout. Connect must supply
 * the stream first; a query dequeued while disconnected reports unexpectedDisconnect to its
 * callback. Disconnect drops the token, stream and anything still queued.
 */
using Newtonsoft.Json;
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;

namespace daldenia.Gateway.Client
{
    public class GatewayClientWriter : AbstractClientWriter
    {
        private Watchdog Watchdog;

        private LoopProcess QueryProcess;

        private BlockingQueue<ClientWriteQuery> Queue = new BlockingQueue<ClientWriteQuery>();
        private SslStream Stream;

        private UTCDateTimeConverter DateTimeConverter = new UTCDateTimeConverter();

        private string Token;

        private bool Connected;

        private TimeSpan WRITE_TIMEOUT = TimeSpan.FromMinutes(1);

        public GatewayClientWriter (Watchdog watchdog)
        {
            Watchdog = watchdog;

            QueryProcess = new LoopProcess(Watchdog, QueryProcessLoop, "gateway.client.writer.query");
        }

        public void Start()
        {
            QueryProcess.Start();
        }

        public void Stop()
        {
            QueryProcess.Stop(false);
            // The null entry lets a pending Dequeue return; QueryProcessLoop treats null as
            // nothing to write.
            Queue.Enqueue(null);
        }

        public void Connect(SslStream stream)
        {
            Stream = stream;
            // The stream's own timeout matches the wait used in ExecuteQuery, so a blocked write
            // gives up after the same minute.
            Stream.WriteTimeout = (int)WRITE_TIMEOUT.TotalMilliseconds;
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
            Token = null;
            Stream = null;
            // Queued payloads are discarded without their error callbacks being called.
            Queue.Clear();
        }

        public void SetToken(string token)
        {
            Token = token;
        }

        protected void QueryProcessLoop()
        {
            ClientWriteQuery query = Queue.Dequeue();

            if(query == null)
            {
                return;
            }

            ExecuteQuery(query);
        }

        private void CallErrorCallback(string reason, WriteErrorCallback errorCallback = null)
        {
            if(errorCallback == null)
            {
                return;
            }

            ErrorResponse errorResponse = new ErrorResponse(reason);
            errorCallback(errorResponse);
        }

        private byte[] BuildPayload(Dictionary<string, object> data, WriteErrorCallback errorCallback = null)
        {
            if (Token != null)
            {
                // The token is added into the caller's dictionary itself, not into a copy.
                data.Add("token", Token);
            }

            try
            {
                string payload = JsonConvert.SerializeObject(data, DateTimeConverter);

                int length = payload.Length;

                // The frame is the decimal character count of the JSON, then the JSON, then
                // "##EOD##"; for example {"a":1} has 7 characters and becomes 7{"a":1}##EOD##.
                return Encoding.UTF8.GetBytes(length + payload + "##EOD##");
            }
            catch(Exception e)
            {
                Watchdog.LogCritical(string.Format("Problème d'encodage JSON(datas {0}, error: {1})", data, e));

                // On an encoding failure the callback gets encodeFailed and null is returned, so
                // Write queues nothing.
                CallErrorCallback(ErrorResponse.ERROR_ENCODE_FAILED, errorCallback);
            }

            return null;
        }

        public override void Write(Dictionary<string, object> data, WriteErrorCallback errorCallback = null)
        {
            byte[] payload = BuildPayload(data, errorCallback);

            // encodage impossible : le callback d'erreur a déjà été appelé
            if (payload == null)
            {
                return;
            }

            var query = new ClientWriteQuery(payload, errorCallback);
            Queue.Enqueue(query);
        }

        private void ExecuteQuery(ClientWriteQuery query)
        {
            // Connection state is checked when the query is executed, not when it was queued.
            if(!Connected)
            {
                CallErrorCallback(ErrorResponse.ERROR_UNEXPECTED_DISCONNECT, query.ErrorCallback);

                return;
            }

            try
            {
                var writeResult = Stream.BeginWrite(query.Payload, 0, query.Payload.Length, null, null);

                // Waiting on the async handle caps the write at WRITE_TIMEOUT; the thrown timeout
                // is caught below and reported as unexpectedDisconnect.
                if (!writeResult.AsyncWaitHandle.WaitOne(WRITE_TIMEOUT))
                {
                    throw new Exception("Write timeout");
                }

                Stream.EndWrite(writeResult);
                writeResult.AsyncWaitHandle.Close();

            } catch(Exception e)
            {
                Watchdog.LogError(string.Format("Ecriture dans le flux impossible (error: {0})", e));
                CallErrorCallback(ErrorResponse.ERROR_UNEXPECTED_DISCONNECT, query.ErrorCallback);
            }
        }
    }
}
