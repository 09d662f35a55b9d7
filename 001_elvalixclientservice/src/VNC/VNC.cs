using System;
using System.Collections.Generic;
using daldenia.Core;
using daldenia.Core.Cygwin;
using daldenia.Database.QueryProvider;
using daldenia.Equipment;

namespace daldenia.VNC
{
    /// <summary>
    /// At most one open tunnel per device UUID, forwarding the device's port 5900 to the requested
    /// local port.
    /// </summary>
    public class VNC
    {
        public const int DEVICE_PORT = 5900;
        public const string PASSWORD_SETTING = "VncPassword";

        private Watchdog Watchdog;
        private Database.Database Database;
        private EquipmentStorage EquipmentStorage;
        private Ssh Ssh;

        private Dictionary<string, VncFlux> Fluxes = new Dictionary<string, VncFlux>();

        public VNC(Watchdog watchdog, Database.Database database, EquipmentStorage equipmentStorage, Ssh ssh)
        {
            this.Watchdog = watchdog;
            this.Database = database;
            this.EquipmentStorage = equipmentStorage;
            this.Ssh = ssh;
        }

        public void OpenFlux(string deviceUuid, int port, OpenFluxCallback successCallback, OpenFluxErrorCallback errorCallback)
        {
            // Early check to fail before the database lookup. It is repeated inside the callback
            // because the lock is released during the lookup.
            lock (this.Fluxes)
            {
                VncFlux running = this.RunningFlux(deviceUuid);
                if (running != null)
                {
                    throw new AlreadyRunningException(running);
                }
            }

            Device device = this.EquipmentStorage.Get(deviceUuid);
            if (device == null)
            {
                throw new NotFoundDeviceException(deviceUuid);
            }

            this.Database.FindDeviceSettings(new Device[] { device }, VNC.PASSWORD_SETTING, (DatabaseDeviceParameter[] passwords) =>
            {
                // With no setting the password is null; if there are several, the first one is
                // used.
                string password = passwords.Length > 0 ? passwords[0].Value : null;
                // Built outside the lock. If another request wins the race, this flux is dropped
                // without being opened.
                VncFlux flux = new VncFlux(device, port, password, this.Ssh.BuildRemotePipe(port, VNC.DEVICE_PORT, device.IpAddress));

                lock (this.Fluxes)
                {
                    // Une demande pour le même équipement a pu ouvrir son tunnel pendant la lecture du mot de passe
                    VncFlux running = this.RunningFlux(deviceUuid);
                    if (running != null)
                    {
                        // The reused flux keeps the other request's port, which may differ from
                        // port.
                        flux = running;
                    }
                    else
                    {
                        // Registered before opening. If Open fails, the entry stays, but
                        // RunningFlux ignores closed ones, so the next request replaces it.
                        this.Fluxes[deviceUuid] = flux;
                        flux.Pipe.Open();
                    }
                }

                if (!flux.Pipe.IsOpen)
                {
                    errorCallback(new Exception("Le tunnel vers l'équipement " + deviceUuid + " n'a pas pu être ouvert"));
                    return;
                }

                this.Watchdog.LogInfo("Tunnel VNC ouvert vers l'équipement " + device.Label + " (port " + port + ")");
                successCallback(flux);
            }, (exception) =>
            {
                errorCallback(exception);
            });
        }

        // Le flux ouvert de l'équipement, null sinon ; sous le verrou de Fluxes
        private VncFlux RunningFlux(string deviceUuid)
        {
            VncFlux flux;
            // A registered but closed flux counts as absent.
            return this.Fluxes.TryGetValue(deviceUuid, out flux) && flux.Pipe.IsOpen ? flux : null;
        }

        /// <summary>
        /// Removed under the lock, closed outside it. An unknown UUID is a no-op.
        /// </summary>
        public void CloseFlux(string deviceUuid)
        {
            VncFlux flux;
            lock (this.Fluxes)
            {
                if (!this.Fluxes.TryGetValue(deviceUuid, out flux))
                {
                    return;
                }
                this.Fluxes.Remove(deviceUuid);
            }

            flux.Pipe.Close();
            this.Watchdog.LogInfo("Tunnel VNC fermé vers l'équipement " + flux.Device.Label);
        }

        public void Stop()
        {
            string[] deviceUuids;
            lock (this.Fluxes)
            {
                // Keys are copied under the lock because CloseFlux removes entries during the
                // loop.
                deviceUuids = new List<string>(this.Fluxes.Keys).ToArray();
            }

            foreach (string deviceUuid in deviceUuids)
            {
                this.Watchdog.Wrap(() => this.CloseFlux(deviceUuid));
            }
            this.Watchdog.LogDebug("Arrêt du gestionnaire VNC");
        }
    }
}
