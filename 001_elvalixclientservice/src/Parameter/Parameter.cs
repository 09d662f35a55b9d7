using System.Collections.Generic;

using daldenia.Equipment;

namespace daldenia.Parameter
{
    /// <summary>
    /// A named parameter. Its type may start as Unknown and be set later, once a value allows
    /// guessing it.
    /// </summary>
    public class Parameter
    {
        public string Name { get; private set; }
        public ParameterType Type { get; private set; }

        public Parameter(string name, ParameterType type)
        {
            this.Name = name;
            this.Type = type;
        }

        public void SetType(ParameterType type)
        {
            this.Type = type;
        }
    }

    /// <summary>
    /// One value of a parameter for one device. Value is mutable so the comparator and
    /// AssociateParameterValue can update it in place.
    /// </summary>
    public class ParameterValue
    {
        public Parameter Parameter { get; private set; }
        public object Value { get; private set; }
        public Device Device { get; private set; }

        public ParameterValue(Parameter parameter, object value, Device device)
        {
            this.Parameter = parameter;
            this.Value = value;
            this.Device = device;
        }

        public void SetValue(object value)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Lookup is a linear search by name, and Add does not check for duplicates. Get returns the
    /// first match, or null.
    /// </summary>
    public class ParameterStorage
    {
        private List<Parameter> Collection = new List<Parameter>();

        public Parameter Get(string parameterName)
        {
            return this.Collection.Find(_parameter =>
            {
                return _parameter.Name == parameterName;
            });
        }

        public bool Has(string parameterName)
        {
            return this.Get(parameterName) != null;
        }

        public Parameter Add(string parameterName, ParameterType parameterType)
        {
            var parameter = new Parameter(parameterName, parameterType);

            this.Collection.Add(parameter);
            return parameter;
        }

    }

    /// <summary>
    /// Values are matched by device Uuid and parameter name, not by object identity. Add does not
    /// check that the pair is new; ParameterManager.AssociateParameterValue updates an existing
    /// pair instead.
    /// </summary>
    public class ParameterValueStorage
    {
        /// <summary>
        /// Exposed as a mutable list so ParameterCollector can snapshot and restore it wholesale.
        /// </summary>
        public List<ParameterValue> Collection { get; private set; } = new List<ParameterValue>();

        public ParameterValue Get(Device device, string parameterName)
        {
            return this.Collection.Find(_value =>
            {
                return _value.Device.Uuid == device.Uuid && _value.Parameter.Name == parameterName;
            });
        }

        public ParameterValue Get(Device device, Parameter parameter)
        {
            return this.Get(device, parameter.Name);
        }

        public bool Has(Device device, Parameter parameter)
        {
            return this.Get(device, parameter) != null;
        }

        public void Add(ParameterValue value)
        {
            this.Collection.Add(value);
        }

        public void Remove(ParameterValue value)
        {
            // Removes by reference, so the instance must come from Collection itself.
            this.Collection.Remove(value);
        }
    }
}
