/*
 * Extends a time window with the devices it covers and the measure values that the database
 * lookups fill in, keyed by measure name. Setting the same measure again overwrites the earlier
 * value.
 */
using daldenia.Equipment;
using System;
using System.Collections.Generic;

namespace daldenia.Performance
{
    public class Performance : DateSuite
    {

        public Device[] Devices { get; private set; } = new Device[] { };
        public Dictionary<string, double?> MeasureValues { get; private set; } = new Dictionary<string, double?>();

        public Performance(DateTime fromAt, DateTime toAt, DateTime serverFromAt, DateTime serverToAt, Device[] devices, string name = null) : base(fromAt, toAt, serverFromAt, serverToAt, name)
        {
            Devices = devices;
        }

        public void SetMeasureValue(PerformanceMeasure measure, double? value)
        {
            MeasureValues[measure.Name] = value;
        }

    }
}
