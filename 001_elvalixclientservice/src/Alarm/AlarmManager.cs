/*
 * Turns one alarm into the dictionary sent to the server. It picks the gate or the device as the
 * alarm's equipment and registers it in a shared QueryDeviceBag. It numbers the data values and
 * converts the throw time to server time. An alarm whose equipment is missing from the storage
 * throws NotFoundDeviceException.
 */
using daldenia.Core;
using daldenia.Core.Time;
using daldenia.Equipment;
using System;
using System.Collections.Generic;

namespace daldenia.Alarm
{
    public class AlarmManager
    {
        public const int NUMBER_OF_DATAS = 6;

        private EquipmentStorage EquipmentStorage;
        private Time TimeManager;
        private Watchdog Watchdog;

        public string[] GateAlarmCodes = new string[]
        {
            "4.107", // Ouverture des 2 portes anormalement longue
            "4.108", // Ouverture Barrière trop longue sans présense véhicule
            "4.112", // Temps d'attente max
            "4.113", // Anomalie en fermeture
            "4.114", // Anomalie en ouverture
            "4.115", // Stop de sécurité
            "4.116", // Seuil de cycle dépassé
            "4.117"
        };

        public AlarmManager(Watchdog watchdog, EquipmentStorage equipmentStorage, Time timeManager)
        {
            this.Watchdog = watchdog;
            this.EquipmentStorage = equipmentStorage;
            this.TimeManager = timeManager;
        }

        public Dictionary<string, object> SerializeAlarm(Alarm alarm, QueryDeviceBag deviceBag)
        {
            // Uses GateUuid only for codes in GateAlarmCodes with a non-null gate, e.g. "4.112"
            // with a gate set; any other alarm uses DeviceUuid.
            string foundDeviceUuid = Array.IndexOf(GateAlarmCodes, alarm.Code) == -1 || alarm.GateUuid == null ? alarm.DeviceUuid : alarm.GateUuid;
            Device device = this.EquipmentStorage.Get(foundDeviceUuid);

            if(device == null)
            {
                throw new NotFoundDeviceException(foundDeviceUuid);
            }

            // Alarms carry only the integer id returned by the bag, and the bag's UUID list goes
            // with the query.
            int deviceId = deviceBag.Add(device.Uuid);
            Dictionary<string, string> datas = new Dictionary<string, string>();

            int dataNumber = 1;
            // Keys start at "1" and stop at the first null, so ["a","b",null,"d"] gives
            // {"1":"a","2":"b"}.
            foreach (string data in alarm.Datas)
            {
                if(data == null)
                {
                    break;
                }

                datas[dataNumber.ToString()] = data;
                dataNumber++;
            }

            return new Dictionary<string, object>(){
                { "code", alarm.Code },
                { "level", alarm.Level },
                { "throwAt", this.TimeManager.ClientToServerAt(alarm.ThrowAt) },
                { "datas", datas },
                { "deviceId", deviceId }
            };
        }
    }
}
