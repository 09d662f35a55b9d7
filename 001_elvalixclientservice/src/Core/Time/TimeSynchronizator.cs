using System;
using daldenia.Dock;

namespace daldenia.Core.Time
{
    public class TimeSynchronizator
    {
        private Watchdog Watchdog;
        private Time Time;

        public TimeSynchronizator(Watchdog watchdog, Time time)
        {
            this.Watchdog = watchdog;
            this.Time = time;
        }

        public void OnDockClientAuthenticationWrapper(object sender, AuthenticationEventArgs args)
        {
            this.Watchdog.Wrap(() =>
            {
                DateTime serverAt = args.Response.GetHeader("time");
                this.Time.SetReferences(serverAt, args.Response.RecvAt);
            });
        }
    }
}
