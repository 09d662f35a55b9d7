/*
 * Runs the one-time association of this computer with the server: Associate checks local state and
 * splits the key, AssociateToServer sends an "association" query through the dock client, and the
 * reply ends in Association or AssociationError. Callers learn either outcome only through
 * OnAssociation, which is raised via the watchdog.
 */
using daldenia.Config;
using daldenia.Core;
using daldenia.Database;
using daldenia.Dock.Request;
using daldenia.Equipment;
using System;
using System.Text.RegularExpressions;

namespace daldenia.Dock
{
	public class ClientControl
	{
		public bool Associated { get; private set; }

		private Core.Watchdog Watchdog;

		private EquipmentStorage EquipmentStorage;

		private Dock.Client DockClient;

		private Database.Database Database;

		private Config.Config Config;

		public event AssociationEventHandler OnAssociation;

		public ClientControl(Core.Watchdog watchdog, EquipmentStorage equipmentStorage, Dock.Client dockClient, Database.Database database, Config.Config config)
		{
			Watchdog = watchdog;
			EquipmentStorage = equipmentStorage;
			DockClient = dockClient;
			Database = database;
			Config = config;
		}

		private void AssociationError(string error)
		{
			AssociationEventArgs args = new AssociationEventArgs(error);
			Watchdog.WrapEvent(OnAssociation, this, args);
		}

		private void AssociateToServer(string uuid, string clusterTokenId, string clusterTokenSecret)
		{
			// A reply missing tokenId or tokenSecret counts as a failure even when Success is
			// true; a reason of "unknownCluster" maps to "serverUnknownGroup", any other reason to
			// "serverUnknownError", and no reason to "responseQueryError".
			ClientQuery query = new ClientQuery("association", response =>
			{
				// vérification de la réponse
				if (!response.Success || !response.Has("tokenId") || !response.Has("tokenSecret"))
				{
					string error;
					if (response.Has("reason"))
					{
						string reason = response.Get("reason").ToString();
						if (reason == "unknownCluster")
							error = "serverUnknownGroup";
						else
							error = "serverUnknownError";
					}
					else
						error = "responseQueryError";
					AssociationError(error);
					return;
				}
				String tokenId = response.Get("tokenId").ToString();
				String tokenSecret = response.Get("tokenSecret").ToString();
				Association(uuid, tokenId, tokenSecret);
			}, errorResponse =>
			{
				string error;
				if (errorResponse.Reason == ResponseError.Disconnected)
					error = "clientDisconnected";
				else if (errorResponse.Reason == "unexpectedDisconnect")
					error = "unexpectedDisconnect";
				else
					error = "responseQueryError";
				AssociationError(error);
			});

			query.AddData("uuid", uuid);
			query.AddData("label", EquipmentStorage.Computer.Label);
			query.AddData("clusterTokenId", clusterTokenId);
			query.AddData("clusterTokenSecret", clusterTokenSecret);
			// The query goes out with AuthenticationRequired off, and its only credentials are the
			// cluster token pair in the payload.
			query.AuthenticationRequired = false;

			// envoi de la requête
			DockClient.SendQuery(query);
		}
		/// <summary>
		/// The checks run in a fixed order and only the first failure is reported:
		/// alreadyAssociated, databaseNotReady, invalidKeyFormat, equipmentNotInit.
		/// </summary>
		public void Associate(string key, string uuid)
		{
			if (Associated)
			{
				AssociationError("alreadyAssociated");
				return;
			}

			if (!Database.Ready)
			{
				AssociationError("databaseNotReady");
				return;
			}

			// The first group is greedy, so the split falls at the last colon: "a:b:c" gives "a:b"
			// and "c". A key with no colon, or with nothing before or after it, fails.
			Regex regex = new Regex("(.+):(.+)", RegexOptions.IgnoreCase);
			Match match = regex.Match(key);
			if (!match.Success)
			{
				AssociationError("invalidKeyFormat");
				return;
			}

			if (!EquipmentStorage.Initialized || EquipmentStorage.Computer == null)
			{
				AssociationError("equipmentNotInit");
				return;
			}
            // A null or empty uuid is replaced by a fresh Guid, so an identity is generated when
            // none is supplied.
            if (uuid == null || uuid.Length == 0)
            {
                uuid = Guid.NewGuid().ToString();
            }
			string clusterId = match.Groups[1].ToString();
			string clusterTokenSecret = match.Groups[2].ToString();
			AssociateToServer(uuid.Trim(), clusterId, clusterTokenSecret);
		}

		/// <summary>
		/// This method is public and unguarded, so a direct call also marks the client associated;
		/// OnAssociation handlers run before Associated becomes true.
		/// </summary>
		public void Association(string uuid, string tokenId, string tokenSecret)
		{
			AssociationEventArgs args = new AssociationEventArgs(uuid, tokenId, tokenSecret);
			Watchdog.WrapEvent(OnAssociation, this, args);
			Associated = true;
		}
	}

	/// <summary>
	/// Success decides which members are set: the three-argument constructor fills Uuid, TokenId
	/// and TokenSecret, and the error constructor fills only Error.
	/// </summary>
	public class AssociationEventArgs : EventArgs
	{
		public bool Success { get; private set; }
		public string Error;

		// success / not unknown
		public string Uuid { get; private set; }
		public string TokenId { get; private set; }
		public string TokenSecret { get; private set; }

		public AssociationEventArgs(string uuid, string tokenId, string tokenSecret)
		{
			Success = true;
			Uuid = uuid;
			TokenId = tokenId;
			TokenSecret = tokenSecret;
		}
		public AssociationEventArgs(string error)
		{
			Success = false;
			Error = error;
		}
	}
}
