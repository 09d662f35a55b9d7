/*
 * Pairs an IP address string with a device id; both are fixed at construction.
 */
namespace daldenia.Equipment
{
    public class AdditionnalIpAddress
    {
        public int DeviceId { get; private set; }
        public string IpAddress { get; private set; }

        /// <summary>
        /// Stores both values as given, without checking or parsing the ip string.
        /// </summary>
        public AdditionnalIpAddress(int deviceId, string ip)
        {
            DeviceId = deviceId;
            IpAddress = ip;
        }
    }
}
