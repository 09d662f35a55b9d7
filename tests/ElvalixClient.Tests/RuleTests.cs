using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using daldenia.Alarm;
using daldenia.Core;
using daldenia.Core.Process;
using daldenia.Core.Time;
using daldenia.Equipment;
using daldenia.Parameter;
using daldenia.Performance;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElvalixClient.Tests
{
    // The rules the collectors of issue 4 rest on, called directly.
    public class RuleTests
    {
        private const string RobotType = "DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice";

        private readonly Watchdog Watchdog = new Watchdog();

        [Fact]
        public void DeviceComparatorFindsCreatedDeletedAndUpdatedDevices()
        {
            // Against old: 1 is unchanged, 2 has a new label, 3 a new IP, 4 is deactivated, 5 is
            // dropped and 6 is new.
            Device[] old = { Robot(1), Robot(2), Robot(3), Robot(4), Robot(5) };
            Device[] current = { Robot(1), Robot(2, label: "VMS 2 bis"), Robot(3, ip: "10.0.0.9"), Robot(4, active: false), Robot(6) };

            DeviceComparator comparator = new DeviceComparator(old, current);

            Assert.Equal(new[] { 6 }, comparator.Created.Select(d => d.Id));
            Assert.Equal(new[] { 5 }, comparator.Deleted.Select(d => d.Id));
            Assert.Equal(new[] { 2, 3, 4 }, comparator.Updated.Select(d => d.Id));
            // Remained holds every id present on both sides, the unchanged one as well as the
            // updated ones.
            Assert.Equal(new[] { 1, 2, 3, 4 }, comparator.Remained.Select(d => d.Id));
            Assert.True(comparator.HasChange);
            // Fresh instances with equal fields give no change, so devices are compared by value,
            // not by reference.
            Assert.False(new DeviceComparator(old, old.Select(d => Robot(d.Id)).ToArray()).HasChange);
        }

        [Fact]
        public void ParameterComparatorFindsAddedUpdatedAndRemovedValuesOfKnownDevices()
        {
            // gone is left out of the known devices, so its vanished value must not be reported as
            // removed.
            Device robot1 = Robot(3), robot2 = Robot(4), gone = Robot(9);
            ParameterValue label = Value("StationLabel", robot1, "North");
            ParameterValue removed = Value("MaxMilkingsPerDay", robot1, 4f);
            ParameterValue ofGoneDevice = Value("MaxMilkingsPerDay", gone, 4f);
            ParameterValue[] old = { label, Value("TeatSprayAmount", robot1, 5.5f), removed, Value("MaxMilkingsPerDay", robot2, 4f), ofGoneDevice };
            ParameterValue added = Value("MilkingPermission", robot1, true);
            ParameterValue[] current = { Value("StationLabel", robot1, "South"), Value("TeatSprayAmount", robot1, 5.5f), Value("MaxMilkingsPerDay", robot2, 4f), added };

            ParameterValueComparator comparator = new ParameterValueComparator(old, current, new[] { robot1, robot2 });

            Assert.Equal(new[] { added }, comparator.Added);
            Assert.Equal(new[] { label }, comparator.Updated);
            // Updated yields the old instance with the current value written into it.
            Assert.Equal("South", label.Value);
            Assert.Equal(new[] { removed }, comparator.Removed);
            Assert.False(new ParameterValueComparator(current, current, new[] { robot1, robot2 }).HasChange());
        }

        [Theory]
        [InlineData("True", ParameterType.Boolean, true)]
        [InlineData("5,5", ParameterType.Number, 5.5f)]
        [InlineData("16777217", ParameterType.Number, 16777217d)]
        [InlineData("VMS 1 - North", ParameterType.String, "VMS 1 - North")]
        [InlineData(" ", ParameterType.Unknown, " ")]
        [InlineData(null, ParameterType.Unknown, null)]
        public void ParameterTypeIsGuessedFromTheValueWhichIsFormattedByIt(string raw, ParameterType type, object expected)
        {
            ParameterManager manager = this.ParameterManager();

            Parameter parameter = manager.CreateParameterByValue("Setting", raw);

            Assert.Equal(type, parameter.Type);
            // The JSON texts are compared because the boxed value's type (float or double) may
            // differ from the expected one.
            Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(manager.CreateParameterValue(parameter, raw, Robot(3)).Value));
        }

        [Fact]
        public void NumberSettingThatReceivesABooleanOrNothingIsSentAsNull()
        {
            ParameterManager manager = this.ParameterManager();
            Parameter number = new Parameter("TeatSprayAmount", ParameterType.Number);

            // Only a number is accepted for a Number parameter; any other text becomes null.
            Assert.Null(manager.CreateParameterValue(number, "true", Robot(3)).Value);
        }

        [Fact]
        public void GateAlarmsGoToTheGateOthersToTheirDeviceWithDatasUpToTheFirstNullAndServerTime()
        {
            EquipmentStorage storage = new EquipmentStorage(this.Watchdog);
            storage.SetDevices(new[] { Robot(3, Farm.Robot1Uuid), Robot(2, Farm.ControllerUuid), Robot(5, Farm.GateUuid) });
            DateTime at = new DateTime(2026, 3, 1, 8, 0, 0);
            Time time = new Time(this.Watchdog);
            // The server's clock is one hour ahead of the client's, so an alarm raised at client
            // time at is sent as at + 1h.
            time.SetReferences(at.AddHours(1), at);
            AlarmManager manager = new AlarmManager(this.Watchdog, storage, time);
            QueryDeviceBag bag = new QueryDeviceBag();

            // Code 4.107 goes to the gate only when there is one; any other code stays on its
            // device even if a gate is given.
            var cases = new[]
            {
                new { Code = "4.107", Device = Farm.ControllerUuid, Gate = Farm.GateUuid, Expected = Farm.GateUuid },
                new { Code = "4.107", Device = Farm.ControllerUuid, Gate = (string)null, Expected = Farm.ControllerUuid },
                new { Code = "1.5", Device = Farm.Robot1Uuid, Gate = Farm.GateUuid, Expected = Farm.Robot1Uuid }
            };
            foreach (var c in cases)
            {
                // Six data slots, all empty.
                Dictionary<string, object> alarm = manager.SerializeAlarm(new Alarm(1, c.Code, 2, at, new string[6], c.Device, c.Gate), bag);
                // deviceId is an index into the bag's Uuids.
                Assert.Equal(c.Expected, bag.Uuids[(int)alarm["deviceId"]]);
            }

            Dictionary<string, object> serialized = manager.SerializeAlarm(new Alarm(2, "1.5", 3, at, new[] { "LF", "12", null, "after", null, null }, Farm.Robot1Uuid, null), bag);
            // Keys start at "1", and reading stops at the first null, so "after" in slot 4 is
            // dropped.
            Assert.Equal(new Dictionary<string, string> { { "1", "LF" }, { "2", "12" } }, serialized["datas"]);
            Assert.Equal(at.AddHours(1), serialized["throwAt"]);
            // An unknown device uuid throws instead of being sent.
            Assert.Throws<NotFoundDeviceException>(() => manager.SerializeAlarm(new Alarm(3, "1.5", 2, at, new string[6], Guid.NewGuid().ToString(), null), bag));
        }

        // clientAheadHours: how far the client's clock is ahead of the server's.
        [Theory]
        [InlineData(2)]
        public void DateSuitesAreTheConsecutiveIntervalsEndedBeforeNow(int clientAheadHours)
        {
            DateTime now = DateTime.UtcNow;
            Time time = new Time(this.Watchdog);
            time.SetReferences(now.AddHours(-clientAheadHours), now);
            PerformanceManager manager = new PerformanceManager(time);
            // With 210 minutes (3.5 h) before server now, three whole hours have ended; the fourth
            // would end 30 minutes from now.
            DateTime stamp = time.ServerNow.ToUniversalTime().AddMinutes(-210);

            DateSuite[] suites = manager.BuildDateSuites(stamp, TimeSpan.FromHours(1));

            Assert.Equal(new[] { 0, 1, 2 }.Select(i => stamp.AddHours(i)), suites.Select(s => s.ServerFromAt));
            Assert.All(suites, s => Assert.Equal(s.ServerFromAt.AddHours(1), s.ServerToAt));
            // Client times are the server times shifted by the client's lead.
            Assert.All(suites, s => Assert.Equal(s.ServerFromAt.AddHours(clientAheadHours), s.FromAt));
            Assert.True(suites.Last().ToAt <= DateTime.UtcNow);
            // Thirty minutes back, no hour has ended yet, so there is no suite.
            Assert.Empty(manager.BuildDateSuites(time.ServerNow.AddMinutes(-30), TimeSpan.FromHours(1)));
        }

        [Fact]
        public void LastDateSuitesEndAtTheReferenceMinusTheirOffset()
        {
            DateTime refAt = DateTime.UtcNow;
            PerformanceManager manager = new PerformanceManager(new Time(this.Watchdog));
            // interval and offset are in seconds; hour has no offset and ends at the reference.
            manager.SetLastIntervals(JArray.Parse("[{name: 'day', interval: 86400, offset: 0}, {name: 'yesterday', interval: 86400, offset: 86400}, {name: 'hour', interval: 3600}]"));

            DateSuite[] suites = manager.BuildLastDateSuites(refAt, refAt.AddHours(1));

            Assert.Equal(new[] { "day", "yesterday", "hour" }, suites.Select(s => s.Name));
            // FromAt = reference − offset − interval, and ToAt = reference − offset; for yesterday
            // that is −2 days to −1 day.
            Assert.Equal(new[] { refAt.AddDays(-1), refAt.AddDays(-2), refAt.AddHours(-1) }, suites.Select(s => s.FromAt));
            Assert.Equal(new[] { refAt, refAt.AddDays(-1), refAt }, suites.Select(s => s.ToAt));
            // ServerToAt applies the same offset to the server reference, one hour later here.
            Assert.Equal(new[] { refAt.AddHours(1), refAt.AddDays(-1).AddHours(1), refAt.AddHours(1) }, suites.Select(s => s.ServerToAt));
        }

        [Fact]
        public void RestartedLoopGoesOnInANewThreadThatStopEnds()
        {
            List<Thread> threads = new List<Thread>();
            // The ten-minute period keeps each start to one turn during the test.
            LoopProcess loop = new LoopProcess(this.Watchdog, () => { lock (threads) threads.Add(Thread.CurrentThread); }, "test.loop", TimeSpan.FromMinutes(10));
            Func<int, Func<bool>> turns = count => () => { lock (threads) return threads.Count == count; };

            loop.Start();
            Farm.Until(turns(1), 10, "premier tour");
            loop.Restart();
            Farm.Until(turns(2), 10, "tour après le redémarrage");
            loop.Stop();

            // The restart runs on a new thread, not the first one.
            Assert.NotSame(threads[0], threads[1]);
            // Stop must end both threads, including the first one left behind by the restart.
            Assert.All(threads, thread => Assert.True(thread.Join(5000), "fil encore en vie après l'arrêt"));
            Assert.Equal(2, threads.Count);
        }

        private static Device Robot(int id, string uuid = null, string label = "VMS", string ip = "10.0.0.1", bool active = true)
        {
            return new Device(id, uuid ?? "6f1c0000-0000-4000-8000-00000000000" + id, label, RobotType, ip, active, 2);
        }

        private static ParameterValue Value(string name, Device device, object value)
        {
            return new ParameterValue(new Parameter(name, ParameterType.Unknown), value, device);
        }

        private ParameterManager ParameterManager()
        {
            daldenia.Config.Config config = new daldenia.Config.Config(this.Watchdog, new daldenia.Config.ConfigIO(this.Watchdog, System.IO.Path.GetTempPath()));
            return new ParameterManager(this.Watchdog, config, new EquipmentStorage(this.Watchdog), new ParameterStorage(), new ParameterValueStorage());
        }
    }
}
