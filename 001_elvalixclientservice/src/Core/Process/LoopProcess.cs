/*
 * Runs a method repeatedly on a dedicated thread, with an optional pause between runs, and stops
 * or restarts that thread. Start creates the thread, which enters the loop through Watchdog.Wrap,
 * so an exception from the method is logged and the loop continues. The loop keeps going while no
 * stop was requested and the running thread is still the one held in _Thread. StopThread and
 * Restart end old threads by clearing or replacing that reference.
 */
using System;
using System.Threading;

namespace daldenia.Core.Process
{
    public class LoopProcess
    {
        private ProcessMethod Method;
        private Watchdog Watchdog;

        public string Name { get; private set; }
        public bool Running { get; private set; }
        private Thread _Thread;

        private bool ShouldThreadStop = true;

        private TimeSpan? Delay;

        public LoopProcess(Watchdog watchdog, ProcessMethod method, string name, TimeSpan? delay = null)
        {
            Watchdog = watchdog;

            Method = method;
            Name = name;
            Delay = delay;
        }

        public void Start()
        {
            if (Running)
            {
                Watchdog.LogCritical("Le thread " + Name + " est déjà démarré");
                return;
            }

            _Thread = new Thread(MethodWrapper);

            Running = true;
            ShouldThreadStop = false;
            _Thread.Start();
        }

        /// <summary>
        /// Sleeps on the caller's thread for Delay and then starts. Without a Delay it never
        /// starts.
        /// </summary>
        public void DelayedStart()
        {
            if (!Delay.HasValue)
            {
                return;
            }

            Thread.Sleep(Delay.Value);
            Start();
        }

        public void Stop(bool now = false)
        {
            Running = false;
            ShouldThreadStop = true;

            // With a Delay the thread may be sleeping for the whole Delay, so it is always
            // interrupted. A plain Stop without a Delay lets the thread leave at its next loop
            // check.
            if (Delay != null)
            {
                now = true;
            }

            if (now)
            {
                Watchdog.Wrap(() => StopThread());
            }
        }

        public void StopThread()
        {
            if (_Thread == null)
            {
                return;
            }

            try
            {
                _Thread.Interrupt();
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }//we're all good

            // Clearing the reference makes the loop condition false for the old thread even if it
            // was not blocked.
            _Thread = null;
        }

        public void Restart()
        {
            Stop(true);
            Start();
        }

        public delegate void ProcessMethod();
        

        private void MethodLoopWrapper()
        {
            // Un thread remplacé (Restart) ou arrêté (StopThread) n'est plus _Thread : il sort de la boucle
            while (!ShouldThreadStop && _Thread == Thread.CurrentThread)
            {
                Watchdog.Wrap(() => Method());

                if (Delay != null)
                {
                    try
                    {
                        Thread.Sleep(Delay.Value);
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
            }

            if (_Thread == Thread.CurrentThread)
            {
                StopThread();
            }
        }

        private void MethodWrapper()
        {
            Watchdog.Wrap(MethodLoopWrapper);
        }
    }
}
