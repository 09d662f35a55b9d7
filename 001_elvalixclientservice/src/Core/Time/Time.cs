/*
 * Keeps the offset between the local clock and a server clock and converts times across it, with
 * rounding and formatting helpers. SetReferences stores client minus server. ClientToServerAt
 * subtracts that offset and ServerToClientAt adds it back.
 */
using System;

namespace daldenia.Core.Time
{
    public class Time
    {
        public static string FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";

        public const string FORMAT_JAVASCRIPT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'";

        public const string FORMAT_EASY = "dd'-'MM'-'yyyy' 'HH':'mm':'ss'.'fff";

        private Watchdog Watchdog;

        public TimeSpan Diff { get; private set; }

        public static DateTime Round(DateTime input, TimeSpan ts)
        {
            // Rounds up to the next multiple of ts. With ts of one millisecond (10,000 ticks),
            // 12,345 ticks become 20,000 and 20,000 stays. The result has Kind Unspecified.
            return new DateTime(((input.Ticks + ts.Ticks - 1L) / ts.Ticks) * ts.Ticks);
        }

        public static DateTime MsRound(DateTime input)
        {
            return Round(input, TimeSpan.FromMilliseconds(1));
        }

        public int SmoothIntervalMilliseconds { get; private set; } = 200;

        public TimeSpan ServerToClientInterval { get; private set; } = new TimeSpan();
        public Time(Watchdog watchdog)
        {
            this.Watchdog = watchdog;
        }

        public void SetReferences(DateTime serverAt, DateTime clientAt)
        {
            // Example: server 10:00:00.000 and client 10:00:01.500 give +1,500 ms. The client is
            // then 1.5 s ahead, and ClientToServerAt subtracts 1.5 s.
            TimeSpan interval = clientAt.Subtract(serverAt);
            double total = interval.TotalMilliseconds;
            double rtotal = total;

            // Offsets strictly under 200 ms either way count as zero; exactly 200 ms is kept.
            if (total > -SmoothIntervalMilliseconds && total < SmoothIntervalMilliseconds)
            {
                Watchdog.LogInfo("Lissage de la différence à 0ms");
                interval = new TimeSpan();
                rtotal = 0;
            }

            if (rtotal > 0)
            {
                Watchdog.LogInfo("Le client est en avance de " + (total / 1000) + "s");
            }
            else if (rtotal < 0)
            {
                // total is negative here, so the server's lead is logged as a negative number of
                // seconds.
                Watchdog.LogInfo("Le serveur est en avance de " + (total / 1000) + "s");
            }
            else
            {
                Watchdog.LogInfo("Le client et le serveur ont le même temps (différence original: " + total + "ms)");
            }

            this.ServerToClientInterval = interval;
        }

        public DateTime ServerNow
        {
            get
            {
                return ClientToServerAt(DateTime.Now);
            }
        }

        public DateTime ClientToServerAt(DateTime clientAt)
        {
            return clientAt.Subtract(ServerToClientInterval);
        }

        public DateTime ServerToClientAt(DateTime serverAt)
        {
            return serverAt.Add(ServerToClientInterval);
        }

        public string EasyFormat(DateTime at)
        {
            return at.ToString(FORMAT_EASY);
        }

        public string JavascriptFormat(DateTime at)
        {
            return at.ToString(FORMAT_JAVASCRIPT);
        }

        public static int MinuteToMillisecond(int minutes)
        {
            // Example: 5 minutes give 300,000. The int result goes out of range above 35,791
            // minutes.
            return minutes * 60 * 1000;
        }
    }
}
