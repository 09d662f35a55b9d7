/*
 * Outgoing query that names an action, with optional callbacks for the server's reply and for
 * errors. Each callback sets its own flag on the first call and returns early on later calls; the
 * two flags are separate, so one query can get both a response and an error.
 * AuthenticationRequired defaults to true, and SetId sets the id after construction.
 */
using System;

namespace daldenia.Dock.Request {
    public class ClientQuery : SendRequest {
        public string Action { get; private set; }
        public bool AuthenticationRequired = true;
        private Action<ServerResponse> _ResponseCallback;
        private Action<ErrorResponse> _ErrorCallback;
        private bool ResponseCallbackCalled;
        private bool ErrorCallbackCalled;

        public ClientQuery(string action, Action<ServerResponse> responseCallback = null, Action<ErrorResponse> errorCallback = null) : base() {
            Action = action;
            this._ResponseCallback = responseCallback;
            this._ErrorCallback = errorCallback;
        }

        public void ErrorCallback(ErrorResponse response) {
            if (ErrorCallbackCalled) {
                return;
            }
            ErrorCallbackCalled = true;
            if (this._ErrorCallback != null) {
                _ErrorCallback.Invoke(response);
            }
        }

        public void ResponseCallback(ServerResponse response) {
            if (ResponseCallbackCalled) {
                return;
            }
            ResponseCallbackCalled = true;
            if (this._ResponseCallback != null) {
                this._ResponseCallback(response);
            }
        }

        public void SetId(long id) {
            Id = id;
        }
    }
}
