using System;
using System.Collections.Generic;
using System.Globalization;

using daldenia.Core;
using daldenia.Equipment;
using Newtonsoft.Json.Linq;

namespace daldenia.Parameter
{
    /// <summary>
    /// Builds parameters and their values from the config and formats raw database strings
    /// according to parameter type. It also writes accepted values back to the config.
    /// </summary>
    public class ParameterManager
    {
        public Task InitialisationTask { get; private set; }
        public EquipmentStorage EquipmentStorage;

        public ParameterStorage ParameterStorage;

        public ParameterValueStorage ParameterValueStorage;

        Watchdog Watchdog;
        Config.Config Config;

        public ParameterManager(
            Watchdog watchdog,
            Config.Config config,
            EquipmentStorage equipmentStorage,
            ParameterStorage parameterStorage,
            ParameterValueStorage parameterValueStorage
        )
        {
            this.Watchdog = watchdog;
            this.Config = config;
            this.EquipmentStorage = equipmentStorage;
            this.ParameterStorage = parameterStorage;
            this.ParameterValueStorage = parameterValueStorage;


            this.InitialisationTask = new Task(watchdog);
            // Parameter definitions are loaded at construction; their values are loaded only once
            // equipment is known.
            this.PopulateParameters();
        }

        private void PopulateParameters()
        {
            foreach (KeyValuePair<string, Dictionary<string, object>> data in this.Config.Parameters)
            {
                string name = data.Key;
                Dictionary<string, object> parameterConfigData = data.Value;

                // The type is stored in the config as an integer and cast to ParameterType. A
                // missing key or non-numeric text throws here.
                this.ParameterStorage.Add(name, (ParameterType)int.Parse(parameterConfigData[daldenia.Config.Config.KEY_PARAMETER_TYPE].ToString()));
            }
        }

        /// <summary>
        /// Runs once. Values need devices resolved by uuid, so they are loaded after a successful
        /// equipment sync. Entries whose device has no uuid, or is no longer stored, are skipped.
        /// </summary>
        private void OnEquipmentCollect()
        {
            if (this.InitialisationTask.Successful || this.InitialisationTask.InProgress)
            {
                return;
            }

            foreach (KeyValuePair<string, Dictionary<string, object>> data in this.Config.Parameters)
            {
                string name = data.Key;
                Dictionary<string, object> parameterConfigData = data.Value;
                // Values are keyed by an index into Config.ParameterDevices, not by device.
                var values = ((JObject)parameterConfigData[daldenia.Config.Config.KEY_PARAMETER_VALUES]).ToObject<Dictionary<int, object>>();

                Parameter parameter = this.ParameterStorage.Get(name);
                if (parameter == null)
                {
                    continue;
                }

                foreach (KeyValuePair<int, object> valueAndDeviceIndex in values)
                {
                    int deviceIndex = valueAndDeviceIndex.Key;
                    object value = valueAndDeviceIndex.Value;
                    Dictionary<string, object> deviceConfigData = this.Config.ParameterDevices[deviceIndex];

                    if (!deviceConfigData.ContainsKey("uuid"))
                    {
                        continue;
                    }

                    string uuid = deviceConfigData["uuid"].ToString();
                    Device device = this.EquipmentStorage.Get(uuid);

                    if (device == null)
                    {
                        continue;
                    }

                    this.CreateAndAssociateParameterValue(parameter, value, device);
                    deviceIndex++;
                }
            }

            this.InitialisationTask.Success();
        }

        public void OnEquipmentSyncWrapper(object sender, SuccessEventArgs args)
        {
            this.Watchdog.Wrap(() =>
            {
                // A failed equipment sync leaves initialisation pending until the next success.
                if (!args.Success)
                {
                    return;
                }

                this.OnEquipmentCollect();
            });
        }

        /// <summary>
        /// Keeps one value per device and parameter name. An existing entry is updated in place,
        /// and the incoming instance is not stored.
        /// </summary>
        public void AssociateParameterValue(ParameterValue value)
        {
            Parameter parameter = value.Parameter;
            Device device = value.Device;

            ParameterValue existingValue = this.ParameterValueStorage.Get(device, parameter);

            if (existingValue == null)
            {
                this.ParameterValueStorage.Add(value);
            }
            else
            {
                existingValue.SetValue(value.Value);
            }
        }

        /// <summary>
        /// Normalises a raw value for its parameter type. For Boolean, "true" in any case gives
        /// true and anything else false. For Number, a comma decimal is accepted, e.g. "12,5" gives
        /// 12.5, while "true", "false" and empty give null.
        /// </summary>
        private object FormatValue(Parameter parameter, object value)
        {
            if (value == null)
            {
                return null;
            }

            if (parameter.Type == ParameterType.Boolean)
            {
                return value.ToString().ToLower() == "true";
            }
            else
            if (parameter.Type == ParameterType.Number)
            {
                if (value.ToString() == "true" || value.ToString() == "false" || value.ToString() == "")
                {
                    return null;
                }

                try
                {
                    var numValue = double.Parse(value.ToString().Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);

                    // Numbers above int.MaxValue are kept as text, e.g. 3000000000 becomes
                    // "3000000000".
                    if (numValue > int.MaxValue)
                    {
                        return numValue.ToString();
                    }
                    return numValue;
                }
                catch (FormatException e)
                {
                    // An unparsable number is logged, then kept as its string by the return below.
                    Watchdog.LogCritical("La valeur \"" + value.ToString() + "\" n'est pas un nombre valide (paramètre: " + parameter.Name + ")");
                    Watchdog.LogCritical(e.ToString());
                }
            }

            return value.ToString();
        }

        public ParameterValue CreateParameterValue(Parameter parameter, object value, Device device)
        {
            return new ParameterValue(parameter, this.FormatValue(parameter, value), device);
        }

        public void CreateAndAssociateParameterValue(Parameter parameter, object value, Device device)
        {
            var newValue = this.CreateParameterValue(parameter, value, device);
            this.AssociateParameterValue(newValue);
        }

        public void DumpToConfig()
        {
            this.Config.SetParameterValues(this.ParameterValueStorage.Collection.ToArray());
        }

        /// <summary>
        /// Empty text stays Unknown so that a later non-empty value can still set the type.
        /// </summary>
        public ParameterType GuessParameterType(string value)
        {
            if (value == null || value.Trim() == "")
            {
                return ParameterType.Unknown;
            }

            // Lowercased so that "True" and "FALSE" are also taken as Boolean.
            value = value.ToLower();

            if (value == "false" || value == "true")
            {
                return ParameterType.Boolean;
            }

            // NumberStyles.Any with the invariant culture also accepts forms such as " 42 " or
            // "1e3".
            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out _))
            {
                return ParameterType.Number;
            }

            return ParameterType.String;
        }

        public Parameter CreateParameterByValue(string name, string value)
        {
            var type = this.GuessParameterType(value);
            var parameter = this.ParameterStorage.Add(name, type);

            return parameter;
        }
    }
}
