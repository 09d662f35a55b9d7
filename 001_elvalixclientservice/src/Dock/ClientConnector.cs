using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Dock.Request;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace daldenia.Dock {
    /// <summary>
    /// Drives the connection from a loop ticking every second. It reconnects while the client
    /// reports disconnected, and it authenticates only once the client is connected and associated.
    /// </summary>
    public class ClientConnector {
        private Watchdog Watchdog;
        private Client Client;
        private string Host;
        private int Port;
        private LoopProcess MainProcess;
        /// <summary>
        /// Connection and authentication each keep their own TimeProcedure. Failed authentications
        /// therefore do not delay reconnect attempts, and failed connects do not delay
        /// authentication.
        /// </summary>
        private TimeProcedure ConnectProcedure = new TimeProcedure(18, 10, 300, 100);
        private TimeProcedure AuthenticationProcedure = new TimeProcedure(18, 10, 300, 500);
        private TimeSpan ConnectTimeout = TimeSpan.FromMinutes(1);
        private TcpClient TcpClient;
        private SslStream Stream;
        private bool Associated;
        private bool AuthenticationInProgress;
        private string Uuid;
        private string TokenId;
        private string TokenSecret;

        public ClientConnector(Watchdog watchdog, Database.Database database, Client client, string host, int port, bool debug) {
            this.Watchdog = watchdog;
            this.Client = client;
            this.Host = host;
            this.Port = port;
            this.MainProcess = new LoopProcess(watchdog, this.MainLoop, "dock.client.connect", TimeSpan.FromSeconds(1));
        }

        public void Start() {
            this.MainProcess.Start();
        }

        public void Stop() {
            this.MainProcess.Stop();
        }

        public void Association(string uuid, string tokenId, string tokenSecret) {
            this.Uuid = uuid;
            this.TokenId = tokenId;
            this.TokenSecret = tokenSecret;
            this.Associated = true;
        }

        /// <summary>
        /// The order matters: connecting comes first. Authentication is attempted only when
        /// connected, associated, not yet authenticated and with no reply pending.
        /// </summary>
        private void MainLoop() {
            if (!this.Client.Connected) {
                if (this.ConnectProcedure.CanTry()) {
                    this.Connect();
                }
                return;
            }

            if (!this.Associated || this.Client.Authenticated || this.AuthenticationInProgress) {
                return;
            }

            if (this.AuthenticationProcedure.CanTry()) {
                this.Authenticate();
            }
        }

        private bool ValidateCertificateCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
            return errors == SslPolicyErrors.None;
        }

        private void Connect() {
            if (this.Stream != null) {
                // Connexion précédente dont l'authentification a échoué
                this.Client.Disconnect();
            }

            this.Watchdog.LogInfo("Tentative de connexion");
            TcpClient tcpClient = null;
            try {
                tcpClient = new TcpClient(this.Host, this.Port);
                SslStream sslStream = new SslStream(tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(this.ValidateCertificateCallback));
                // The host name is the expected certificate name. The validation callback rejects
                // any policy error, including a name mismatch.
                IAsyncResult handle = sslStream.BeginAuthenticateAsClient(this.Host, null, null);
                // The handshake wait is bounded by ConnectTimeout (one minute). A timeout goes
                // through the generic catch, which closes the socket.
                if (!handle.AsyncWaitHandle.WaitOne(this.ConnectTimeout, true)) {
                    throw new Exception("Connect timeout");
                }
                sslStream.EndAuthenticateAsClient(handle);
                handle.AsyncWaitHandle.Close();

                // The fields are assigned only after a completed handshake. A non-null Stream
                // therefore always refers to an established TLS session.
                this.TcpClient = tcpClient;
                this.Stream = sslStream;
            } catch (SocketException) {
                this.Watchdog.LogInfo("Serveur non disponible (problème réseau)");
                tcpClient?.Close();
                return;
            } catch (Exception e) {
                this.Watchdog.LogInfo("Le client ne peut se connecter");
                this.Watchdog.LogError(e);
                tcpClient?.Close();
                return;
            }

            this.ConnectProcedure.Complete();
            this.Client.SetStream(this.Stream);
        }

        private void Authenticate() {
            // Both callbacks must reset this flag. While it is set, MainLoop sends no further
            // authentication query.
            this.AuthenticationInProgress = true;

            ClientQuery query = new ClientQuery("authentication", (ServerResponse response) => {
                this.AuthenticationInProgress = false;
                // A refusal does not complete AuthenticationProcedure, so authentication is
                // retried once CanTry allows it.
                if (!response.Success || !response.Has("token")) {
                    string reason = response.Has("reason") ? response.Get("reason").ToString() : "Authentification refusée par le serveur";
                    this.Client.Stat.AddAuthenticationError(reason);
                    this.Client.SetStatus(ClientStatus.AuthenticateFailed);
                    return;
                }

                this.AuthenticationProcedure.Complete();
                this.Client.Authentication(response);
            }, (ErrorResponse error) => {
                this.AuthenticationInProgress = false;
                this.Watchdog.LogError("Erreur de réponse => " + error.Reason);
            });

            // This query is the one that obtains the session token, so it cannot require one.
            query.AuthenticationRequired = false;
            query.AddData("uuid", this.Uuid);
            query.AddData("tokenId", this.TokenId);
            query.AddData("tokenSecret", this.TokenSecret);
            query.AddData("OS_label", Environment.OSVersion.ToString());

            this.Client.SendQuery(query);
        }

        public void Disconnect() {
            if (this.Stream != null) {
                this.Stream.Close();
                this.Stream = null;
            }
            if (this.TcpClient != null) {
                this.TcpClient.Close();
                this.TcpClient = null;
            }
        }
    }
}
