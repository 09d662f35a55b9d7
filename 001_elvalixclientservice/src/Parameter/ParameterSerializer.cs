using System.Collections.Generic;

using daldenia.Equipment;

namespace daldenia.Parameter
{
    /// <summary>
    /// Builds the payload: one entry per parameter, whose per-device values refer to a device
    /// index. It also builds the list of device uuids those indexes point into.
    /// </summary>
    public class ParameterSerializer
    {
        private Dictionary<string, int> DeviceCollection = new Dictionary<string, int>();
        private List<SerializedParameterValue> Collection = new List<SerializedParameterValue>();

        public ParameterSerializer()
        {
        }

        private SerializedParameterValue Get(Parameter parameter)
        {
            var item = this.Collection.Find(_data => _data.Name == parameter.Name);

            if (item != null)
            {
                return item;
            }

            item = new SerializedParameterValue(parameter);
            this.Collection.Add(item);

            return item;
        }

        /// <summary>
        /// Indexes are assigned in order of first appearance; devices A, B, A get 0, 1, 0.
        /// </summary>
        public int GetDeviceIndex(Device device)
        {
            if (this.DeviceCollection.ContainsKey(device.Uuid))
            {
                return this.DeviceCollection[device.Uuid];
            }
            var deviceIndex = this.DeviceCollection.Count;
            this.DeviceCollection[device.Uuid] = deviceIndex;

            return deviceIndex;
        }

        public void AddUpdated(ParameterValue parameterValue)
        {
            var serializedValue = this.Get(parameterValue.Parameter);
            var deviceIndex = this.GetDeviceIndex(parameterValue.Device);

            serializedValue.AddUpdated(deviceIndex, parameterValue.Value);
        }

        public void AddRemoved(ParameterValue parameterValue)
        {
            var serializedValue = this.Get(parameterValue.Parameter);
            var deviceIndex = this.GetDeviceIndex(parameterValue.Device);

            serializedValue.AddRemoved(deviceIndex);
        }

        /// <summary>
        /// The device list is sorted by index, so position i holds the uuid for index i.
        /// </summary>
        public Dictionary<string, object> Dump()
        {
            var collection = new List<Dictionary<string, object>>();
            var deviceSortedCollection = new SortedDictionary<int, object>();

            foreach (SerializedParameterValue serializedParameterValue in this.Collection)
            {
                collection.Add(serializedParameterValue.Dump());
            }

            foreach (KeyValuePair<string, int> deviceRef in this.DeviceCollection)
            {
                deviceSortedCollection[deviceRef.Value] = deviceRef.Key;
            }

            return new Dictionary<string, object>()
            {
                { "values", collection },
                { "devices", deviceSortedCollection.Values },
            };
        }
    }

    /// <summary>
    /// Name and Type are copied when the entry is first created, so later type changes on the
    /// Parameter are not reflected.
    /// </summary>
    class SerializedParameterValue
    {
        public string Name { get; private set; }
        private ParameterType Type;
        private Dictionary<int, object> Updated = new Dictionary<int, object>();
        private List<int> Removed = new List<int>();

        public SerializedParameterValue(Parameter parameter)
        {
            this.Name = parameter.Name;
            this.Type = parameter.Type;
        }

        /// <summary>
        /// A second update for the same device overwrites the first.
        /// </summary>
        public void AddUpdated(int deviceIndex, object value)
        {
            this.Updated[deviceIndex] = value;
        }

        public void AddRemoved(int deviceIndex)
        {
            // Removal indexes are not deduplicated.
            this.Removed.Add(deviceIndex);
        }

        public Dictionary<string, object> Dump()
        {
            return new Dictionary<string, object>()
            {
                { "name", this.Name },
                { "type", this.Type },
                { "updated", this.Updated },
                { "removed", this.Removed },
            };
        }
    }
}
