/*
 * Carries the numeric reason why sending an alarm batch failed.
 */
namespace daldenia.Alarm
{
    public class AlarmSyncError
    {
        public const int LAST_AT_CONFIRMATION_MISSING = 1;
        public const int QUERY_SERVER_FAIL = 2;

        public int Reason { get; private set; }

        public AlarmSyncError(int reason)
        {
            this.Reason = reason;
        }
    }
}
