/*
 * Handles the server's "client.version.update" query: it builds the requested version, starts the
 * update through Updater, and answers the query, attaching the exception if launching fails. A
 * query without a version gets no response.
 */
using Newtonsoft.Json.Linq;
using daldenia.Core;
using daldenia.Dock.Request;
using daldenia.Update;
using System;

namespace daldenia.Dock.Controller {
    class UpdateController : ClientController {
        private Watchdog Watchdog;
        private Updater Updater;

        public UpdateController(Watchdog watchdog, Updater updater) {
            this.Watchdog = watchdog;
            this.Updater = updater;
        }

        protected void UpdateVersionAction(ServerQuery query, ClientResponse response) {
            if (!query.Has("version")) {
                return;
            }
            // Built outside the try, so an exception here is not sent back in the response. Client
            // below is the field set by SetClient, not the parameter of Config.
            Version version = new Version(query.Get("version"));
            try {
                Updater.LaunchUpdate(version);
                Client.SendResponse(response);
            } catch (Exception e) {
                Client.SendResponse(response, e);
            }
        }

        public override void Config(Client client) {
            client.AddQueryAction("client.version.update", UpdateVersionAction);
        }
    }
}
