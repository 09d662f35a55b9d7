using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElvalixClient.Tests
{
    // Issue 4: devices, alarms, performances, robot settings and service counters reach the server.
    public class CollectorTests
    {
        /// <summary>
        /// Expected sync. The feed station (type 5), the deleted VMS 3 and the controller without
        /// robot are left out. VMS 9 is kept as a robot with a null controllerUuid, and its
        /// controller, the feed station, is not listed.
        /// </summary>
        [Fact]
        public void DevicesAreCleanedSentAndSentAgainWhenOneChanges()
        {
            const string orphanUuid = "6f1c0000-0000-4000-8000-000000000009";
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Sql("INSERT INTO XPObjectType (OID, TypeName) VALUES (5, 'DeLaval.DDM.Devices.Vms.VmsDevice.FeedStation.FeedStationDevice')");
                farm.Sql(@"INSERT INTO Device (OID, DeviceGuid, DeviceName, Active, Deleted, ControllerDevice, Computer, IPAddress, ObjectType, Herd) VALUES
                    (6, @p0, 'Feed station', 1, 0, 2, NULL, NULL, 5, 1),
                    (7, @p1, 'VMS 3 (removed)', 1, 1, 2, NULL, '10.0.0.7', 3, 1),
                    (8, @p2, 'Controller without robot', 1, 0, NULL, 1, '10.0.0.8', 2, 1),
                    (9, @p3, 'VMS 9 (its controller is the feed station)', 1, 0, 6, NULL, '10.0.0.9', 3, 1)",
                    Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), orphanUuid);
                // Each DeviceSetting row shares the OID of its AbstractSetting row and names that
                // setting's device. Here the version goes to VMS 1 (3) and the extra address to
                // the controller (2), which then reports 10.0.0.20.
                farm.Sql("INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES (1, 'RobotVersion', '4.5.0.1234'), (2, 'AdditionnalIpAddress', '10.0.0.20')");
                farm.Sql("INSERT INTO DeviceSetting (OID, Device) VALUES (1, 3), (2, 2)");
                farm.Associate();
                farm.StartService();

                JToken payload = farm.WaitFor("equipment.sync")["payload"];
                JToken[] devices = payload["devices"].ToArray();
                // Devices come in OID order, so here the orphan robot (OID 9) is last and index 2
                // is VMS 1.
                Assert.Equal(new[] { Farm.ComputerUuid, Farm.ControllerUuid, Farm.Robot1Uuid, Farm.Robot2Uuid, Farm.GateUuid, orphanUuid }, devices.Select(d => (string)d["uuid"]));
                Assert.Equal(new[] { "computer", "controller", "robot", "robot", "gate", "robot" }, devices.Select(d => (string)d["category"]));
                Assert.Equal(new string[] { null, null, Farm.ControllerUuid, Farm.ControllerUuid, Farm.ControllerUuid, null }, devices.Select(d => (string)d["controllerUuid"]));
                Assert.Equal("10.0.0.20", (string)devices[1]["ipAddress"]);
                Assert.Equal(new object[] { "VMS 1", "127.0.0.1", "4.5.0.1234", true },
                    new object[] { (string)devices[2]["label"], (string)devices[2]["ipAddress"], (string)devices[2]["version"], (bool)devices[2]["active"] });
                // Only the controller with robots forms an installation. The orphan robot belongs
                // to none.
                JToken installation = Assert.Single(payload["installations"]);
                Assert.Equal(Farm.ControllerUuid, (string)installation["uuid"]);
                Assert.Equal(new[] { Farm.Robot1Uuid, Farm.Robot2Uuid }, installation["robotUuids"].Select(u => (string)u));

                farm.Sql("UPDATE Device SET DeviceName = 'VMS 1 bis', Active = 0 WHERE OID = 3");
                // A change of name or activity must bring a new sync. The wait skips the first
                // sync, which still carries the old label.
                JToken robot = farm.WaitFor("equipment.sync", m => (string)m["payload"]["devices"][2]["label"] == "VMS 1 bis")["payload"]["devices"][2];
                Assert.False((bool)robot["active"]);
            }
        }

        /// <summary>
        /// Event 100, two days old, falls before the alarm start and is not sent. The others go out
        /// in one message with end true.
        /// </summary>
        [Fact]
        public void AlarmsSinceTheLastOneAreSentAgainstTheirDeviceOrGateAndTheLastOidIsKept()
        {
            DateTime now = Seconds(DateTime.Now);
            // The server's clock is one hour ahead: times go to the server in its time.
            using (Farm farm = new Farm("--clock-offset", "3600", "--alarm-start", Iso(now.AddDays(-1).AddHours(1))))
            {
                farm.AddDevices();
                farm.Sql("INSERT INTO Gate (OID, GateNumber) VALUES (5, 2)");
                // The code is MajorCode.MinorCode and the level is the Severity. Event 101 gives
                // "1.5" at level 2.
                farm.Sql("INSERT INTO SystemEvent (OID, Severity, MajorCode, MinorCode, EventTime) VALUES (100, 1, 9, 9, @p0), (101, 2, 1, 5, @p1), (102, 3, 4, 107, @p2), (103, 1, 2, 12, @p3)",
                    now.AddDays(-2), now.AddHours(-3), now.AddHours(-2), now.AddHours(-1));
                // Alarm 102 comes from the controller, but its first supporting datum names a
                // gate, so it is expected against the gate. Alarm 103 has no such datum and stays
                // on the controller.
                farm.Sql(@"INSERT INTO Alarm (OID, SourceId, SupportingData1, SupportingData2, SupportingData3, SupportingData4) VALUES
                    (100, 3, NULL, NULL, NULL, NULL), (101, 3, 'LF', '12', NULL, 'after a null'), (102, 2, 'Gate 1', NULL, NULL, NULL), (103, 2, NULL, NULL, NULL, NULL)");
                farm.Associate();
                farm.StartService();

                JToken payload = farm.WaitFor("statement.alarm.collect")["payload"];
                JToken[] alarms = payload["alarms"].ToArray();
                List<string> uuids = payload["deviceUuids"].ToObject<List<string>>();
                Assert.Equal(new[] { "1.5", "4.107", "2.12" }, alarms.Select(a => (string)a["code"]));
                // deviceId is an index into deviceUuids, which lists each device once.
                Assert.Equal(new[] { Farm.Robot1Uuid, Farm.GateUuid, Farm.ControllerUuid }, alarms.Select(a => uuids[(int)a["deviceId"]]));
                Assert.Equal(3, uuids.Count);
                Assert.Equal(new[] { 2, 3, 1 }, alarms.Select(a => (int)a["level"]));
                // The datas keys are the 1-based supporting data positions. Gathering stops at the
                // first NULL, so SupportingData4 is not sent.
                Assert.True(JToken.DeepEquals(new JObject { { "1", "LF" }, { "2", "12" } }, alarms[0]["datas"]));
                // Event 101 at now - 3 h, plus the one-hour server offset, gives now - 2 h, with a
                // second of slack.
                Assert.InRange((((DateTime)alarms[0]["throwAt"]).ToUniversalTime() - now.AddHours(-2).ToUniversalTime()).TotalSeconds, -1, 1);
                Assert.True((bool)payload["end"]);

                // The highest OID sent, 103, must be saved in conf.txt.
                Farm.Until(() => LoadConfig(farm).AlarmLastOID == 103, 30, "alarmLastOID 103 dans conf.txt");
            }
        }

        /// <summary>
        /// Robot 1 chunk: production 10 + 6 = 16, split by destination into useful 10 and useless
        /// 6. Duration is the mean of 420 and 300 s, 360, and mdi the mean of 1.0 and 2.0. The cell
        /// count of 0 is left out of the mean, which gives 100.
        /// </summary>
        [Fact]
        public void PerformancesAreComputedPerRobotAndPerInstallation()
        {
            DateTime now = Seconds(DateTime.Now);
            DateTime end = now.AddHours(-1);
            DateTime day = now.AddHours(-30);
            // One chunk [now - 90 min, now - 30 min], one history day [now - 36 h, now - 12 h], the default last day.
            using (Farm farm = new Farm("--chunk-stamp", Iso(now.AddMinutes(-90)), "--full-history-stamp", Iso(now.AddHours(-36))))
            {
                farm.AddDevices();
                // Each milking joins its VoluntarySessionMilkYield row by OID. Milkings 1 and 2
                // are on VMS 1 (3), milking 3 on VMS 2 (4), and all end at end.
                farm.Sql(@"INSERT INTO SessionMilkYield (OID, TotalYield, ExpectedYield, Destination, BeginTime, EndTime, BasicAnimal, MilkingDevice) VALUES
                    (1, 10, 10, 1, @p0, @p3, 501, 3), (2, 6, 12, 2, @p1, @p3, 502, 3), (3, 8, 8, 1, @p2, @p3, 503, 4)",
                    end.AddSeconds(-420), end.AddSeconds(-300), end.AddSeconds(-360), end);
                farm.Sql("INSERT INTO VoluntarySessionMilkYield (OID, Occ, Mdi, Incomplete, Kickoff) VALUES (1, 100, 1.0, 0, 0), (2, 0, 2.0, 1, 1), (3, 200, 1.2, 0, 0)");
                // Two entries at end give the installation its passage_count of 2.
                farm.Sql("INSERT INTO AnimalLocation (OID, Animal, EntryDateTime) VALUES (1, 501, @p0), (2, 502, @p0)", end);
                farm.Sql("INSERT INTO AnimalGroup (OID, Herd) VALUES (1, 1)");
                // Both daily yields fall on the history day, so reference_yield is (30 + 20) / 2 =
                // 25. milking_count there is 0 because every milking ends after that day.
                farm.Sql("INSERT INTO HistoryAnimalDailyData (OID, DailyYield, \"Group\", DayDate) VALUES (1, 30, 1, @p0), (2, 20, 1, @p0)", day);
                farm.Sql("INSERT INTO AnimalDaily (OID, AnimalGroup) VALUES (1, 1)");
                farm.Sql("INSERT INTO AnimalFeedConsumed (OID, AnimalDaily, Consumed, DateAndTime) VALUES (1, 1, 4.5, @p0)", day);
                farm.Associate();
                farm.StartService();

                JToken chunks = farm.WaitFor("statement.performance.chunk.collect", null, 90)["payload"];
                JToken history = farm.WaitFor("statement.performance.full-history.collect")["payload"];
                JToken last = farm.WaitFor("statement.performance.full-last.sync")["payload"];
                Assert.Equal(new[] { Farm.Robot1Uuid, Farm.Robot2Uuid }, chunks["devices"].Select(b => (string)b["id"]));

                JToken robot = Assert.Single(Bag(chunks, "devices", Farm.Robot1Uuid, "chunks"));
                Assert.Equal(now.AddMinutes(-90).ToUniversalTime(), ((DateTime)robot["fromAt"]).ToUniversalTime());
                Assert.Equal(new double[] { 16, 10, 6, 100, 360, 2, 1.5, 1, 1, 1, 1, 2 }, Measures(robot,
                    "production", "useful_production", "useless_production", "cell_count", "duration", "milking_count",
                    "mdi", "mdi_out_count", "misfire_count", "adjusted_misfire_count", "kickoff_count", "cow_count"));
                JToken installation = Assert.Single(Bag(chunks, "installations", Farm.ControllerUuid, "chunks"));
                // The installation sums both robots: production 10 + 6 + 8 = 24, three milkings by
                // three animals.
                Assert.Equal(new double[] { 24, 3, 3, 2 }, Measures(installation, "production", "milking_count", "cow_count", "passage_count"));

                JToken historyDay = Assert.Single(Bag(history, "installations", Farm.ControllerUuid, "performances"));
                Assert.Equal(new double[] { 0, 25, 4.5 }, Measures(historyDay, "milking_count", "reference_yield", "feed_consumption"));
                JToken lastDay = Assert.Single(Bag(last, "devices", Farm.Robot2Uuid, "performances"));
                Assert.Equal("day", (string)lastDay["name"]);
                Assert.Equal(new double[] { 8, 1, 200 }, Measures(lastDay, "production", "milking_count", "cell_count"));
            }
        }

        /// <summary>
        /// Type codes seen here are 2 for booleans, 3 for numbers and 4 for text. MsInternal is not
        /// sent, '5,5' reads as 5.5 and '4' as 4.0.
        /// </summary>
        [Fact]
        public void RobotSettingsAreSentTypedThenTheirChangesAndAreKeptAcrossARestart()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Sql(@"INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES (1, 'MilkingPermission', 'True'), (2, 'TeatSprayAmount', '5,5'),
                    (3, 'StationLabel', 'VMS 1 - North'), (4, 'MsInternal', '0x1F'), (5, 'MilkingPermission', 'False'), (6, 'MaxMilkingsPerDay', '4')");
                farm.Sql("INSERT INTO DeviceSetting (OID, Device) VALUES (1, 3), (2, 3), (3, 3), (4, 3), (5, 4), (6, 4)");
                farm.Associate();
                farm.StartService();

                JToken added = Next(farm, "statement.parameter.collect", 0);
                Assert.Equal(new[] { "MaxMilkingsPerDay:3", "MilkingPermission:2", "StationLabel:4", "TeatSprayAmount:3" },
                    added["values"].Select(v => (string)v["name"] + ":" + (int)v["type"]).OrderBy(n => n));
                Assert.Equal(new object[] { true, false, 5.5, "VMS 1 - North", 4.0 }, new object[]
                {
                    (bool)Updated(added, "MilkingPermission", Farm.Robot1Uuid), (bool)Updated(added, "MilkingPermission", Farm.Robot2Uuid),
                    (double)Updated(added, "TeatSprayAmount", Farm.Robot1Uuid), (string)Updated(added, "StationLabel", Farm.Robot1Uuid),
                    (double)Updated(added, "MaxMilkingsPerDay", Farm.Robot2Uuid)
                });

                // Changing TeatSprayAmount and deleting StationLabel must give a message with just
                // those two names. The deletion lists the robot's index under removed.
                farm.Sql("UPDATE AbstractSetting SET StoredValue = '6' WHERE OID = 2; DELETE FROM AbstractSetting WHERE OID = 3");
                JToken changed = Next(farm, "statement.parameter.collect", 1);
                Assert.Equal(new[] { "StationLabel", "TeatSprayAmount" }, changed["values"].Select(v => (string)v["name"]).OrderBy(n => n));
                Assert.Equal(6.0, (double)Updated(changed, "TeatSprayAmount", Farm.Robot1Uuid));
                int robotIndex = changed["devices"].ToObject<List<string>>().IndexOf(Farm.Robot1Uuid);
                Assert.Equal(new[] { robotIndex }, changed["values"].First(v => (string)v["name"] == "StationLabel")["removed"].Select(i => (int)i));

                // A new service on the same APPDIR, a restarted server: only what changed meanwhile is sent.
                Farm.Until(() => LoadConfig(farm).Parameters.Count == 3, 30, "paramètres dans conf.txt");
                // The Until above waits for the three names left once StationLabel is gone.
                farm.StopService();
                farm.RestartDock();
                farm.Sql("UPDATE AbstractSetting SET StoredValue = '5' WHERE OID = 6");
                farm.StartService();
                // Index 2 is the third settings message received since the farm started.
                JToken restarted = Next(farm, "statement.parameter.collect", 2);
                JToken value = Assert.Single(restarted["values"]);
                Assert.Equal("MaxMilkingsPerDay", (string)value["name"]);
                Assert.Equal(5.0, (double)Updated(restarted, "MaxMilkingsPerDay", Farm.Robot2Uuid));
            }
        }

        /// <summary>
        /// The first settings message is dropped with the connection. After reconnecting, a second
        /// one must carry the same value.
        /// </summary>
        [Fact]
        public void RobotSettingsLostWithTheConnectionAreSentAgain()
        {
            // The server drops the connection at the first settings it receives, without answering.
            using (Farm farm = new Farm("--close-on", "statement.parameter.collect"))
            {
                farm.AddDevices();
                farm.Sql("INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES (1, 'StationLabel', 'VMS 1 - North')");
                farm.Sql("INSERT INTO DeviceSetting (OID, Device) VALUES (1, 3)");
                farm.Associate();
                farm.StartService();

                Next(farm, "statement.parameter.collect", 0);
                Farm.Until(() => farm.Received("statement.parameter.collect").Count > 1, 90, "paramètres renvoyés après la reconnexion");
                Assert.Equal("VMS 1 - North", (string)Updated(farm.Received("statement.parameter.collect")[1]["payload"], "StationLabel", Farm.Robot1Uuid));
            }
        }

        /// <summary>
        /// Inactive timer 3 is not sent, and a NULL limit or device becomes null. The id is the
        /// timer OID and the type is the counter definition name. The counters are sorted because
        /// their order is not checked.
        /// </summary>
        [Fact]
        public void ServiceCountersAreSentAndSentAgainWhenOneChanges()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Sql("INSERT INTO ServiceCounterDef (OID, ServiceCounterName) VALUES (1, 'MilkingCounter'), (2, 'OperatingHoursCounter')");
                farm.Sql(@"INSERT INTO ServiceTimer (OID, Name, ServiceCounterDef, ServiceTimerDevice, Elapsed, ""Limit"", isActive) VALUES
                    (1, 'Liner change', 1, 3, 1500, 2500, 1), (2, 'Vacuum pump service', 2, NULL, 312.5, NULL, 1), (3, 'Old counter', 1, 4, 10, 20, 0)");
                farm.Associate();
                farm.StartService();

                JToken[] counters = farm.WaitFor("statement.counter.sync")["payload"]["counters"].OrderBy(c => (int)c["id"]).ToArray();
                Assert.Equal(2, counters.Length);
                Assert.True(JToken.DeepEquals(JObject.FromObject(new { id = 1, label = "Liner change", type = "MilkingCounter", value = 1500.0, limit = 2500.0, deviceUuid = Farm.Robot1Uuid }), counters[0]));
                Assert.True(JToken.DeepEquals(JObject.FromObject(new { id = 2, label = "Vacuum pump service", type = "OperatingHoursCounter", value = 312.5, limit = (double?)null, deviceUuid = (string)null }), counters[1]));

                farm.Sql("UPDATE ServiceTimer SET Elapsed = 1600 WHERE OID = 1");
                farm.WaitFor("statement.counter.sync", m => m["payload"]["counters"].Any(c => (int)c["id"] == 1 && (double)c["value"] == 1600));
            }
        }

        /// <summary>
        /// Drops the sub-second part, e.g. 10:00:00.750 becomes 10:00:00, so times passed through
        /// the server or the database compare exactly.
        /// </summary>
        private static DateTime Seconds(DateTime at)
        {
            return at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// UTC with milliseconds and a Z suffix, the form passed to the farm's stamp options.
        /// </summary>
        private static string Iso(DateTime at)
        {
            return at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        /// <summary>
        /// Reads conf.txt from the farm's APPDIR with a fresh Config, to see what the service
        /// saved.
        /// </summary>
        private static daldenia.Config.Config LoadConfig(Farm farm)
        {
            daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
            daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
            config.Load();
            return config;
        }

        // The payload of the (count + 1)th message of this action.
        private static JToken Next(Farm farm, string action, int count)
        {
            Farm.Until(() => farm.Received(action).Count > count, 60, action + " n° " + (count + 1));
            return farm.Received(action)[count]["payload"];
        }

        /// <summary>
        /// The "updated" entries are keyed by the device's index in the payload's devices list,
        /// written as a string.
        /// </summary>
        private static JToken Updated(JToken payload, string name, string uuid)
        {
            int index = payload["devices"].ToObject<List<string>>().IndexOf(uuid);
            return payload["values"].First(v => (string)v["name"] == name)["updated"][index.ToString()];
        }

        /// <summary>
        /// The entry of payload[kind] whose id is the uuid, then its key.
        /// </summary>
        private static JToken Bag(JToken payload, string kind, string uuid, string key)
        {
            return payload[kind].First(b => (string)b["id"] == uuid)[key];
        }

        private static double[] Measures(JToken performance, params string[] names)
        {
            return names.Select(n => (double)performance[n]).ToArray();
        }
    }
}
