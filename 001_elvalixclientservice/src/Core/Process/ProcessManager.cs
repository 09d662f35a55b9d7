/*
 * Tracks the ids of child processes, writes the list to the config after every change, and kills
 * those processes on shutdown. At construction it kills the ids left in the config by an earlier
 * run, but only processes started no later than the config was written. Kill always unregisters
 * the id, whether the process was killed, had already exited or could not be found.
 */
using daldenia.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace daldenia.Core.Process
{
    public class ProcessManager
    {
        private Watchdog Watchdog;
        private Config.Config Config;

        private List<int> CurrentProcessIds = new List<int>();

        public ProcessManager(Watchdog watchdog, Config.Config config)
        {
            this.Watchdog = watchdog;
            this.Config = config;

            int[] configPids = config.ProcessIds;
            if (configPids != null && configPids.Length > 0)
            {
                // Un processus lancé après la dernière écriture de la config n'est pas l'un des nôtres (pid réattribué)
                KillAll(configPids, config.WrittenAt());
            }
        }

        public void Stop()
        {
            KillAllCurrents();
            Watchdog.LogDebug("Arrêt du gestionnaire de processus");
        }

        public void Unregister(int? pid)
        {
            if (pid == null)
            {
                return;
            }

            // Removing an id that is not in the list changes nothing, but the config is still
            // rewritten.
            CurrentProcessIds.Remove(pid.Value);
            Config.SetProcessIds(CurrentProcessIds.ToArray());
        }

        public void Register(int? pid)
        {
            if (pid == null)
            {
                return;
            }

            CurrentProcessIds.Add(pid.Value);
            Config.SetProcessIds(CurrentProcessIds.ToArray());
        }

        public CmdProcess BuildCmd(string filePath, string args, string workingDirPath, bool async = false)
        {
            return new CmdProcess(Watchdog, this, filePath, args, workingDirPath, async);
        }

        public void Kill(int pid, DateTime? startedBefore = null)
        {
            try
            {
                // GetProcessById throws for an id with no running process. The exception is logged
                // and the id is still removed below.
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    // Processes that started after startedBefore are left running.
                    if (!process.HasExited && (startedBefore == null || process.StartTime <= startedBefore))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                Watchdog.LogError(e);
            }
            Unregister(pid);
        }

        public void KillAll(int[] pids, DateTime? startedBefore = null)
        {
            foreach (int pid in pids)
            {
                Kill(pid, startedBefore);
            }
        }

        private void KillAllCurrents()
        {
            // A copy is iterated because each Kill calls Unregister, which removes the id from
            // CurrentProcessIds.
            KillAll(CurrentProcessIds.ToArray());
        }
    }
}
