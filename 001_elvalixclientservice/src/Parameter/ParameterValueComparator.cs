using System.Collections.Generic;

using daldenia.Equipment;

namespace daldenia.Parameter
{
    /// <summary>
    /// Diffs the stored values against freshly collected ones, matching on parameter name and
    /// device Uuid.
    /// </summary>
    public class ParameterValueComparator
    {
        public List<ParameterValue> Added { get; private set; } = new List<ParameterValue>();
        public List<ParameterValue> Updated { get; private set; } = new List<ParameterValue>();
        public List<ParameterValue> Removed { get; private set; } = new List<ParameterValue>();

        public ParameterValueComparator(ParameterValue[] oldParameterValues, ParameterValue[] newParameterValues, Device[] Devices)
        {
            List<string> DevicesUuidList = new List<string>();

            foreach (Device device in Devices)
            {
                DevicesUuidList.Add(device.Uuid);
            }

            foreach (ParameterValue oldValue in oldParameterValues)
            {
                bool found = false;
                foreach (ParameterValue newValue in newParameterValues)
                {
                    if (oldValue.Parameter.Name == newValue.Parameter.Name && oldValue.Device.Uuid == newValue.Device.Uuid)
                    {
                        // Changed old values are updated in place, which is why ParameterCollector
                        // snapshots storage first. object.Equals compares boxed values, so a
                        // double 1 and a string "1" differ.
                        if (!object.Equals(oldValue.Value, newValue.Value))
                        {
                            this.Updated.Add(oldValue);
                            oldValue.SetValue(newValue.Value);
                        }
                        found = true;
                        break;
                    }
                }

                // Values of devices missing from the current device list are kept rather than
                // reported as removed.
                if (!found && DevicesUuidList.IndexOf(oldValue.Device.Uuid) != -1)
                {
                    this.Removed.Add(oldValue);
                }
            }

            foreach (ParameterValue newValue in newParameterValues)
            {
                bool found = false;
                foreach (ParameterValue oldValue in oldParameterValues)
                {
                    if (oldValue.Parameter.Name == newValue.Parameter.Name && oldValue.Device.Uuid == newValue.Device.Uuid)
                    {
                        found = true;
                        break;
                    }
                }

                // Added holds the new instances, which are not yet in any storage.
                if (!found)
                {
                    this.Added.Add(newValue);
                }
            }
        }

        public bool HasChange()
        {
            return this.Added.Count > 0 || this.Removed.Count > 0 || this.Updated.Count > 0;
        }
    }
}
