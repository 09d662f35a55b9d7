/*
 * Keeps one client session with a server over an SSL stream. SetStream wires the reader and writer
 * to a stream and marks the client connected, and Authentication later stores the server token and
 * marks it authenticated. Outgoing queries get a fresh id and are tracked in a locked in-progress
 * list. Each is settled by the first of three things: a matching response in RecvData, the
 * periodic two-minute timeout check, or Disconnect, which fails every pending query. Incoming
 * server queries are routed by action name to handlers registered through AddQueryAction. Status
 * changes drive the Connected and Authenticated flags and raise events.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;

using Newtonsoft.Json;
using System.Net.Sockets;


using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Database;
using daldenia.Dock.Request;

namespace daldenia.Dock
{
    public class Client
    {
        /// <summary>
        /// Maps an action name to its handler; Dictionary.Add throws when the same action is
        /// registered twice.
        /// </summary>
        private Dictionary<string, ServerQueryActionHandler> QueryActions = new Dictionary<string, ServerQueryActionHandler>();

        public ClientStat Stat { get; private set; }
        public bool Connected { get; private set;  }
        public bool Authenticated { get; private set; }
        /// <summary>
        /// Within this class it changes only through SetStatus; it starts disconnected, matching
        /// the false defaults of Connected and Authenticated.
        /// </summary>
        public string Status = ClientStatus.Disconnected;

        /// <summary>
        /// Measured from SendAt, and checked every 30 seconds, so an unanswered query can survive
        /// up to about two and a half minutes before it is failed.
        /// </summary>
        private TimeSpan QueryTimeout = TimeSpan.FromMinutes(2);

        private Watchdog Watchdog;
        private Database.Database Database;

        public const string EOD = "##EOD##";

        private ClientConnector Connector;
        private ClientReader Reader;
        private ClientWriter Writer;
        private ClientPinger Pinger;

        private TimeSpan CheckInProgressQueriesInterval = TimeSpan.FromSeconds(30);
        private LoopProcess CheckProcess;

        /// <summary>
        /// Incremented atomically in SendQuery, so the first query gets id 1 and two concurrent
        /// senders never share an id.
        /// </summary>
        private long CurrentQueryId = 0;
        /// <summary>
        /// Every access in this class locks on the list itself.
        /// </summary>
        private List<ClientQuery> InProgressQueries = new List<ClientQuery>();

        /// <summary>
        /// Its InProgress flag stops a second Disconnect from running while one is already tearing
        /// down.
        /// </summary>
        private Task DisconnectTask;

        public event StatusChangeEventHandler OnStatusChange;
        public event DisconnectEventHandler OnDisconnect;
        public event AuthenticationEventHandler OnAuthentication;

        public Client(Watchdog watchdog, Database.Database database, string host, int port, bool debug)
        {
            Watchdog = watchdog;
            Database = database;

            DisconnectTask = new Task(Watchdog);

            CheckProcess = new LoopProcess(Watchdog, CheckInProgressQueriesLoop, "dock.client.in-progress-query.check", CheckInProgressQueriesInterval);

            Connector = new ClientConnector(Watchdog, database, this, host, port, debug);
            Reader = new ClientReader(Watchdog, this);
            Writer = new ClientWriter(Watchdog, this);
            Pinger = new ClientPinger(Watchdog, this);
            Stat = new ClientStat(Watchdog, this);
        }

        public void Start ()
        {
            // Writer and pinger are started before the connector.
            Writer.Start();
            Pinger.Start();

            Connector.Start();

            CheckProcess.Start();
        }

        public void Stop ()
        {
            Connector.Stop();

            // The stop query is queued while the writer still runs, since Writer.Stop comes right
            // after.
            if (Authenticated)
            {
                SendStopQuery();
            }

            Writer.Stop();
            Pinger.Stop();

            CheckProcess.Stop(false);

            Disconnect();
        }

        public void OnAssociationWrapper (object sender, AssociationEventArgs association)
        {
            Watchdog.Wrap(delegate
            {
                // Failed associations are ignored; only a successful one passes its uuid and token
                // pair to the connector.
                if (!association.Success)
                {
                    return;
                }

                Connector.Association(association.Uuid, association.TokenId, association.TokenSecret);
            }, null);
        }


        public void AddController (ClientController controller)
        {
            controller.SetClient(this);
            controller.Config(this);
            
        }
        
        public void AddQueryAction(string action, ServerQueryActionHandler actionMethod)
        {
            QueryActions.Add(action, actionMethod);
        }

        private void SendStopQuery()
        {
            ClientQuery query = new ClientQuery("client.stop", null, null);
            SendQuery(query);
        }

        public void SetStatus(string status)
        {
            if (this.Status != status)
            {
                Watchdog.LogDebug("Modification du statut (" + this.Status + " -> " + status + ")");
            }

            this.Status = status;

            // OnStatusChange fires on every call, even when the status is unchanged; only the
            // debug log is skipped then.
            Watchdog.WrapEvent(OnStatusChange, this, new StatusChangeEventArgs(status));

            if (status == ClientStatus.Connected)
            {
                Connected = true;
                return;
            }
            else if (status == ClientStatus.Authenticated)
            {
                // Authenticated sets only its own flag and leaves Connected as it was.
                Authenticated = true;
                return;
            }

            // Any status other than connected or authenticated clears both flags.
            Connected = false;
            Authenticated = false;

            if (status == ClientStatus.Disconnected)
            {
                Watchdog.WrapEvent(OnDisconnect, this, new DisconnectEventArgs());
            }
        }

        private void RecvServerQuery (ServerQuery query)
        {
            Watchdog.LogDebug("Requête serveur " + query.Action);

            // Unknown actions are dropped without any response.
            if (!QueryActions.ContainsKey(query.Action))
            {
                return;
            }

            ClientResponse response = new ClientResponse(query.Id);

            try
            {
                // The handler gets a response bound to the query id and must send it itself; this
                // method sends it, marked failed, only when the handler throws.
                QueryActions[query.Action](query, response);
            }
            catch (Exception e)
            {
                SendResponse(response, false);
                Watchdog.LogError(e);
            }
        }

        public void RecvData(Dictionary<string, object> data)
        {
            // Any incoming message resets the statistics first.
            Stat.Reset();

            // The rid and type keys are read unconditionally, so a message missing either throws
            // here, as does a rid boxed as anything other than long.
            long queryId = (long)data["rid"];
            string type = data["type"].ToString();

            if (type == "response")
            {
                ServerResponse serverResponse = new ServerResponse(data);

                ClientQuery query;

                lock (InProgressQueries)
                {
                    // Lookup and removal use separate locks; a response whose id is no longer
                    // pending, such as one already timed out, is dropped.
                    query = InProgressQueries.Find(_query => _query.Id == queryId);
                }

                if (query == null)
                {
                    return;
                }

                Action<ServerResponse> responseCb = query.ResponseCallback;

                lock (InProgressQueries)
                {
                    InProgressQueries.Remove(query);
                }

                // The callback runs outside the lock, so it may send further queries without
                // blocking on the list.
                responseCb(serverResponse);
            }
            else if (type == "query" && data.ContainsKey("action"))
            {
                ServerQuery serverQuery = new ServerQuery((long)data["rid"], data["action"].ToString(), data);

                RecvServerQuery(serverQuery);
            }
        }

        public void SetStream (SslStream stream)
        {
            Reader.Connect(stream);
            Writer.Connect(stream);

            Watchdog.LogInfo("Connecté");

            SetStatus(ClientStatus.Connected);
        }


        public void Authentication (ServerResponse response)
        {
            string token = response.Get("token").ToString();
            // The token is stored before the status switch, so it is set by the time Authenticated
            // becomes true.
            Writer.SetToken(token);

            SetStatus(ClientStatus.Authenticated);

            Watchdog.WrapEvent(OnAuthentication, this, new AuthenticationEventArgs(response));
        }

        private void Send(SendRequest request, WriteErrorCallback errorCallback = null)
        {
            // Each message carries its id, the protocol version and the local send time.
            request.AddHeaderData("rid", request.Id);
            request.AddHeaderData("version", "3.7.2");
            request.AddHeaderData("time", DateTime.Now);

            // SendAt is what the timeout check measures from; queries not yet sent have none.
            request.SendAt = DateTime.Now;

            Writer.Write(request.Data, errorCallback);
        }

        public void SendQuery (ClientQuery query)
        {
            // Precondition failures are reported synchronously through the error callback, with no
            // id assigned and nothing tracked.
            if (!Connected)
            {
                Watchdog.LogInfo("Déconnecté lors de la requête");

                ErrorResponse response = new ErrorResponse(ResponseError.Disconnected);
                query.ErrorCallback(response);

                return;
            }
            else if (query.AuthenticationRequired && !Authenticated)
            {
                Watchdog.LogInfo("Association non effectué lors de la requête");

                ErrorResponse response = new ErrorResponse(ResponseError.AuthenticationRequired);
                query.ErrorCallback(response);

                return;
            }

            query.SetId(System.Threading.Interlocked.Increment(ref CurrentQueryId));

            query.AddHeaderData("action", query.Action);
            query.AddHeaderData("type", "query");

            // The query is listed before it is written, so a fast response can still find it.
            lock (InProgressQueries)
            {
                InProgressQueries.Add(query);
            }

            Send(query, query.ErrorCallback);
        }

        public void SendResponse (ClientResponse response, bool? success = null)
        {
            // Without an explicit outcome the response's own Success is used; the exception
            // overload forces false.
            if (success == null)
            {
                success = response.Success;
            }

            response.AddHeaderData("success", success);
            response.AddHeaderData("type", "response");

            Send(response);
        }

        public void SendResponse(ClientResponse response, Exception e)
        {
            Watchdog.LogError(e);
            SendResponse(response, false);
        }

        private void CheckInProgressQueriesLoop ()
        {
            var checkTime = DateTime.Now;

            ClientQuery[] _queries;
            List<ClientQuery> timedOutQueries = new List<ClientQuery>();

            lock (InProgressQueries)
            {
                // Works on a snapshot so error callbacks run without holding the lock.
                _queries = InProgressQueries.ToArray();
            }

            foreach (ClientQuery query in _queries)
            {
                if (query == null || !query.SendAt.HasValue)
                {
                    continue;
                }

                // Example: a query sent at second 0 survives a check at second 120, since it is
                // not strictly past two minutes, and is failed at the check at second 150.
                if (query.SendAt.Value.Add(QueryTimeout) < checkTime)
                {
                    timedOutQueries.Add(query);
                }
            }

            if (timedOutQueries.Count == 0)
            {
                return;
            }

            int pingTimeout = 0;

            foreach (ClientQuery query in timedOutQueries)
            {
                Watchdog.LogError("Requête \"" + query.Action + "\" en timeout");

                lock (InProgressQueries)
                {
                    InProgressQueries.Remove(query);
                }

                if (query.Action == "ping")
                {
                    pingTimeout++;
                }

                ErrorResponse response = new ErrorResponse(ResponseError.Timeout);
                query.ErrorCallback(response);
            }

            // At most one timeout error is recorded per pass. For example, two timed-out pings
            // plus one other query add exactly one error.
            if (pingTimeout == timedOutQueries.Count)
            {
                //on ne change pas les statistiques dans ce cas

                return;
            }

            Stat.AddTimeoutQueryError();
        }

        /// <summary>
        /// Teardown runs before the status becomes disconnected.
        /// </summary>
        public void Disconnect()
        {
            if (DisconnectTask.InProgress)
            {
                Watchdog.LogInfo("Déconnexion déjà en cours ...");
                return;
            }

            DisconnectTask.Start();

            Connector.Disconnect();

            Reader.Disconnect();
            Writer.Disconnect();

            Stat.Reset();

            SetStatus(ClientStatus.Disconnected);

            ClientQuery[] queries;

            // The list is emptied under the lock and each taken query is failed outside it.
            // Connected is already false by then, so a callback that issues a new query gets an
            // immediate disconnected error instead of being tracked.
            lock (InProgressQueries)
            {
                queries = InProgressQueries.ToArray();
                InProgressQueries.Clear();
            }

            foreach (ClientQuery query in queries)
            {
                ErrorResponse errorResponse = new ErrorResponse(ResponseError.Disconnected);
                query.ErrorCallback(errorResponse);
            }

            DisconnectTask.Success();
        }
    }
}
