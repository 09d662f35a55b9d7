/*
 * Forwards start, stop and outgoing queries to the GatewayClient set by SetClient, turns the
 * client's status and handshake reports into events, and dispatches queries sent by the server to
 * handlers registered by action name.
 */
using daldenia.Core;
using System;
using System.Collections.Generic;

namespace daldenia.Gateway
{
	public class Gateway
	{
		public const int TIMEOUT_QUERY = 1;
		public const int TIMEOUT_CONNECT = 1;
		public const int TIMEOUT_READ = 20;
		public const int TIMEOUT_WRITE = 1;
		public const int DELAY_CHECK_QUERY = 1;
		public const int DELAY_SEND_PING = 1;
		public const int TIMEOUT_PING = 2;

		public const string STATUS_DISCONNECT = "disconnected";
		public const string STATUS_CONNECT = "connected";
		public const string STATUS_AUTHENTICATED = "authenticated";
		public const string STATUS_LOGIN_FAILED = "login_failed";

		public string ConnectionStatus { get; private set; } = STATUS_DISCONNECT;

		public bool Ready { get; private set; }

		private Core.Watchdog Watchdog;

		private List<ServerController> Controllers = new List<ServerController>();

		private Dictionary<string, ServerQueryActionHandler> QueryActions = new Dictionary<string, ServerQueryActionHandler>();

		/// <summary>
		/// Null until SetClient is called; Start, Stop, SendQuery and AssociationWrapper all
		/// dereference it.
		/// </summary>
		private GatewayClient Client;

		public event ConnectionStatusChangeEventHandler OnConnectionStatusChange;

		public event DisconnectEventHandler OnDisconnect;

		public event HandshakeEventHandler OnHandshake;

		public Gateway(Core.Watchdog watchdog)
		{
			Watchdog = watchdog;
		}

		public void Start()
		{
			Watchdog.LogDebug("Démarrage de la passerelle en cours ...");
			Client.Start();
			Watchdog.LogDebug("Démarrage de la passerelle effectué");
		}

		public void Stop()
		{
			Watchdog.LogDebug("Arrêt de la passerelle en cours ...");
			Client.Stop();
			Watchdog.LogDebug("Arrêt de la passerelle effectué");
		}

		public void SetClient(GatewayClient client)
		{
			Client = client;
		}

		public void SendQuery(GatewayQuery query)
		{
			Client.SendQuery(query);
		}

		/// <summary>
		/// The debug line is written only on a real change, but OnConnectionStatusChange fires on
		/// every call. Ready is true only for "authenticated", and OnDisconnect follows only for
		/// "disconnected", not for "login_failed".
		/// </summary>
		public void SetConnectionStatus(string status)
		{
			if (ConnectionStatus != status)
				Watchdog.LogDebug("Modification du statut (" + ConnectionStatus + " -> " + status + ")");

			ConnectionStatus = status;
			Ready = status == STATUS_AUTHENTICATED;

			// Ajout de la récupération de disconnect
			Watchdog.WrapEvent(OnConnectionStatusChange, this, new ConnectionStatusChangeEventArgs(status));
			// Déclenchement de l'evenement OnDisconnect
			if (status == STATUS_DISCONNECT)
				Watchdog.WrapEvent(OnDisconnect, this, new DisconnectEventArgs());
		}

		public void Handshake(Response handshakeResponse)
		{
			Watchdog.WrapEvent(OnHandshake, this, new HandshakeEventArgs(handshakeResponse));
		}

		/// <summary>
		/// Has the shape of a handler for the association event: failed associations are ignored,
		/// and successful ones pass the uuid and tokens to the client.
		/// </summary>
		public void AssociationWrapper(object sender, AssociationEventArgs association)
		{
			Watchdog.Wrap(() =>
			{
				if (!association.Success)
					return;
				Client.Association(association.Uuid, association.TokenId, association.TokenSecret);
			});
		}

		/// <summary>
		/// The controller receives this gateway through Config before it is added to the list.
		/// </summary>
		public void AddController(ServerController controller)
		{
			controller.Config(this);
			Controllers.Add(controller);
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate action name, so each action has exactly one
		/// handler.
		/// </summary>
		public void AddQueryAction(string action, ServerQueryActionHandler actionMethod)
		{
			QueryActions.Add(action, actionMethod);
		}

		/// <summary>
		/// Matching is an exact string compare against ServerQuery.Action, which is lowercased, so
		/// a handler registered under a name with capitals is never reached. An unknown action does
		/// nothing here.
		/// </summary>
		public void RecvServerQuery(ServerQuery query)
		{
			Watchdog.LogDebug("Appel requête " + query.Action);
			foreach (string action in QueryActions.Keys)
			{
				if (action != query.Action)
					continue;

				// execution de la méthode
				Watchdog.LogDebug("Requête en cours " + query.Action);
				try
				{
					// The handler gets the whole decoded message plus the query, and Execute then
					// writes the reply unless the handler called Async. A thrown exception becomes
					// a failed reply through ErrorCallback.
					QueryActions[query.Action](query.Datas, query);
					query.Execute();
					return;
				}
				catch (Exception e)
				{
					query.ErrorCallback(e);
					return;
				}

			}
		}
	}

	public class ConnectionStatusChangeEventArgs : EventArgs
	{
		public string Status { get; private set; }

		public ConnectionStatusChangeEventArgs(string status)
		{
			Status = status;
		}
	}

	public class DisconnectEventArgs : EventArgs
	{
	}

	public class HandshakeEventArgs : EventArgs
	{
		public Response Response { get; private set; }

		public HandshakeEventArgs(Response response)
		{
			Response = response;
		}

	}

}
