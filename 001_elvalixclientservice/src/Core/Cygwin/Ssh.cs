/*
 * Manages the ssh client side: the key pair and ssh config file inside the Cygwin tree, a
 * background loop that uploads the public key through the dock client, and reverse tunnels wrapped
 * as SshPipe objects. The constructor computes Unix and Windows forms of each path and writes the
 * config at once. Start launches the loop, which runs with a MAIN_DELAY-second delay and ensures
 * the .ssh directory exists. While the client is authenticated and the key is not yet shared, it
 * also sends the key in an ssh.set-key query. KeyShared turns true on any response and false again
 * on a dock disconnect, which makes the loop resend the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using daldenia.Core.Process;
using daldenia.Dock;

namespace daldenia.Core.Cygwin
{
    public class Ssh
    {
        private const int MAIN_DELAY = 10;

        private Watchdog Watchdog;
        private Cygwin Cygwin;
        private Dock.Client DockClient;
        private LoopProcess MainProcess;

        // SSH-CONFIG
        public const int PORT = 2317;
        public const string USER = "elvalix";

        // DIRECTORY
        private const string SSH_DIR_NAME = ".ssh";

        // KEYS
        private const string ELVALIX_KEY_FILE_NAME = "elvalix-server";
        private const string PUBLIC_KEY_EXT = "pub";

        // SSH-CONFIG
        private const string CONFIG_NAME = "ssh-config";
        private const string HOST_ALIAS = "elvalix-server";

        // PATH
        public string DIR_PATH { get; private set; }
        public string WINDOWS_DIR_PATH { get; private set; }
        public string ELVALIX_PRIVATE_KEY_PATH { get; private set; }
        public string ELVALIX_PUBLIC_KEY_PATH { get; private set; }
        public string CONFIG_PATH { get; private set; }
        public string WINDOWS_ELVALIX_PUBLIC_KEY_PATH { get; private set; }
        public string WINDOWS_CONFIG_PATH { get; private set; }
        public string HOST { get; private set; }
        public bool KeyShared { get; private set; }


        public Ssh( Watchdog watchdog, Cygwin cygwin, Dock.Client dockClient, string host )
        {
            this.Watchdog = watchdog;
            this.Cygwin = cygwin;
            this.DockClient = dockClient;

            this.DIR_PATH = this.Cygwin.HOME_DIR_PATH + SSH_DIR_NAME + "/";
            this.WINDOWS_DIR_PATH = Path.Combine( this.Cygwin.WINDOWS_HOME_DIR_PATH, SSH_DIR_NAME );

            this.ELVALIX_PRIVATE_KEY_PATH = this.DIR_PATH + ELVALIX_KEY_FILE_NAME;
            this.ELVALIX_PUBLIC_KEY_PATH = this.ELVALIX_PRIVATE_KEY_PATH + "." + PUBLIC_KEY_EXT;

            this.WINDOWS_ELVALIX_PUBLIC_KEY_PATH = this.Cygwin.UnixToWindowsPath( this.ELVALIX_PUBLIC_KEY_PATH );

            this.WINDOWS_CONFIG_PATH = Path.Combine( this.Cygwin.WINDOWS_TMP_DIR_PATH, CONFIG_NAME );
            this.CONFIG_PATH = "/" + Cygwin.TMP_DIR_NAME + "/" + CONFIG_NAME;

            this.HOST = host;

            this.MainProcess = new LoopProcess( watchdog, this.MainProcessLoop, "ssh.main", TimeSpan.FromSeconds( Ssh.MAIN_DELAY ) );

            this.GenerateConfig();
        }

        /// <summary>
        /// Writes a host block for HOST_ALIAS; tunnel processes read it via -F CONFIG_PATH and name
        /// the server only by the alias. accept-new records an unknown host key on first connect
        /// instead of prompting, which a non-interactive process could not answer.
        /// </summary>
        private void GenerateConfig()
        {
            var tokens = new List<string>();

            tokens.Add( "host " + Ssh.HOST_ALIAS );
            tokens.Add( " hostname " + this.HOST );
            tokens.Add( " user " + Ssh.USER );
            tokens.Add( " port " + Ssh.PORT );
            tokens.Add( " identityFile \"" + this.ELVALIX_PRIVATE_KEY_PATH + "\"" );
            tokens.Add( " StrictHostKeyChecking accept-new" );

            var config = String.Join( "\n", tokens.ToArray() );

            File.WriteAllText( this.WINDOWS_CONFIG_PATH, config );
        }

        /// <summary>
        /// Creates a 4096-bit RSA pair with an empty passphrase at the private key path; ssh-keygen
        /// adds .pub for the public half, which matches the public key path computed in the
        /// constructor.
        /// </summary>
        private void GenerateKeys()
        {
            string cmd = $"/bin/ssh-keygen -t rsa -b 4096 -N \"\" -f \"{this.ELVALIX_PRIVATE_KEY_PATH}\"";

            this.Cygwin.Execute( cmd );
        }

        /// <summary>
        /// Generates the pair if the public file is missing, then strips CR and LF so the key
        /// travels as a single line.
        /// </summary>
        private string GetPublicKey()
        {
            if ( !File.Exists( this.WINDOWS_ELVALIX_PUBLIC_KEY_PATH ) )
            {
                this.GenerateKeys();
            }

            return File.ReadAllText( this.WINDOWS_ELVALIX_PUBLIC_KEY_PATH ).Replace( "\r\n", "" ).Replace( "\n", "" );
        }

        private void CreateSshDir()
        {
            if ( !Directory.Exists( this.WINDOWS_DIR_PATH ) )
            {
                Directory.CreateDirectory( this.WINDOWS_DIR_PATH );
            }
        }

        public void Start()
        {
            this.MainProcess.Start();
        }

        public void Stop()
        {
            this.MainProcess.Stop();

            this.Watchdog.LogDebug( "Arrêt de SSH" );
        }

        /// <summary>
        /// Any response to the query sets KeyShared; the response content is not read.
        /// </summary>
        private void MainProcessLoop()
        {
            this.CreateSshDir();

            if ( this.KeyShared || !this.DockClient.Authenticated )
            {
                return;
            }

            var publicKey = this.GetPublicKey();

            var query = new Dock.Request.ClientQuery( "ssh.set-key", response => {
                this.KeyShared = true;
            } );
            query.AddData( "pubKey", publicKey );

            this.DockClient.SendQuery( query );
        }

        /// <summary>
        /// Clearing KeyShared makes the next loop pass upload the key again once the client is
        /// authenticated.
        /// </summary>
        public void OnDockClientDisconnectWrapper( object sender, DisconnectEventArgs args )
        {
            this.Watchdog.Wrap( () => {
                this.KeyShared = false;
            } );
        }

        /// <summary>
        /// With escape true, the quotes around the key path become \" so the string can sit inside
        /// another double-quoted argument, as Rsync does for -e.
        /// </summary>
        public string GetSshArgs( bool escape)
        {
            return $"-p {Ssh.PORT} -i {(escape ? "\\" : "")}\"{this.ELVALIX_PRIVATE_KEY_PATH}{(escape ? "\\" : "")}\" -C -o StrictHostKeyChecking=accept-new";
        }

        private CmdProcess GetRemotePipeProcess( int remoteInPort, int outPort, string outHost = "127.0.0.1" )
        {
            string args = $"-NR {remoteInPort}:{outHost}:{outPort} {Ssh.HOST_ALIAS} -C -F {this.CONFIG_PATH}";

            CmdProcess process = this.Cygwin.Prepare( "ssh", args, true );

            return process;
        }

        public SshPipe BuildRemotePipe( int remoteInPort, int outPort, string outHost = "127.0.0.1" )
        {
            CmdProcess process = this.GetRemotePipeProcess( remoteInPort, outPort, outHost );

            return new SshPipe( this.Watchdog, process );
        }
    }
}
