using System;
using System.Collections.Generic;

using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Database;
using daldenia.Database.QueryProvider;
using daldenia.Dock;
using daldenia.Dock.Request;

namespace daldenia.Equipment
{
    /// <summary>
    /// Reads devices from the database, filters and links them, and stores them when they differ
    /// from the stored set. It then pushes them to the dock server. Collect and sync run as two
    /// separate loops, each every five seconds.
    /// </summary>
    public class EquipmentCollector
    {
        public Task CollectTask { get; private set; }
        public Task SyncTask { get; private set; }

        private Watchdog Watchdog;
        private Database.Database Database;
        private Dock.Client DockClient;
        private EquipmentStorage Storage;

        private bool Debug;

        private TimeSpan ProcessesDelay = TimeSpan.FromSeconds(5);
        private LoopProcess CollectProcess;
        private LoopProcess SyncProcess;
        

        public EquipmentCollector(Watchdog watchdog, Database.Database database, Dock.Client dockClient, EquipmentStorage storage, bool debug)
        {
            this.Watchdog = watchdog;
            this.Database = database;
            this.DockClient = dockClient;
            this.Storage = storage;
            this.Debug = debug;

            this.CollectTask = new Task(watchdog);
            this.SyncTask = new Task(watchdog);

            this.CollectProcess = new LoopProcess(watchdog, TryCollect, "equipment.collect", this.ProcessesDelay);
            this.SyncProcess = new LoopProcess(watchdog, TrySynchronize, "equipment.sync", this.ProcessesDelay);
        }

        public void Start()
        {
            this.CollectProcess.Start();
            this.SyncProcess.Start();
            this.Watchdog.LogDebug("Démarrage du gestionnaire d'équipement effectué");
        }

        public void Stop()
        {
            this.CollectProcess.Stop();
            this.SyncProcess.Stop();
            this.Watchdog.LogDebug("Arrêt du gestionnaire d'équipement effectué");
        }

