/*
 * Sends a "ping" query through the Client every thirty seconds on a watchdog-managed loop, and
 * skips a round while the client is not authenticated. Successful replies are ignored. Each error
 * reply is counted in the client's statistics, which disconnect the client once more than ten have
 * built up.
 */
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Dock.Request;
using System;

namespace daldenia.Dock {
    public class ClientPinger {
        private Watchdog Watchdog;
        private Client Client;
        private LoopProcess PingProcess;
        private TimeSpan PingInterval = TimeSpan.FromSeconds(30);

        public ClientPinger(Watchdog watchdog, Client client) {
            this.Watchdog = watchdog;
            this.Client = client;
            this.PingProcess = new LoopProcess(watchdog, this.PingLoop, "dock.client.ping", this.PingInterval);
        }

        public void Start() {
            this.PingProcess.Start();
        }

        public void Stop() {
            this.PingProcess.Stop();
        }

        private void PingLoop() {
            if (!Client.Authenticated) {
                return;
            }
            ClientQuery pingQuery = new ClientQuery("ping", (ServerResponse response) => {
            }, (ErrorResponse response) => {
                Client.Stat.AddPingError();
            });
            Client.SendQuery(pingQuery);
        }
    }
}
