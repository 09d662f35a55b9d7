/*
 * Holds the message shapes of the gateway protocol. GatewayQuery is an outgoing request: header
 * values go straight into Data, payload values go into PayloadData, which is nested under
 * "payload", and each of its two callbacks fires at most once. ServerQuery wraps a request
 * received from the server; a handler reads its payload and fills a reply, and Execute,
 * AsyncDoneCallback or ErrorCallback sends that reply a single time through the writer.
 */
using Newtonsoft.Json.Linq;
using daldenia.Gateway.Client;
using System;
using System.Collections.Generic;

namespace daldenia.Gateway
{
	public class BaseGatewayQuery
	{
		// types
		public const string TYPE_RESPONSE = "response";
		public const string TYPE_QUERY = "query";

		// commun
		public const string KEY_QUERY_ID = "_query_id";
		public const string KEY_TYPE = "type";
		public const string KEY_VERSION = "version";
		public const string KEY_ACTION = "action";

		// query
		public const string KEY_LEGACY_TOKEN_ID = "token_id";
		public const string KEY_LEGACY_TOKEN_SECRET = "token_secret";

		// response
		public const string KEY_SUCCESS = "success";
		public const string KEY_AT = "at";

		// statistiques
		public const string KEY_TIME = "time";

		public const string ACTION_HANDSHAKE = "handshake";

		public const string END_OF_DATAS = "##EOD##";

		public const string LEGACY_END_OF_DATAS = "\n\n" + END_OF_DATAS;
	}
	public class GatewayQuery : BaseGatewayQuery
	{
		public string Action { get; private set; }
		public long Id { get; private set; }
		public Dictionary<string, object> Data { get; private set; } = new Dictionary<string, object>();

		/// <summary>
		/// Defaults to true; only queries that turn it off may be sent before the handshake
		/// completes.
		/// </summary>
		public bool HandshakeRequired = true;

		public Dictionary<string, object> PayloadData { get; private set; } = new Dictionary<string, object>();

		public DateTime? SendAt;
		public DateTime? RecvAt;

		private Action<Response> _ResponseCallback;
		private Action<ErrorResponse> _ErrorCallback;

		private bool ResponseCallbackCalled;
		private bool ErrorCallbackCalled;

		public GatewayQuery(string action, Action<Response> responseCallback = null, Action<ErrorResponse> errorCallback = null)
		{
			Action = action;
			_ResponseCallback = responseCallback;
			_ErrorCallback = errorCallback;
		}

		public void AddHeaderData(string key, object value)
		{
			this.Data[key] = value;
		}

		/// <summary>
		/// The first call links PayloadData itself into Data, so later additions show up without
		/// relinking; a "payload" header set earlier is left in place.
		/// </summary>
		public void AddData(string key, object value)
		{
			this.PayloadData[key] = value;
			if (!this.Data.ContainsKey("payload"))
				this.Data["payload"] = this.PayloadData;
		}

		/// <summary>
		/// Guarded by its own flag, so a query failed both by a disconnect and by the writer
		/// reports only the first error.
		/// </summary>
		public void ErrorCallback(ErrorResponse response)
		{
			if (ErrorCallbackCalled)
				return;
			ErrorCallbackCalled = true;
			_ErrorCallback?.Invoke(response);
		}

		public void ResponseCallback(Response response)
		{
			if (ResponseCallbackCalled)
				return;
			ResponseCallbackCalled = true;
			_ResponseCallback?.Invoke(response);
		}

		public void SetId(long id)
		{
			Id = id;
		}
	}

	public class ServerQuery : BaseGatewayQuery
	{
		private Core.Watchdog Watchdog;
		private AbstractClientWriter Writer;
		public string Action { get; private set; }

		public bool Executed { get; private set; }
		public bool Success { get; private set; }

		public Dictionary<string, object> Datas { get; private set; } = new Dictionary<string, object>();
		public Dictionary<string, object> Payload { get; private set; } = new Dictionary<string, object>();

		public Dictionary<string, object> ResponseDatas { get; private set; } = new Dictionary<string, object>();
		public Dictionary<string, object> ResponsePayload { get; private set; } = new Dictionary<string, object>();

		private bool IsAsync;

		public ServerQuery(Core.Watchdog watchdog, AbstractClientWriter writer, string action, Dictionary<string, object> datas)
		{
			Watchdog = watchdog;
			Writer = writer;
			// Lowercased here, and handlers are looked up by this form.
			Action = action.ToLower();
			Datas = datas;
			// Nested JSON objects come out of Newtonsoft's deserialization as JObject, so the
			// payload is converted to a dictionary for Has and Get.
			if (Datas.ContainsKey("payload"))
				Payload = ((JObject)Datas["payload"]).ToObject<Dictionary<string, object>>();
		}

		/// <summary>
		/// After this call Execute does nothing; the reply goes out only when AsyncDoneCallback or
		/// ErrorCallback is called.
		/// </summary>
		public void Async()
		{
			this.IsAsync = true;
		}

		public bool HasHeader(string key)
		{
			return Datas.ContainsKey(key);
		}
		public object GetHeader(string key)
		{
			if (HasHeader(key))
				return Datas[key];
			return null;
		}

		public bool Has(string key)
		{
			return Payload.ContainsKey(key);
		}
		public object Get(string key)
		{
			if (Has(key))
				return Payload[key];
			return null;
		}

		public void Add(string key, object value)
		{
			ResponsePayload[key] = value;
		}

		public void AddHeader(string key, object value)
		{
			ResponseDatas[key] = value;
		}

		/// <summary>
		/// Action, success and payload are set last, overwriting any header of those names added
		/// through AddHeader.
		/// </summary>
		private void Write()
		{
			ResponseDatas[KEY_ACTION] = Action;
			ResponseDatas[KEY_SUCCESS] = Success;
			ResponseDatas["payload"] = ResponsePayload;
			Writer.Write(ResponseDatas, null);
			Executed = true;
		}
		private void Dispose()
		{
			Watchdog = null;
			Writer = null;
		}

		/// <summary>
		/// Write sets Executed, so once a reply has been sent every later call returns here and
		/// never touches the cleared Writer.
		/// </summary>
		private void Process()
		{
			if (Executed)
				return;
			Write();
			Dispose();
		}

		public void Execute()
		{
			if (IsAsync)
				return;
			Process();
		}

		/// <summary>
		/// Success starts false, so a synchronous handler that never calls Done replies with
		/// success false.
		/// </summary>
		public void Done(bool success = true)
		{
			this.Success = success;
		}

		public void AsyncDoneCallback(bool success = true)
		{
			Done(success);
			Process();
		}

		public void ErrorCallback()
		{
			ErrorCallback(new Exception(string.Format("Une erreur est survenue durant la requête {0}", Action)));
		}

		public void ErrorCallback(Exception e)
		{
			Success = false;
			// Watchdog est libéré une fois la réponse écrite
			Watchdog?.LogError(e);
			Process();
		}
	}
}
