/*
 * Base for controllers that register actions on a Client through Config and reach it afterwards
 * through SetClient.
 */
using Newtonsoft.Json.Linq;
using daldenia.Core.Time;
using daldenia.Dock.Request;

namespace daldenia.Dock {
    public abstract class ClientController {
        protected Client Client;

        public abstract void Config(Client client);
        public void SetClient(Client client) {
            this.Client = client;
        }
    }
}
