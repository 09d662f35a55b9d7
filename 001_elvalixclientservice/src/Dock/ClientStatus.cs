/*
 * Status strings and EventArgs types for client events: a status change carries a status string,
 * an authentication event carries the server response, and a disconnect event carries nothing.
 */
using daldenia.Dock.Request;
using System;

namespace daldenia.Dock {
    public class ClientStatus {
        public const string Disconnected = "disconnected";
        public const string Connected = "connected";
        public const string Authenticated = "authenticated";
        public const string AuthenticateFailed = "authenticateFailed";
    }

    public class StatusChangeEventArgs : EventArgs {
        public string Status { get; private set; }

        public StatusChangeEventArgs(string status) {
            this.Status = status;
        }
    }

    public class AuthenticationEventArgs : EventArgs {
        public ServerResponse Response { get; private set; }

        public AuthenticationEventArgs(ServerResponse response) {
            this.Response = response;
        }
    }

    public class DisconnectEventArgs : EventArgs {
        public DisconnectEventArgs() {
        }
    }
}
