using System.Collections.Generic;

using daldenia.Equipment;

namespace daldenia.Statement
{
    /**
     * Compteur de service (ServiceTimer de la base de données)
     */
    public class Counter
    {
        public int Id { get; private set; }
        public string Label { get; private set; }
        public string Type { get; private set; }
        public int? DeviceId { get; private set; }
        public double? Value { get; private set; }
        public double? Limit { get; private set; }

        /// <summary>
        /// The name becomes Label, elapsedCount becomes Value, and limitCount becomes Limit.
        /// </summary>
        public Counter(int id, string name, string type, int? deviceId, double? elapsedCount, double? limitCount)
        {
            this.Id = id;
            this.Label = name;
            this.Type = type;
            this.DeviceId = deviceId;
            this.Value = elapsedCount;
            this.Limit = limitCount;
        }

        /// <summary>
        /// device is null when the counter has no DeviceId or the device is unknown, and deviceUuid
        /// is then null. DeviceId itself is not sent.
        /// </summary>
        public Dictionary<string, object> Serialize(Device device)
        {
            return new Dictionary<string, object>()
            {
                { "id", this.Id },
                { "label", this.Label },
                { "type", this.Type },
                { "value", this.Value },
                { "limit", this.Limit },
                { "deviceUuid", device == null ? null : device.Uuid }
            };
        }
    }
}