        /// <summary>
        /// No filtering is applied here; callers get the raw database devices.
        /// </summary>
        public void FindDevices(Action<Device[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Database.FindDevices(successCallback, errorCallback);
        }

        /// <summary>
        /// Overrides the IP address of devices that have an additional address parameter.
        /// Parameters for devices not in the array are ignored, and successCallback runs even if
        /// nothing matched.
        /// </summary>
        private void SetAdditionnalIpAddresses(Device[] devices, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Database.FindAdditionnalDeviceIpAddresses(devices,
                (DatabaseDeviceParameter[] additionnalIpAddresses) =>
                {
                    foreach (DatabaseDeviceParameter parameter in additionnalIpAddresses)
                    {
                        var device = EquipmentStorage.Get(devices, parameter.DeviceId);
                        if (device != null)
                        {
                            device.SetIpAddress(parameter.Value);
                        }
                    }
                    successCallback();
                },
                errorCallback
            );
        }

        private void SetRobotVersions(Device[] devices, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            this.Database.FindRobotVersions(devices,
                (DatabaseDeviceParameter[] robotVersions) =>
                {
                    foreach (DatabaseDeviceParameter version in robotVersions)
                    {
                        var device = EquipmentStorage.Get(devices, version.DeviceId);
                        if (device != null)
                        {
                            device.SetVersion(version.Value);
                        }
                    }
                    successCallback();
                },
                errorCallback
            );
        }

        /// <summary>
        /// Must run after CleanDevices, so only kept devices are linked. A controller id that is
        /// not in the array sets a null controller. Milking station devices are also registered as
        /// robots on their controller, which CleanControllers relies on.
        /// </summary>
        private void AssociateDeviceController(Device[] devices)
        {
            foreach (var device in devices)
            {
                if (!device.ControllerId.HasValue)
                {
                    continue;
                }

                var controller = EquipmentStorage.Get(devices, device.ControllerId.Value);
                device.SetController(controller);

                if (controller != null && device.Type == "DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice")
                {
                    controller.AddRobot(device);
                }
            }
        }

        /// <summary>
        /// Returns an empty array when no computer device exists, which drops everything else.
        /// Otherwise the computer device comes first, followed by controllers, milking stations and
        /// gates in input order. All other types are discarded.
        /// </summary>
        private Device[] CleanDevices(Device[] devices)
        {
            var list = new List<Device>();

            var computerDevice = Array.Find(devices, device => device.Type == "DeLaval.DDM.CommonApp.Platform.BO.Devices.ComputerDevice" || device.Type == "DeLaval.DDM.CommonApp.Platform.BO.Devices.DdmComputerDevice");
            if (computerDevice == null)
            {
                return list.ToArray();
            }
            list.Add(computerDevice);

            foreach (var device in devices)
            {
                if (device.Type == "DeLaval.DDM.Devices.Vms.VmsDevice.VmsController")
                {
                    list.Add(device);

                    var alproDevice = Array.Find(devices, _device => _device.Type == "DeLaval.DDM.Devices.Module.ALPRO.ALPROWEDevice");
                    if (alproDevice != null)
                    {
                        // Every kept controller takes the IP address of the first device of the
                        // type searched here, so with several controllers they all share that
                        // address.
                        device.SetIpAddress(alproDevice.IpAddress);
                    }
                }
                else
                if (device.Type == "DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice" || device.Type == "DeLaval.DDM.Devices.Vms.VmsDevice.AnimalTraffic.SmartGate")
                {
                    list.Add(device);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Drops controllers with no robot attached. It must run after AssociateDeviceController,
        /// since Robots is only filled there.
        /// </summary>
        private Device[] CleanControllers(Device[] devices)
        {
            var list = new List<Device>();

            foreach (var device in devices)
            {
                if (device.Type == "DeLaval.DDM.Devices.Vms.VmsDevice.VmsController" && device.Robots.Length == 0)
                {
                    continue;
                }

                list.Add(device);
            }

            return list.ToArray();
        }

        /// <summary>
        /// The callbacks are chained: find devices, clean them, set extra IPs, set versions, link
        /// controllers, drop empty controllers, then compare. Any database error aborts the collect
        /// task.
        /// </summary>
        private void TryCollect()
        {
            // Skips while a previous collect is running or the database is not ready; the loop
            // tries again five seconds later.
            if (this.CollectTask.InProgress || !this.Database.Ready)
            {
                return;
            }

            this.CollectTask.Start();
            Action<DatabaseQueryException> errorCallback = (DatabaseQueryException e) => { this.Watchdog.LogError(e); this.CollectTask.Abort(); };

            this.FindDevices(
                (Device[] devices) =>
            {
                devices = this.CleanDevices(devices);
                this.SetAdditionnalIpAddresses(
                    devices,
                    () =>
                {
                    this.SetRobotVersions(
                        devices,
                        () =>
                        {
                            this.AssociateDeviceController(devices);

                            devices = this.CleanControllers(devices);
                            var comparator = new DeviceComparator(this.Storage.Devices, devices);

                            if (comparator.HasChange)
                            {
                                // The stored devices are replaced only on change. The sync task is
                                // reset so TrySynchronize sends again despite an earlier success.
                                this.Storage.SetDevices(devices);
                                // CollectTask must be marked successful before TrySynchronize is
                                // called, since TrySynchronize refuses to run otherwise.
                                this.CollectTask.Success();

                                this.SyncTask.Reset();
                                this.TrySynchronize();
                                return;
                            }

                            this.CollectTask.Success();
                        },
                        errorCallback
                    );
                },
                    errorCallback
                );
            },
            errorCallback
            );
        }

        private void TrySynchronize()
        {
            // Sends at most once per successful sync. A successful SyncTask blocks resending until
            // a collected change or a disconnect resets it.
            if (this.SyncTask.InProgress || this.SyncTask.Successful || !this.DockClient.Authenticated || !this.CollectTask.Successful || !this.Storage.HasDevice)
            {
                return;
            }

            this.SyncTask.Start();
            this.Watchdog.LogInfo("Synchronisation des équipements vers le serveur en cours ... ");

            var serializedDevices = new List<Dictionary<string, object>>();
            var serializedInstallations = new List<Dictionary<string, object>>();

            foreach (var device in this.Storage.Devices)
            {
                serializedDevices.Add(device.SerializeAsDevice(this.Debug));

                // Only controller-category devices are also sent as installations.
                if (device.Category == Device.CATEGORY_CONTROLLER)
                {
                    serializedInstallations.Add(device.SerializeAsInstallation(this.Debug));
                }
            }

            var query = new ClientQuery(
                "equipment.sync",
                (ServerResponse response) =>
                {
                    this.SyncTask.Success();
                    this.Watchdog.LogInfo("Synchronisation des équipements vers le serveur effectuée avec succès");
                },
                (ErrorResponse error) =>
                {
                    this.SyncTask.Abort();
                    this.Watchdog.LogError(string.Format("Synchronisation des équipements vers le serveur échouée (raison: {0})", error.Reason));
                }
            );

            query.AddData("devices", serializedDevices);
            query.AddData("installations", serializedInstallations);

            this.DockClient.SendQuery(query);
        }

        public void OnDockClientDisconnectWrapper(object sender, DisconnectEventArgs args)
        {
            // Resetting on disconnect makes the next authenticated connection resend the device
            // list.
            this.Watchdog.Wrap(() => { this.SyncTask.Reset(); });
        }

        public void OnDockClientAuthenticationWrapper(object sender, AuthenticationEventArgs args)
        {
            // Sends as soon as authentication succeeds instead of waiting for the next loop tick.
            this.Watchdog.Wrap(() => { this.TrySynchronize(); });
        }
    }
}
