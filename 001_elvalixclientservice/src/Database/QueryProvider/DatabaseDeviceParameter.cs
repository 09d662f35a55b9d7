/*
 * Holds one device setting value read from the database, paired with the numeric identifier of the
 * device that owns it.
 */
namespace daldenia.Database.QueryProvider
{
    public class DatabaseDeviceParameter
    {
        public int DeviceId { get; private set; }
        public string Value { get; private set; }

        public DatabaseDeviceParameter(int deviceId, string value)
        {
            this.DeviceId = deviceId;
            this.Value = value;
        }
    }
}
