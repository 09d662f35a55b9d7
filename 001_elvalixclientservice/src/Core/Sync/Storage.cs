/*
 * Base state holder for a storage. Derived classes call the protected methods to set the
 * Initialized, Synchronized, InProgress and Ready flags and to raise the matching events. Every
 * event goes through Watchdog.WrapEvent, so a handler that throws is logged and the other handlers
 * still run. SyncStart and SyncEnd only flip InProgress and raise nothing.
 */
using System;

namespace daldenia.Core.Sync
{
    public class Storage
    {
        public event InitializationEventHandler OnInitialization;
        public event ReadyEventHandler OnReadyChange;
        public event SynchronizeEventHandler OnSynchronizationChange;

        public bool Initialized { get; private set; }
        public bool Synchronized { get; private set; }
        public DateTime? LastSyncAt { get; private set; }

        public bool InProgress { get; private set; }
        public bool Ready { get; private set; }

        protected Watchdog Watchdog;
        public Storage(Watchdog watchdog)
        {
            this.Watchdog = watchdog;
        }

        protected void Initialization()
        {
            Initialized = true;
            Watchdog.WrapEvent(OnInitialization, this, new InitializationEventArgs());
        }

        protected void Synchronization()
        {
            Synchronized = true;
            // LastSyncAt is local time. It is kept when Desynchronization later clears
            // Synchronized.
            LastSyncAt = DateTime.Now;
            Watchdog.WrapEvent(OnSynchronizationChange, this, new SynchronizeEventArgs(true, LastSyncAt));
        }

        protected void Desynchronization()
        {
            Synchronized = false;
            Watchdog.WrapEvent(OnSynchronizationChange, this, new SynchronizeEventArgs(false));
        }

        protected void SyncStart()
        {
            InProgress = true;
        }

        protected void SyncEnd()
        {
            InProgress = false;
        }

        protected void ReadyStart()
        {
            Ready = true;
            // Ready events are raised without a time, so ReadyEventArgs.At stays null from these
            // calls.
            Watchdog.WrapEvent(OnReadyChange, this, new ReadyEventArgs(true));
        }

        protected void ReadyEnd()
        {
            Ready = false;
            Watchdog.WrapEvent(OnReadyChange, this, new ReadyEventArgs(false));
        }
    }

    public class AutoInitializedStorage : Storage
    {
        public AutoInitializedStorage(Watchdog watchdog) : base(watchdog)
        {
            // Raised inside the constructor, before any outside code can subscribe, so no handler
            // sees it; only Initialized is set.
            Initialization();
        }
    }

    public class InitializationEventArgs : EventArgs
    {
        public InitializationEventArgs()
        {
        }
    }

    /// <summary>
    /// At is only given when Synchronized is true, and then it carries LastSyncAt.
    /// </summary>
    public class SynchronizeEventArgs : EventArgs
    {
        public bool Synchronized { get; private set; }
        public DateTime? At { get; private set; }

        public SynchronizeEventArgs(bool synchronized, DateTime? at = null)
        {
            Synchronized = synchronized;
            At = at;
        }
    }

    public class ReadyEventArgs : EventArgs
    {
        public bool Ready { get; private set; }
        public DateTime? At { get; private set; }

        public ReadyEventArgs(bool ready, DateTime? at = null)
        {
            Ready = ready;
            At = at;
        }
    }
}
