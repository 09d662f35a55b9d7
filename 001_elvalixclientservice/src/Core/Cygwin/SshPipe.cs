/*
 * Wraps one ssh tunnel process and tracks whether it is opening, open or closed. Open subscribes
 * to start, exit and error before starting the process. The start event marks the pipe open and
 * records OpenAt, while an exit or error logs and calls Close. Close stops the process,
 * unsubscribes and resets the state. Close(true) also drops the watchdog and process references,
 * so the pipe must not be opened again afterwards.
 */
using System;
using daldenia.Core.Process;

namespace daldenia.Core.Cygwin
{
    public class SshPipe
    {
        private Watchdog Watchdog;
        private CmdProcess Process;
        /// <summary>
        /// True between Open and the start event; it lets Open ignore a second call and lets Close
        /// stop a process that has not yet reported start.
        /// </summary>
        private bool OpenInProgress;
        public DateTime? OpenAt { get; private set; }
        public bool IsOpen { get; private set; }


        public SshPipe( Watchdog watchdog, CmdProcess process )
        {
            this.Watchdog = watchdog;
            this.Process = process;
        }

        public void Open()
        {
            if ( this.IsOpen || this.OpenInProgress )
            {
                return;
            }

            this.OpenInProgress = true;
            
            this.Process.OnStart += this.OnProcessStart;
            this.Process.OnExit += this.OnProcessExit;
            this.Process.OnError += this.OnProcessError;

            this.Process.Start();
        }

        public void Close( bool dispose = false )
        {
            if ( !this.IsOpen && !this.OpenInProgress )
            {
                return;
            }

            this.Process.Stop();

            this.Process.OnStart -= this.OnProcessStart;
            this.Process.OnExit -= this.OnProcessExit;
            this.Process.OnError -= this.OnProcessError;

            // Dispose only nulls references; the process was already stopped above.
            if ( dispose )
            {
                this.Dispose();
            }

            this.IsOpen = false;
            this.OpenInProgress = false;
            this.OpenAt = null;
        }

        public void Dispose()
        {
            this.Watchdog = null;
            this.Process = null;
        }

        private void OnProcessStart( object sender, EventArgs args )
        {
            this.OpenAt = DateTime.Now;
            this.IsOpen = true;

            this.OpenInProgress = false;
        }

        /// <summary>
        /// Any exit is logged as an unexpected tunnel close, then Close releases the handlers and
        /// resets the state.
        /// </summary>
        private void OnProcessExit( object sender, EventArgs args )
        {
            this.Watchdog.LogError( "Le tunnel s'est fermé de façon inopiné" );
            this.Close();
        }

        private void OnProcessError( object sender, Core.Process.ErrorEventArgs args )
        {
            this.Watchdog.LogError( $"Le processus du tunnel a généré l'erreur {args.Error}" );
            this.Close();
        }
    }
}
