using System.Collections.Generic;

namespace daldenia.Equipment
{
    /// <summary>
    /// Splits two device snapshots by Id into created, deleted, remained and updated sets. The cost
    /// grows with the product of the two list lengths.
    /// </summary>
    public class DeviceComparator
    {
        public Device[] Created { get; private set; }
        public Device[] Deleted { get; private set; }
        public Device[] Remained { get; private set; }
        public Device[] Updated { get; private set; }

        /// <summary>
        /// Remained alone is not a change; only creations, deletions or field changes count.
        /// </summary>
        public bool HasChange
        {
            get { return (this.Created.Length != 0 || this.Deleted.Length != 0 || this.Updated.Length != 0); }
        }

        public DeviceComparator(Device[] oldDevices, Device[] newDevices)
        {
            var created = new List<Device>();
            var deleted = new List<Device>();
            var remained = new List<Device>();
            var updated = new List<Device>();

            foreach (Device oldDevice in oldDevices)
            {
                bool device_found = false;

                foreach (Device newDevice in newDevices)
                {
                    if (oldDevice.Id == newDevice.Id)
                    {
                        // Remained and Updated hold the old instance, so they carry the previous
                        // Label, IpAddress and Actived values.
                        remained.Add(oldDevice);

                        // Only Label, IpAddress and Actived are compared; a difference in any
                        // other field does not mark a device as updated.
                        if (oldDevice.Label != newDevice.Label || oldDevice.IpAddress != newDevice.IpAddress || oldDevice.Actived != newDevice.Actived)
                        {
                            updated.Add(oldDevice);
                        }

                        device_found = true;
                    }
                }

                if (!device_found)
                {
                    deleted.Add(oldDevice);
                }
            }

            // A second pass is needed because the first one only walks old devices and cannot see
            // ids that exist only in the new list.
            foreach (Device newDevice in newDevices)
            {
                bool device_found = false;

                foreach (Device oldDevice in oldDevices)
                {
                    if (newDevice.Id == oldDevice.Id)
                    {
                        device_found = true;
                    }
                }

                if (!device_found)
                {
                    created.Add(newDevice);
                }
            }

            this.Created = created.ToArray();
            this.Deleted = deleted.ToArray();
            this.Remained = remained.ToArray();
            this.Updated = updated.ToArray();
        }
    }
}
