/*
 * Records the outcome of a repeatable job. Start and End only toggle InProgress. Success stamps
 * LastAt and raises On with true. Abort resets the flags and raises On with false.
 */
using System;

namespace daldenia.Core
{
    public class Task
    {
        public event SuccessEventHandler On;
        private Watchdog Watchdog;

        public bool Successful { get; private set; }
        public DateTime? LastAt { get; private set; }

        public bool InProgress { get; private set; }

        public Task(Watchdog watchdog)
        {
            Watchdog = watchdog;
        }

        /// <summary>
        /// Reset raises no event and leaves LastAt unchanged.
        /// </summary>
        public void Reset()
        {
            Successful = false;
            InProgress = false;
        }

        public void Success()
        {
            Successful = true;
            InProgress = false;
            LastAt = DateTime.Now;
            Watchdog.WrapEvent(On, this, new SuccessEventArgs(true, LastAt));
        }

        public void Abort()
        {
            // Abort keeps the previous LastAt, so it still shows the last successful time. Its
            // event carries no time.
            Reset();
            Watchdog.WrapEvent(On, this, new SuccessEventArgs(false));
        }

        public void Start()
        {
            InProgress = true;
        }

        public void End()
        {
            InProgress = false;
        }
    }

    public class SuccessEventArgs : EventArgs
    {
        public bool Success { get; private set; }
        public DateTime? At { get; private set; }
        public SuccessEventArgs(bool success, DateTime? at = null)
        {
            Success = success;
            At = at;
        }
    }
}
