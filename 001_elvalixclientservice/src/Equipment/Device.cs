using System.Collections.Generic;

namespace daldenia.Equipment
{
    public class Device
    {
        private const string COMPUTER_TYPE = "DeLaval.DDM.CommonApp.Platform.BO.Devices.ComputerDevice";
        private const string COMPUTER_ALT_TYPE = "DeLaval.DDM.CommonApp.Platform.BO.Devices.DdmComputerDevice";
        private const string CONTROLLER_TYPE = "DeLaval.DDM.Devices.Vms.VmsDevice.VmsController";
        private const string ROBOT_TYPE = "DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice";
        private const string GATE_TYPE = "DeLaval.DDM.Devices.Vms.VmsDevice.AnimalTraffic.SmartGate";

        public const string CATEGORY_COMPUTER = "computer";
        public const string CATEGORY_CONTROLLER = "controller";
        public const string CATEGORY_ROBOT = "robot";
        public const string CATEGORY_GATE = "gate";

        public int Id { get; private set; }
        public string Uuid { get; private set; }
        public string Label { get; private set; }
        public string Type { get; private set; }
        public string IpAddress { get; private set; }
        public bool Actived { get; private set; }
        public int? ControllerId { get; private set; }
        public string Version { get; private set; }
        public Device Controller { get; private set; }

        private List<Device> RobotList = new List<Device>();

        public Device[] Robots
        {
            get { return this.RobotList.ToArray(); }
        }

        public string Category
        {
            get
            {
                switch (this.Type)
                {
                    case COMPUTER_TYPE:
                    case COMPUTER_ALT_TYPE:
                        return CATEGORY_COMPUTER;
                    case CONTROLLER_TYPE:
                        return CATEGORY_CONTROLLER;
                    case ROBOT_TYPE:
                        return CATEGORY_ROBOT;
                    case GATE_TYPE:
                        return CATEGORY_GATE;
                    default:
                        return null;
                }
            }
        }

        public Device(int id, string uuid, string label, string type, string ipAddress, bool isActive, int? controllerId)
        {
            this.Id = id;
            this.Uuid = uuid;
            this.Label = label;
            this.Type = type;
            this.IpAddress = ipAddress;
            this.Actived = isActive;
            this.ControllerId = controllerId;
        }

        public void SetIpAddress(string ipAddress)
        {
            this.IpAddress = ipAddress;
        }

        public void SetVersion(string version)
        {
            this.Version = version;
        }

        public void SetController(Device controller)
        {
            this.Controller = controller;
        }

        public void AddRobot(Device robot)
        {
            if (robot == null || this.RobotList.Contains(robot))
            {
                return;
            }

            this.RobotList.Add(robot);
        }

        public Dictionary<string, object> SerializeAsDevice(bool debug)
        {
            var data = new Dictionary<string, object>()
            {
                { "uuid", this.Uuid },
                { "label", this.Label },
                { "category", this.Category },
                { "ipAddress", this.IpAddress },
                { "version", this.Version },
                { "active", this.Actived },
                { "controllerUuid", this.Controller == null ? null : this.Controller.Uuid }
            };

            if (debug)
            {
                data["id"] = this.Id;
                data["type"] = this.Type;
            }

            return data;
        }

        public Dictionary<string, object> SerializeAsInstallation(bool debug)
        {
            var robotUuids = new List<string>();
            foreach (var robot in this.RobotList)
            {
                robotUuids.Add(robot.Uuid);
            }

            var data = new Dictionary<string, object>()
            {
                { "uuid", this.Uuid },
                { "label", this.Label },
                { "robotUuids", robotUuids }
            };

            if (debug)
            {
                data["id"] = this.Id;
                data["type"] = this.Type;
            }

            return data;
        }
    }
}
