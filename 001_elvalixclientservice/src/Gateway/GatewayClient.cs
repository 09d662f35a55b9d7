using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Gateway.Client;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace daldenia.Gateway
{
	/// <summary>
	/// TLS client to the gateway. MainProcess connects and reads, QueryProcess sends queued
	/// queries, HandshakeProcess repeats authentication, CheckProcess enforces timeouts, and
	/// PingProcess pings every minute.
	/// </summary>
	public class GatewayClient
	{
		private const int TIMEOUT_QUERY = 1;
		private const int TIMEOUT_CONNECT = 1;
		private const int TIMEOUT_READ = 20;
		private const int CHECK_QUERY_TIMEOUT_DELAY = 1;
		private const int PING_DELAY = 1;
		private const int PING_TIMEOUT = 2;
		/// <summary>
		/// Bytes requested per stream read.
		/// </summary>
		private const int READ_LENGTH = 2048;

		private Core.Watchdog Watchdog;

		private Gateway Gateway;

		private TcpClient TcpClient;

		private SslStream Stream;

		private long CurrentQueryId;

		private LoopProcess MainProcess;

		private LoopProcess QueryProcess;

		private LoopProcess HandshakeProcess;

		private LoopProcess CheckProcess;
		private LoopProcess PingProcess;
		private BlockingQueue<GatewayQuery> Queries = new BlockingQueue<GatewayQuery>();
		private List<GatewayQuery> InProgressQueries = new List<GatewayQuery>();

		private TimeProcedure ConnectProcedure;

		private TimeProcedure HandshakeProcedure;
		/// <summary>
		/// The leading digits are the declared length and the rest is the JSON body: 7{"a":1} gives
		/// 7 and {"a":1}.
		/// </summary>
		private Regex MatchRecvDataRegex = new Regex("(\\d+)(.+)");

		private string Host;
		private int Port;
		private GatewayClientWriter Writer;
		/// <summary>
		/// The decoder keeps state across reads, so a UTF-8 character split between two reads still
		/// decodes correctly.
		/// </summary>
		public Decoder Decoder = Encoding.UTF8.GetDecoder();
		// les données reçues après la fin du dernier message lu (début du message suivant)
		private string PendingData = "";
		private bool Connected;
		private bool Associated;
		private bool Handshaked;
		private bool ConnectInProgress;
		private bool HandshakeInProgress;
		private bool DisconnectInProgress;
		private bool SendPingInProgress;
		private DateTime? PingTimeoutAt;
		private string Uuid;
		private string TokenId;
		private string TokenSecret;

		public GatewayClient(Core.Watchdog watchdog, Gateway gateway, string host, int port)
		{
			Watchdog = watchdog;
			Gateway = gateway;
			Host = host;
			Port = port;
			Writer = new GatewayClientWriter(watchdog);

			// Process pour vérifier en boucle si il y a des requêtes en attentes
			QueryProcess = new LoopProcess(watchdog, QueryProcessLoop, "QueryLoop");

			// Process qui va gérer la connexion, les requêtes et les réponses
			MainProcess = new LoopProcess(watchdog, MainProcessLoop, "MainLoop");

			// Process pour gérer l'handshake 
			HandshakeProcess = new LoopProcess(watchdog, HandshakeProcessLoop, "HandshakeLoop");

			// Process pour vérifier les requêtes en timeout
			CheckProcess = new LoopProcess(watchdog, CheckInProgressQueriesProcessLoop, "CheckInProgressQueriesLoop", TimeSpan.FromMinutes(1));

			PingProcess = new LoopProcess(watchdog, PingProcessLoop, "gateway.client.ping", TimeSpan.FromMinutes(1));

			ConnectProcedure = new TimeProcedure(18, 10, 300, 100);

			HandshakeProcedure = new TimeProcedure(18, 10, 300, 500);
		}

		public void Start()
		{
			MainProcess.Start();
			QueryProcess.Start();
			CheckProcess.Start();
			PingProcess.Start();
			Writer.Start();
		}

		public void Stop()
		{
			// Ajout de la query stop
			SendStopQuery();
			MainProcess.Stop(false);
			QueryProcess.Stop(false);
			CheckProcess.Stop(false);
			PingProcess.Stop(false);
			Queries.Enqueue(null);
			// Déconnexion
			Disconnect();
			Writer.Stop();
		}

		private void SendStopQuery()
		{
			GatewayQuery query = new GatewayQuery("client.stop");
			SendQuery(query);
		}

		public void SendQuery(GatewayQuery query)
		{
			// Interlocked keeps ids unique across threads. Responses are matched back to queries
			// by this id ("rid").
			query.SetId(Interlocked.Increment(ref CurrentQueryId));
			Queries.Enqueue(query);
		}

		private void LaunchConnection()
		{
			if (ConnectInProgress)
				// ce cas ne devrait pas arriver
				throw new Exception("Connexion déjà en cours");

			ConnectInProgress = true;
			// When CanTry refuses, the one-second sleep stops MainProcessLoop from spinning.
			if (ConnectProcedure.CanTry())
			{
				Watchdog.LogInfo("Tentative de connexion");
				Connect();
				if (Connected)
					ConnectProcedure.Complete();
				ConnectInProgress = false;
			}
			else
			{
				// nombre de tentatives de connexion trop importantes
				// maintenant on apprend a faire une pause
				Thread.Sleep(1000);
				ConnectInProgress = false;
			}
		}
		private void LaunchHandshake()
		{
			// Called both after connecting and from Association, so whichever of the two happens
			// last starts the handshake.
			if (Handshaked)
			{
				Watchdog.LogInfo("Handshake déjà effectuée");
				return;
			}

			if (!Connected)
			{
				Watchdog.LogInfo("La connexion n'est pas établie");
				return;
			}

			if (!Associated)
			{
				Watchdog.LogInfo("L'association avec le serveur n'est pas effectuée");
				return;
			}

			if (HandshakeInProgress)
			{
				Watchdog.LogCritical("Handshake déjà en cours");
				return;
			}

			HandshakeInProgress = true;
			HandshakeProcess.Start();
		}

		private void MainProcessLoop()
		{
			if (!Connected)
			{
				LaunchConnection();
				if (Connected)
					// lancement de l'handshake
					LaunchHandshake();
				return;
			}

			// Lecture sur le flux
			string message = ReadOnStream(Stream);

			// Lecture arrêtée par une exception
			if (message == null)
				return;

			DateTime recvAt = DateTime.Now;
			RecvDatas(recvAt, message);
		}

		private void QueryProcessLoop()
		{
			GatewayQuery query = Queries.Dequeue();
			if (query == null)
				return;
			ExecuteQuery(query);
		}
		private void HandshakeProcessLoop()
		{
			// Each pass sends a new authentication query. The loop ends on success or on
			// Disconnect.
			if (HandshakeProcedure.CanTry())
				Handshake();
		}

		private void SendPing()
		{
			// ici on a besoin de faire une requête handshake requise
			if (!Handshaked)
				return;
			// test si un ping est en cours
			if (SendPingInProgress)
			{
				Watchdog.LogError("Ping déjà en cours.");
				return;
			}

			SendPingInProgress = true;
			GatewayQuery query = new GatewayQuery("ping", response =>
			{
				PingTimeoutAt = DateTime.Now.Add(TimeSpan.FromMinutes(2));
				SendPingInProgress = false;
			}, error =>
			{
				SendPingInProgress = false;
			});
			SendQuery(query);
		}

		private void PingProcessLoop()
		{
			SendPing();
		}

		private void Handshake(Action successCallback = null, Action errorCallback = null)
		{
			GatewayQuery query = new GatewayQuery("authentication", response =>
			{
				// si pas de token c'est que ça n'a pas marché
				if (!response.Has("token"))
				{
					errorCallback?.Invoke();
					Disconnect();
					return;
				}

				string token = response.Get("token").ToString();
				// on définit le token au writer
				Handshaked = true;
				Writer.SetToken(token);
				Watchdog.LogDebug("Token défini");
				// on peut stopper le process qui envoie des handshakes
				HandshakeProcess.Stop(false);
				// on peut arrêter le procédure
				HandshakeProcedure.Stop();
				// on set que la passerelle est dispo
				Gateway.SetConnectionStatus("authenticated");
				// prévenir la passerelle que l'handshake a été effectué
				Gateway.Handshake(response);
				// sortie de l'état handshake
				HandshakeInProgress = false;
				// envoi d'une requête ping
				SendPing();
				// appel de la fonction de succès
				successCallback?.Invoke();

			}, error =>
			{
				Watchdog.LogError("Erreur de réponse => " + error.Reason);
				Disconnect();
				errorCallback?.Invoke();
			});

			query.AddData("uuid", Uuid);
			query.AddData("tokenId", TokenId);
			query.AddData("tokenSecret", TokenSecret);
			query.AddData("OS_label", Environment.OSVersion.ToString());

			// Lets the authentication query pass the handshake check in ExecuteQuery.
			query.HandshakeRequired = false;
			SendQuery(query);
		}

		public bool ValidateCertificateCallback(object sender, X509Certificate cert, X509Chain
		chain, SslPolicyErrors errors)
		{
			// Only certificates with no SSL policy errors are accepted, including a name matching
			// Host.
			return errors == SslPolicyErrors.None;
		}

		private void Connect()
		{
			Watchdog.LogDebug("Connexion en cours ...");
			try
			{
				// on initie la connexion
				TcpClient client = new TcpClient(Host, Port);
				TcpClient = client;
				NetworkStream clientStream = client.GetStream();
				SslStream sslStream = new SslStream(clientStream, false, new RemoteCertificateValidationCallback(ValidateCertificateCallback));
				Stream = sslStream;
				var handle = sslStream.BeginAuthenticateAsClient(Host, null, null);
				// The TLS handshake is bounded to one minute; a timeout falls into the general
				// catch and disconnects.
				if (!handle.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(1), true))
				{
					throw new Exception("Connect timeout");
				}

				Writer.Connect(sslStream);
				// on défini le delais d'attente en lecture
				Stream.ReadTimeout = (int)TimeSpan.FromMinutes(20).TotalMilliseconds;
				Watchdog.LogInfo("Connecté");
				// Connected is set before EndAuthenticateAsClient, which rethrows any
				// authentication failure into the catch below, so Disconnect resets it.
				Connected = true;
				Gateway.SetConnectionStatus("connected");
				sslStream.EndAuthenticateAsClient(handle);
				handle.AsyncWaitHandle.Close();
			}
			catch (SocketException e)
			{
				Watchdog.LogInfo("Serveur non disponible (problème réseau)");
				Disconnect();
				return;
			}
			catch (Exception e)
			{
				Watchdog.LogInfo("La passerelle ne peut se connecter");
				Watchdog.LogError(e);
				Disconnect();
				return;
			}
		}

		public void Disconnect(string status = "disconnected")
		{
			// Disconnect is reached from read errors, timeouts and query callbacks, and those
			// callbacks may call it again while it runs.
			if (DisconnectInProgress)
			{
				Watchdog.LogInfo("Déconnexion déjà en cours ...");
				return;
			}

			Watchdog.LogDebug("Déconnexion en cours ...");
			DisconnectInProgress = true;
			// process
			Connected = false;
			ConnectInProgress = false;
			// Leftover data from the old connection must not be prefixed to the next stream.
			PendingData = "";
			Writer.Disconnect();
			// hello
			Handshaked = false;
			HandshakeInProgress = false;
			// ping
			SendPingInProgress = false;

			HandshakeProcess.Stop(false);

			// on prévient la passerelle
			Gateway.SetConnectionStatus(status);

			if (Stream != null)
			{
				Stream.Dispose();
				Stream.Close();
				Stream = null;
			}
			if (TcpClient != null)
			{
				TcpClient.Client.Close();
				TcpClient.Close();
				TcpClient = null;
			}
			GatewayQuery[] queries;
			// Pending queries are copied and cleared under the lock. Their callbacks run outside
			// it, so callbacks that send or disconnect do not touch the list while it is locked.
			lock (InProgressQueries)
			{
				queries = InProgressQueries.ToArray();
				InProgressQueries.Clear();
			}
			foreach (GatewayQuery query in queries)
			{
				// on evoi une erreur par défaut
				ErrorResponse error = new ErrorResponse("disconnected");
				query.ErrorCallback(error);
			}
			DisconnectInProgress = false;
			Watchdog.LogDebug("Déconnecté");
		}

		private string ReadOnStream(SslStream stream)
		{
			byte[] buffer = new byte[READ_LENGTH];
			int bytes = -1;
			bool disconnected = false;
			// pour assurer un bon recup des datas
			// il se peut que la passerelle coupe la connexion durant
			// l'envoi des données (ralenti/timeout)
			StringBuilder messageData = new StringBuilder(PendingData);
			PendingData = "";
			do
			{
				// on vérifie si dans les données que l'on a en mémoire
				// contient le signe de fin de message
				int EODIndex = messageData.ToString().IndexOf("##EOD##");
				if (EODIndex != -1)
				{
					PendingData = messageData.ToString().Substring(EODIndex + "##EOD##".Length);
					return messageData.ToString().Substring(0, EODIndex);
				}

				// début de la lecture sur le flux 
				try
				{
					var handle = stream.BeginRead(buffer, 0, READ_LENGTH, null, null);
					if (!handle.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(20), true))
						throw new Exception("Read timeout");
					bytes = stream.EndRead(handle);
					handle.AsyncWaitHandle.Close();
					// Zero bytes means the peer closed the connection, so it is handled as a read
					// error.
					if (bytes == 0)
						// on récupère rien ... pourtant la connexion est toujours active...
						throw new Exception("Pas de bytes à la lecture");
				}
				catch (ThreadInterruptedException e)
				{
					// le thread a été arrêté volontairement (via un eventloop)
					disconnected = true;
					break;
				}
				catch (Exception e)
				{
					Watchdog.LogInfo("Une erreur est survenue " + e.Message);
					disconnected = true;
					break;
				}

				// on converti les bytes en caractères
				char[] chars = new char[Decoder.GetCharCount(buffer, 0, bytes)];
				Decoder.GetChars(buffer, 0, bytes, chars, 0);
				// on ajoute les caractères au buffer principal
				messageData.Append(chars);
			}
			while (bytes != 0);
			if (disconnected)
			{
				// déconnexion inopinée par le serveur
				Watchdog.LogInfo("Déconnexion de la passerelle du serveur");
				// Losing the connection while the status is still "connected" (never
				// authenticated) is reported as login_failed.
				string connectionStatus = Gateway.ConnectionStatus == "connected" ? "login_failed" : "disconnected";
				Disconnect(connectionStatus);
				return null;
			}
			return null;
		}

		private void RecvDatas(DateTime recvAt, string rawEncodedData)
		{
			// on va vérifier si on a toutes les données de la socket
			// pour ça on regarde si les data RAW contiennent de valeur VALUE##EOD##

			Dictionary<string, object> decodedData;
			string type;

			try
			{
				Match match = MatchRecvDataRegex.Match(rawEncodedData);
				if (!match.Success)
					throw new Exception("Les données ne sont pas formattées correctement");
				int length = int.Parse(match.Groups[1].ToString());
				string buffer = match.Groups[2].ToString();
				// A malformed or wrong-length message is logged and dropped; the connection stays
				// open.
				if (length != buffer.Length)
					throw new Exception(string.Format("Les données ne sont pas de la bonne longueur (attendu: {0},renseigné: {1} ", length, buffer.Length));


				// décodage JSON
				Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings()
				{
					DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Local
				};
				decodedData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(buffer, settings);
				if (decodedData == null)
					throw new Exception();
			}
			catch (Exception e)
			{
				Watchdog.LogCritical(string.Format("Problème de décodage JSON(datas {0}, error: {1})", rawEncodedData, e));
				return;
			}
			if (!decodedData.ContainsKey("type") || !decodedData.ContainsKey("rid"))
				return;
			// Json.NET stores JSON integers as long in an object dictionary, hence this cast.
			long queryId = (long)decodedData["rid"];

			// appel du callback de la réponse si c'est une reponse
			type = decodedData["type"].ToString();
			if (type == "response")
			{
				// on recupère les données qui permettront d'appeler les callbacks
				Response response = new Response(recvAt, decodedData);
				// on cherche les données si elles correspondent à une requête en cours
				GatewayQuery query;
				lock (InProgressQueries)
				{
					// A response arriving after a timeout or disconnect finds no query and is
					// dropped.
					query = InProgressQueries.Find(_query => _query.Id == queryId);
					// on supprime la requête de la liste
					InProgressQueries.Remove(query);
				}

				if (query == null)
					// on aurait pu logger le fait qu'il est en retard mais ça n'a pas de sens de le faire ici.
					return;

				// on invoke le callback de la réponse
				Action<Response> callback = query.ResponseCallback;
				// appel du callback de la réponse dans un nouveau thread au cas ou
				Thread thread = new Thread((() => Watchdog.Wrap(() => { callback(response); })));
				thread.Start();
			}
			// si c'est une query 
			else if (type == "query" && decodedData.ContainsKey("action"))
			{
				// A server-initiated query is answered with the same rid and type "response",
				// written through Writer.
				ServerQuery query = new ServerQuery(Watchdog, Writer, decodedData["action"].ToString(), decodedData);
				query.AddHeader("rid", queryId);
				query.AddHeader("type", "response");
				Gateway.RecvServerQuery(query);
				query.Execute();
			}
		}
		public void ExecuteQuery(GatewayQuery query)
		{
			if (!Connected)
			{
				Watchdog.LogInfo("Déconnecté lors de la requête");
				ErrorResponse response = new ErrorResponse("disconnected");
				query.ErrorCallback(response);
				return;
			}

			if (query.HandshakeRequired && !Handshaked)
			{
				Watchdog.LogInfo("Association non effectué lors de la requête");
				ErrorResponse response = new ErrorResponse("handshakeRequired");
				query.ErrorCallback(response);
				return;
			}

			// si il n'y a pas d'erreur on ajoute la query dans la liste des requêtes en cours
			query.AddHeaderData("rid", query.Id);
			query.AddHeaderData("type", "query");
			query.AddHeaderData("version", "3.3.4");
			query.AddHeaderData("action", query.Action);
			query.AddHeaderData("time", DateTime.Now);
			// The query is registered before writing so a fast response finds it and the timeout
			// check covers it.
			lock (InProgressQueries)
				InProgressQueries.Add(query);
			// on écrit :)
			WriteQuery(query);
		}

		public void WriteQuery(GatewayQuery query)
		{
			// CheckInProgressQueriesProcessLoop skips queries without SendAt.
			query.SendAt = DateTime.Now;
			// écriture sur le flux de données
			Writer.Write(query.Data, query.ErrorCallback);
		}

		/// <summary>
		/// Runs every minute. Any query unanswered for more than a minute resets the whole
		/// connection, which fails every other pending query. A stuck query is therefore caught 1
		/// to 2 minutes after sending.
		/// </summary>
		private void CheckInProgressQueriesProcessLoop()
		{
			bool reset = false;
			DateTime now = DateTime.Now;
			TimeSpan timeout = TimeSpan.FromMinutes(1);
			GatewayQuery[] queries;
			lock (InProgressQueries)
				queries = InProgressQueries.ToArray();
			foreach (GatewayQuery query in queries)
			{
				if (query == null)
					continue;
				// on passe aux prochaines si il n'y a pas de date d'envois
				if (!query.SendAt.HasValue)
					continue;

				if (now.Subtract(query.SendAt.Value) > timeout)
				{
					Watchdog.LogCritical("Requête \"" + query.Action + "\" en timeout");
					reset = true;
					break;
				}
			}
			if (reset)
				// on reset la connexion 
				Disconnect();
		}

		/// <summary>
		/// The handshake starts now if already connected, otherwise after the next successful
		/// connection.
		/// </summary>
		public void Association(string uuid, string tokenId, string tokenSecret)
		{
			Uuid = uuid;
			TokenId = tokenId;
			TokenSecret = tokenSecret;
			Associated = true;
			LaunchHandshake();
		}
	}
}
