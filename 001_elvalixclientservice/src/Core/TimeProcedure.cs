/*
 * Paces retries of an operation. A caller loops on CanTry and runs the attempt whenever it returns
 * true, then calls Complete on success or Stop to abandon. Attempts are spaced by AttemptDelay,
 * switching to AttemptDegradedDelay once Attempt attempts have been made. Each poll after the
 * first sleeps LoopDelay first.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace daldenia.Core
{
    public class TimeProcedure
    {
        public string Name;

        private int CurrentAttempt = 0;
        public int Attempt { get; private set; } = 5;

        private DateTime LastAttemptAt;
        public TimeSpan AttemptDelay { get; private set; }
        public TimeSpan AttemptDegradedDelay { get; private set; }

        public TimeSpan LoopDelay { get; private set; }

        public bool Running { get; private set; } = false;

        private List<Action> OnStopCallbacks = new List<Action>();

        /// <summary>
        /// Here the delays are in seconds and loopDelay is in milliseconds. Both constructors
        /// default the loop to 100 ms.
        /// </summary>
        public TimeProcedure(int attempt, int attemptDelay, int attemptDegradedDelay, int loopDelay = 100)
        {
            Attempt = attempt;
            AttemptDelay = TimeSpan.FromSeconds(attemptDelay);
            AttemptDegradedDelay = TimeSpan.FromSeconds(attemptDegradedDelay);
            LoopDelay = TimeSpan.FromMilliseconds(loopDelay);
        }

        public TimeProcedure(int attempt, TimeSpan attemptDelay, TimeSpan attemptDegradedDelay, TimeSpan? loopDelay = null)
        {
            Attempt = attempt;
            AttemptDelay = attemptDelay;
            AttemptDegradedDelay = attemptDegradedDelay;
            LoopDelay = loopDelay == null ? TimeSpan.FromMilliseconds(100) : loopDelay.Value;
        }

        public void Start()
        {
            Running = true;
            CurrentAttempt = 0;
        }

        public void OnStop(Action stopCallback)
        {
            OnStopCallbacks.Add(stopCallback);
        }

        public void Stop()
        {
            Reset();
            // Callbacks run on the caller's thread, in the order added, each time Stop is called,
            // even if the procedure was not running.
            foreach (Action stopCallback in OnStopCallbacks)
            {
                stopCallback();
            }
        }

        public void Reset()
        {
            Running = false;
            CurrentAttempt = 0;
        }

        public void Complete()
        {
            if (!Running)
            {
                return;
            }

            // Complete runs no stop callbacks. The next CanTry starts over and returns true at
            // once.
            Reset();
        }

        private void AddAttempt()
        {
            CurrentAttempt++;
            LastAttemptAt = DateTime.Now;
        }

        public bool CanTry()
        {
            if (!Running)
            {
                // start() as not already be stared
                Start();
                AddAttempt();
                return true;
            }

            Thread.Sleep(LoopDelay);

            if (!Running)
            {
                // stop() as be called in Thread.Sleep
                return false;
            }

            // Example: with Attempt 5 and delays of 10 s and 60 s, attempts 2 to 5 each wait 10 s.
            // From the sixth attempt on, each waits 60 s.
            TimeSpan ts = CurrentAttempt >= Attempt ? AttemptDegradedDelay : AttemptDelay;
            DateTime now = DateTime.Now;

            if (LastAttemptAt.Add(ts) <= now)
            {
                AddAttempt();
                return true;
            }

            return false;
        }
    }
}
