/*
 * Pairs a CmdProcess with the bash script it runs and, when the process raises OnDispose, asks the
 * owning Cygwin to delete that script. The handler then unsubscribes itself, so cleanup runs once
 * per subscription.
 */
using System;
using daldenia.Core.Process;

namespace daldenia.Core.Cygwin
{
    public class CygwinProcess
    {
        public Cygwin Cygwin { get; private set; }
        public CmdProcess Process { get; private set; }
        public string ScriptPath { get; private set; }


        public CygwinProcess( Cygwin cygwin, CmdProcess process, string scriptPath )
        {
            this.Cygwin = cygwin;
            this.Process = process;
            this.ScriptPath = scriptPath;

            this.Process.OnDispose += OnProcessExit;
        }

        public void Start()
        {
            this.Process.Start();
        }

        private void OnProcessExit( object sender, EventArgs args )
        {
            this.Cygwin.OnProcessExit( this );
            this.Process.OnDispose -= OnProcessExit;
        }
    }
}
