/*
 * Holds one time window twice over: its bounds in client time and the same bounds in server time,
 * plus an optional name that BuildLastDateSuites sets for recent windows.
 */
using System;

namespace daldenia.Performance
{
    public class DateSuite
    {

        public DateTime FromAt { get; private set; }
        public DateTime ToAt { get; private set; }
        public DateTime ServerFromAt { get; private set; }
        public DateTime ServerToAt { get; private set; }
        public string Name { get; private set; }

        public DateSuite(DateTime fromAt, DateTime toAt, DateTime serverFromAt, DateTime serverToAt, string name = null)
        {
            FromAt = fromAt;
            ToAt = toAt;
            ServerFromAt = serverFromAt;
            ServerToAt = serverToAt;
            Name = name;
        }

    }
}
