/*
 * Turns stamps into time windows and builds the payloads the collector sends. BuildDateSuites cuts
 * stamp-based windows, BuildLastDateSuites cuts recent windows from the intervals stored by
 * SetLastIntervals, and the Serialize methods flatten bags into dictionaries keyed by measure
 * name. LastIntervals starts empty, so no recent windows are built until the server's settings
 * arrive.
 */
using Newtonsoft.Json.Linq;
using daldenia.Core.Time;
using System;
using System.Collections.Generic;

namespace daldenia.Performance
{
    public class PerformanceManager
    {

        private Time Time;

        private LastInterval[] LastIntervals = new LastInterval[] { };

        public PerformanceManager(Time time)
        {
            this.Time = time;
        }

        #region Chunk/History

        /// <summary>
        /// Cuts the time from serverLastAt up to now into back-to-back windows of one interval,
        /// moving the client and server bounds forward together. A window is kept only if its
        /// client end is before now, so a window still in progress is never returned. For example,
        /// with the stamp at 08:00, a 1 h interval and now at 11:30, three windows ending at 09:00,
        /// 10:00 and 11:00 are returned, and 11–12 is left for later.
        /// </summary>
        public DateSuite[] BuildDateSuites(DateTime serverLastAt, TimeSpan interval)
        {
            DateTime fromAt, serverFromAt;
            // All times are converted to UTC so the comparison with now uses a single kind.
            DateTime toAt = Time.ServerToClientAt(serverLastAt).ToUniversalTime();
            DateTime serverToAt = serverLastAt.ToUniversalTime();
            DateTime now = DateTime.Now.ToUniversalTime();
            List<DateSuite> dateSuites = new List<DateSuite>();
            while (true)
            {
                fromAt = toAt;
                serverFromAt = serverToAt;
                toAt = toAt.Add(interval);
                serverToAt = serverToAt.Add(interval);
                if (toAt >= now)
                {
                    break;
                }
                DateSuite dateSuite = new DateSuite(fromAt, toAt, serverFromAt, serverToAt);
                dateSuites.Add(dateSuite);
            }
            return dateSuites.ToArray();
        }

        /// <summary>
        /// Window bounds are sent in server time, and a null measure value is kept as an explicit
        /// null entry rather than dropped.
        /// </summary>
        public Dictionary<string, object> SerializePerformance(Performance performance)
        {
            Dictionary<string, object> rawPerformance = new Dictionary<string, object>();

            rawPerformance["fromAt"] = performance.ServerFromAt;
            rawPerformance["toAt"] = performance.ServerToAt;

            // In the shown code, only recent windows built by BuildLastDateSuites carry a name.
            if (performance.Name != null)
            {
                rawPerformance["name"] = performance.Name;
            }

            foreach (KeyValuePair<string, double?> valuePair in performance.MeasureValues)
            {
                rawPerformance[valuePair.Key] = valuePair.Value;
            }

            return rawPerformance;
        }

        public Dictionary<string, object> SerializeBag(PerformanceBag bag, bool isChunk)
        {
            Dictionary<string, object> serializedBag = new Dictionary<string, object>();
            List<Dictionary<string, object>> serializedPerformances = new List<Dictionary<string, object>>();
            foreach (Performance performance in bag.Performances)
            {
                serializedPerformances.Add(SerializePerformance(performance));
            }
            serializedBag["id"] = bag.Id;
            // Chunk payloads list their windows under "chunks", all other payloads under
            // "performances".
            serializedBag[isChunk ? "chunks" : "performances"] = serializedPerformances.ToArray();
            return serializedBag;
        }

        public Dictionary<string, object>[] SerializeBags(PerformanceBag[] bags, bool isChunk)
        {
            List<Dictionary<string, object>> performanceBags = new List<Dictionary<string, object>>();
            foreach (PerformanceBag bag in bags)
            {
                performanceBags.Add(SerializeBag(bag, isChunk));
            }
            return performanceBags.ToArray();
        }

        #endregion

        #region Last

        /// <summary>
        /// Replaces the stored recent-window settings. interval and offset are in seconds, and an
        /// offset that is missing or not an integer counts as zero.
        /// </summary>
        public void SetLastIntervals(JArray rawLastIntervals)
        {
            LastInterval lastInterval;
            List<LastInterval> lastIntervals = new List<LastInterval>();
            foreach (JObject rawLastInterval in rawLastIntervals)
            {
                string name = (string)rawLastInterval["name"];
                int seconds = (int)rawLastInterval["interval"];
                TimeSpan offset;
                if (int.TryParse((string)rawLastInterval["offset"], out int offsetSeconds))
                {
                    offset = TimeSpan.FromSeconds(offsetSeconds);
                }
                else
                {
                    offset = TimeSpan.FromSeconds(0);
                }
                lastInterval = new LastInterval(name, TimeSpan.FromSeconds(seconds), offset);
                lastIntervals.Add(lastInterval);
            }
            LastIntervals = lastIntervals.ToArray();
        }

        /// <summary>
        /// Each window ends Offset before the reference and reaches Interval back from there. For
        /// example, an interval of 3600 s and an offset of 600 s with a 12:00 reference give 10:50
        /// to 11:50, and the server pair is shifted the same way.
        /// </summary>
        public DateSuite[] BuildLastDateSuites(DateTime refAt, DateTime serverRefAt)
        {
            List<DateSuite> dateSuites = new List<DateSuite>();
            DateSuite dateSuite;
            DateTime toAt, serverToAt;
            refAt = refAt.ToUniversalTime();
            serverRefAt = serverRefAt.ToUniversalTime();
            foreach (LastInterval interval in LastIntervals)
            {
                toAt = refAt.Subtract(interval.Offset);
                serverToAt = serverRefAt.Subtract(interval.Offset);
                DateTime fromAt = toAt.Subtract(interval.Interval);
                DateTime serverFromAt = serverToAt.Subtract(interval.Interval);
                dateSuite = new DateSuite(fromAt, toAt, serverFromAt, serverToAt, interval.Name);
                dateSuites.Add(dateSuite);
            }
            return dateSuites.ToArray();
        }

        #endregion

    }

    /// <summary>
    /// One recent-window setting as read by SetLastIntervals: a name, a length and a distance back
    /// from the reference time.
    /// </summary>
    public class LastInterval
    {
        public string Name { get; private set; }
        public TimeSpan Interval { get; private set; }
        public TimeSpan Offset { get; private set; }

        public LastInterval(string name, TimeSpan interval, TimeSpan offset)
        {
            Name = name;
            Interval = interval;
            Offset = offset;
        }
    }
}
