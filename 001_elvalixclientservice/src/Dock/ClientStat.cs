/*
 * Counts connection failures by kind for one Client and disconnects it once any count goes above
 * its limit: more than ten read, write or ping errors, or more than three query timeouts or
 * authentication failures. Read and write errors are logged as they come in, with a short message
 * for known connection-closed texts. Reset sets every counter back to zero. On disconnect the log
 * entry is informational when every read error was an empty read, and otherwise an error entry
 * listing each count.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renci.SshNet.Messages;
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Dock.Request;
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

namespace daldenia.Dock {
    public class ClientStat {
        private Watchdog Watchdog;
        private Client Client;
        private int ReadErrorCount;
        private int ReadEmptyBytesErrorCount;
        private int WriteErrorCount;
        private int QueryTimeoutErrorCount;
        private int AuthenticationErrorCount;
        private int PingErrorCount;
        /// <summary>
        /// Limits are exclusive, so the eleventh read error is the one that calls Disconnect.
        /// </summary>
        private int ReadErrorLimit = 10;
        private int WriteErrorLimit = 10;
        private int QueryTimeoutErrorLimit = 3;
        private int AuthenticationErrorLimit = 3;
        private int PingErrorLimit = 10;

        public ClientStat(Watchdog watchdog, Client client) {
            this.Watchdog = watchdog;
            this.Client = client;
        }

        public void Reset() {
            this.ReadErrorCount = 0;
            this.ReadEmptyBytesErrorCount = 0;
            this.WriteErrorCount = 0;
            this.AuthenticationErrorCount = 0;
            this.PingErrorCount = 0;
            this.QueryTimeoutErrorCount = 0;
        }

        private void Disconnect() {
            // Also true when there were no read errors at all (0 == 0), for example when the
            // disconnect comes from ping or timeout errors.
            if (this.ReadEmptyBytesErrorCount == this.ReadErrorCount) {
                this.Watchdog.LogInfo($"Déconnexion");
            } else {
                string err = $"Déconnexion suite à plusieurs erreurs " +
                    $"(lectures: {this.ReadErrorCount}, écriture: {this.WriteErrorCount}, " +
                    $"timeout: {this.QueryTimeoutErrorCount}, ping: {this.PingErrorCount}, authentification: {this.AuthenticationErrorCount})";
                this.Watchdog.LogError(err);
            }
            // Counters are left as they are, so a later error of the same kind calls Disconnect
            // again until Reset runs.
            this.Client.Disconnect();
        }

        public void AddReadError(Exception e) {
            // Because && binds tighter than ||, this means an IOException with the first message,
            // or any exception with the second message.
            if (e is IOException && e.Message.Contains("An existing connection was forcibly closed by the remote host")
                || e.Message.Contains("An established connection was aborted by the software in your host machine")) {
                this.Watchdog.LogError("Impossible de recevoir des données, le flux est coupé");
            } else if(e is ReaderEmptyBytesException) {
                // Empty reads are counted but not logged; they also add to ReadErrorCount below.
                this.ReadEmptyBytesErrorCount++;
            } else {
                this.Watchdog.LogError(e);
            }

            this.ReadErrorCount++;
            if (this.ReadErrorCount > this.ReadErrorLimit) {
                this.Disconnect();
            }
        }

        public void AddWriteError(Exception e) {
            if (e is IOException && e.Message.Contains("An existing connection was forcibly closed by the remote host")) {
                this.Watchdog.LogError("Impossible d'envoyer des données, le flux est coupé");
            } else {
                this.Watchdog.LogError(e);
            }
            this.WriteErrorCount++;
            if (this.WriteErrorCount > this.WriteErrorLimit) {
                this.Disconnect();
            }
        }

        public void AddTimeoutQueryError() {
            this.QueryTimeoutErrorCount++;
            // The fourth query timeout disconnects; authentication failures use the same limit of
            // three.
            if (this.QueryTimeoutErrorCount > this.QueryTimeoutErrorLimit) {
                this.Disconnect();
            }
        }

        public void AddAuthenticationError(string reason) {
            this.Watchdog.LogError(reason);
            this.AuthenticationErrorCount++;
            if (this.AuthenticationErrorCount > this.AuthenticationErrorLimit) {
                this.Disconnect();
            }
        }

        public void AddPingError() {
            this.PingErrorCount++;
            if(this.PingErrorCount > this.PingErrorLimit) {
                this.Disconnect();
            }
        }
    }
}
