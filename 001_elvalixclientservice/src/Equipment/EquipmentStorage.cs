using System;
using System.Collections.Generic;

using daldenia.Core;
using daldenia.Core.Sync;

namespace daldenia.Equipment
{
    public class EquipmentStorage : Storage
    {
        public Device[] Devices { get; private set; } = new Device[] { };

        public bool HasDevice
        {
            get { return this.Devices.Length > 0; }
        }

        public Device[] Robots
        {
            get { return this.GetByCategory(Device.CATEGORY_ROBOT); }
        }

        public Device[] Controllers
        {
            get { return this.GetByCategory(Device.CATEGORY_CONTROLLER); }
        }

        public Device Computer
        {
            get { return Array.Find(this.Devices, device => device.Category == Device.CATEGORY_COMPUTER); }
        }

        public EquipmentStorage(Watchdog watchdog) : base(watchdog)
        {
        }

        public void SetDevices(Device[] devices)
        {
            this.Devices = devices ?? new Device[] { };

            if (!this.Initialized)
            {
                this.Initialization();
            }
        }

        public Device Get(string uuid)
        {
            if (uuid == null)
            {
                return null;
            }

            return Array.Find(this.Devices, device => String.Equals(device.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        }

        public Device Get(int id)
        {
            return Get(this.Devices, id);
        }

        public static Device Get(Device[] devices, int id)
        {
            return Array.Find(devices, device => device.Id == id);
        }

        private Device[] GetByCategory(string category)
        {
            var list = new List<Device>();
            foreach (var device in this.Devices)
            {
                if (device.Category == category)
                {
                    list.Add(device);
                }
            }

            return list.ToArray();
        }
    }
}
