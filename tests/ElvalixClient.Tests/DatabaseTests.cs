using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using daldenia.Database;
using daldenia.Database.QueryProvider;
using daldenia.Equipment;
using daldenia.Performance;
using Xunit;

namespace ElvalixClient.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// A fixed one-hour window, so the queries do not depend on the current time.
        /// </summary>
        private static readonly DateTime From = new DateTime(2024, 3, 1, 6, 0, 0);
        private static readonly DateTime To = From.AddHours(1);

        [Fact]
        public void ServiceReportsTheDatabaseReadyAndItsVersionToTheUiAndConfTxt()
        {
            using (Farm farm = new Farm())
            {
                farm.StartService();
                using (PipeClient ui = new PipeClient())
                {
                    ui.Send("initialization");
                    // The ready state may come in the initialization answer or in a later
                    // sync_database, so both are searched.
                    Farm.Until(() => ui.Received("initialization").Concat(ui.Received("sync_database"))
                        .Any(m => (bool)m["database_ready"] && (string)m["database_version"] == "2013.1.0"), 30, "2013.1.0 prête (interface)");

                    farm.Sql("UPDATE DatabaseInfo SET CurrentAppVersion = '2022.1.0'");
                    Assert.True((bool)ui.WaitFor("sync_database", m => (string)m["database_version"] == "2022.1.0", 30)["database_ready"]);
                }
                Farm.Until(() =>
                {
                    var watchdog = new daldenia.Core.Watchdog();
                    var config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
                    return config.Load() && config.DatabaseVersion == "2022.1.0";
                }, 30, "databaseVersion 2022.1.0 dans conf.txt");
            }
        }

        [Fact]
        public void VersionPicksTheQueryProvider()
        {
            // "DelPro" is not a number and maps to 2013. "2031.1" is past 2022 and maps to 2022.
            var cases = new[]
            {
                Tuple.Create("2010.2.1", QueryProviderVersion.Version2010),
                Tuple.Create("DelPro", QueryProviderVersion.Version2013),
                Tuple.Create("2031.1", QueryProviderVersion.Version2022),
                Tuple.Create("2013.4.0", QueryProviderVersion.Version2013)
            };
            WithDatabase(cases[0].Item1, (farm, database) =>
            {
                var changes = new List<Tuple<string, QueryProviderVersion>>();
                // The handler may run on another thread than the test, hence the lock.
                database.OnVersionChange += (sender, args) =>
                {
                    lock (changes)
                    {
                        // The provider is read from the sender inside the handler, so it must
                        // already match the new version when the event fires.
                        changes.Add(Tuple.Create(args.Version, ((Database)sender).Provider.Version));
                    }
                };
                foreach (var c in cases.Skip(1))
                {
                    farm.Sql("UPDATE DatabaseInfo SET CurrentAppVersion = @p0", c.Item1);
                    Farm.Until(() => { lock (changes) { return changes.Any(v => v.Item1 == c.Item1); } }, 30, "version " + c.Item1);
                }
                // There must be exactly one event per change, in order. The starting version was
                // read before the handler was attached and gives none.
                Assert.Equal(cases.Skip(1), changes);
            });
        }

        [Fact]
        public void ReadyFollowsTheDatabaseGoingAwayAndComingBack()
        {
            WithDatabase("2013.1.0", (farm, database) =>
            {
                var changes = new List<bool>();
                database.OnReadyChange += (sender, args) => changes.Add(args.Ready);

                farm.StopDatabase();
                Farm.Until(() => !database.Ready, 30, "base indisponible");
                farm.StartDatabase();
                farm.Sql("INSERT INTO DatabaseInfo (OID, CurrentAppVersion) VALUES (1, '2013.1.0')");
                Farm.Until(() => database.Ready && database.Version == "2013.1.0", 30, "base revenue");

                // There must be exactly one event per transition: false when the database goes,
                // true when it comes back.
                Assert.Equal(new[] { false, true }, changes);
            });
        }

        [Fact]
        public void FailingQueryReachesOnlyTheErrorCallback()
        {
            using (Farm farm = new Farm())
            {
                Database database = NewDatabase();
                farm.Sql("DROP TABLE ServiceTimer");
                // Both a SQL error and a lost server must reach only the error callback, wrapping
                // the SqlException.
                AssertFails<daldenia.Statement.Counter[]>(database.FindCounters);
                // The Connect Timeout of 5 s from NewDatabase keeps the stopped-database case
                // short.
                farm.StopDatabase();
                AssertFails<Device[]>(database.FindDevices);
            }
        }

        [Fact]
        public void FindsTheDevicesOfThe2022Schema()
        {
            WithDatabase("2022.1.0", (farm, database) =>
            {
                const string lone = "6f1c0000-0000-4000-8000-000000000007";
                // In this schema the address comes only from AmsIPAddress, so the lone
                // controller's IPAddress is not reported. An inactive robot stays with Actived
                // False, the deleted Old VMS is left out, and a controller without robots is kept.
                farm.Sql(@"UPDATE Device SET Active = 0 WHERE OID = 4; UPDATE Device SET AmsIPAddress = '192.168.0.9' WHERE OID = 3;
                    INSERT INTO Device (OID, DeviceGuid, DeviceName, Active, Deleted, ControllerDevice, Computer, IPAddress, ObjectType, Herd) VALUES
                    (6, @p0, 'Old VMS', 1, 1, 2, NULL, '127.0.0.1', 3, 1), (7, @p1, 'Lone controller', 1, 0, NULL, NULL, '10.0.0.7', 2, 1)", Guid.NewGuid().ToString(), lone);

                var expected = new[]
                {
                    "1|" + Farm.ComputerUuid + "|DelPro|True|||computer",
                    "2|" + Farm.ControllerUuid + "|VMS Controller|True|||controller",
                    "3|" + Farm.Robot1Uuid + "|VMS 1|True|2|192.168.0.9|robot",
                    "4|" + Farm.Robot2Uuid + "|VMS 2|False|2||robot",
                    "5|" + Farm.GateUuid + "|Smart Gate|True|2||gate",
                    "7|" + lone + "|Lone controller|True|||controller"
                };
                Assert.Equal(expected, Find<Device[]>(database.FindDevices).OrderBy(d => d.Id)
                    .Select(d => string.Join("|", d.Id, d.Uuid, d.Label, d.Actived, d.ControllerId, d.IpAddress, d.Category)));
            });
        }

        [Fact]
        public void FindsTheSettingsAndParametersOfTheDevicesAsked()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Sql(@"INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES
                    (1, 'AdditionnalIpAddress', '10.0.0.12'), (2, 'RobotVersion', '4.2'), (3, 'RobotVersion', '4.3'), (4, 'MsInternal', 'x'),
                    (5, 'EnableOverrideTankAlarm', '1'), (6, 'MilkingPermission', '6'), (7, 'TeatSprayTime', '2.5'), (8, 'MilkingPermission', '8')");
                farm.Sql("INSERT INTO DeviceSetting (OID, Device) VALUES (1, 2), (2, 3), (3, 4), (4, 3), (5, 3), (6, 3), (7, 3), (8, 4)");
                Database database = NewDatabase();
                Device[] devices = Find<Device[]>(database.FindDevices);

                // Only the devices passed are searched, so version 4.3 of device 4 is left out
                // when only device 3 is asked.
                Assert.Equal(new[] { "2=10.0.0.12" }, Settings((ok, error) => database.FindAdditionnalDeviceIpAddresses(devices, ok, error)));
                Assert.Equal(new[] { "3=4.2" }, Settings((ok, error) => database.FindRobotVersions(devices.Where(d => d.Id == 3).ToArray(), ok, error)));

                // Every setting of the robot except the names passed is returned, including
                // RobotVersion. Device 4's MilkingPermission is not mixed in.
                Assert.Equal(new Dictionary<string, string> { { "RobotVersion", "4.2" }, { "MilkingPermission", "6" }, { "TeatSprayTime", "2.5" } },
                    Find<Dictionary<string, string>>((ok, error) => database.FindDeviceParameters(Farm.Robot1Uuid, new[] { "MsInternal", "EnableOverrideTankAlarm" }, ok, error)));
            }
        }

        [Fact]
        public void FindsTheAlarmsOfTheWindowAfterTheLastOid()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                // OID, minutes after From
                foreach (int[] a in new[] { new[] { 10, 10 }, new[] { 11, 20 }, new[] { 12, 0 }, new[] { 13, 60 }, new[] { 14, 61 }, new[] { 15, 5 } })
                {
                    farm.Sql("INSERT INTO SystemEvent (OID, Severity, MajorCode, MinorCode, EventTime) VALUES (@p0, 1, 1, 7, @p1)", a[0], From.AddMinutes(a[1]));
                    farm.Sql("INSERT INTO Alarm (OID, SourceId) VALUES (@p0, 3)", a[0]);
                }
                Database database = NewDatabase();

                Func<long?, IEnumerable<long>> find = lastOid => Find<daldenia.Alarm.Alarm[]>((ok, error) => database.FindAlarms(From, To, lastOid, ok, error)).Select(a => a.OID);
                Assert.Equal(new long[] { 15, 10, 11, 13 }, find(null));
                Assert.Equal(new long[] { 15, 11, 13 }, find(10));
            }
        }

        [Fact]
        public void FindsThePerformanceMeasuresOfTheRobotsInA2010Schema()
        {
            WithDatabase("2010.1.0", (farm, database) =>
            {
                // OID, device, end (minutes after From), seconds, yield, expected, destination, animal, cell count, mdi, incomplete, kickoff
                var milkings = new[]
                {
                    new object[] { 1, 3, 10, 600, 10.0, 10.0, 1, 1, 100, 1.5, 0, 0 },
                    new object[] { 2, 3, 20, 300, 8.0, 12.0, 2, 2, 151, 2.0, 1, 1 },
                    new object[] { 3, 4, 60, 400, 11.0, 12.0, 1, 1, 0, 0.0, 1, 0 },
                    new object[] { 4, 2, 30, 500, 20.0, 20.0, 1, 3, 300, 1.0, 0, 0 },
                    new object[] { 5, 3, 0, 500, 20.0, 20.0, 1, 3, 300, 1.0, 0, 0 },
                    new object[] { 6, 3, 61, 500, 20.0, 20.0, 1, 3, 300, 1.0, 0, 0 }
                };
                foreach (object[] m in milkings)
                {
                    DateTime end = From.AddMinutes((int)m[2]);
                    DateTime begin = end.AddSeconds(-(int)m[3]);
                    farm.Sql("INSERT INTO SessionMilkYield (OID, TotalYield, ExpectedYield, Destination) VALUES (@p0, @p1, @p2, @p3)", m[0], m[4], m[5], m[6]);
                    farm.Sql("INSERT INTO VoluntarySessionMilkYield (OID, Occ, Mdi, Incomplete, Kickoff) VALUES (@p0, @p1, @p2, @p3, @p4)", m[0], m[8], m[9], m[10], m[11]);
                    // One AnimalHistoricalData row per milking, sharing its OID, carries begin,
                    // end, animal and device.
                    farm.Sql("INSERT INTO AnimalHistoricalData (OID, DateAndTime, EndTime, BasicAnimal, Device) VALUES (@p0, @p1, @p2, @p3, @p4)", m[0], begin, end, m[7], m[1]);
                }
                farm.Sql("INSERT INTO AnimalGroup (OID, Herd) VALUES (1, 1), (2, 2)");
                // OID, minutes after From, group, daily yield, feed consumed
                foreach (object[] d in new[] { new object[] { 20, 10, 1, 30.0, 2.5 }, new object[] { 21, 50, 1, 34.0, 3.5 }, new object[] { 22, 0, 1, 90.0, 9.0 }, new object[] { 23, 40, 2, 90.0, 9.0 } })
                {
                    DateTime at = From.AddMinutes((int)d[1]);
                    farm.Sql("INSERT INTO AnimalLocation (OID, Animal, SystemEntryTimeStamp) VALUES (@p0, 1, @p1)", d[0], at);
                    // Two history rows per entry: OID d[0] links the DailyMilk yield, and OID d[0]
                    // + 10 links the AnimalFeedConsumed row.
                    farm.Sql("INSERT INTO AnimalHistoricalData (OID, DateAndTime, AnimalGroup) VALUES (@p0, @p1, @p2), (@p3, @p1, @p2)", d[0], at, d[2], (int)d[0] + 10);
                    farm.Sql("INSERT INTO DailyMilk (OID, TotalYield) VALUES (@p0, @p1)", d[0], d[3]);
                    farm.Sql("INSERT INTO AnimalFeedConsumed (OID, Consumed) VALUES (@p0, @p1)", (int)d[0] + 10, d[4]);
                }

                Performance performance = new Performance(From, To, From, To, new[] { Robot(3), Robot(4) });
                Measure(performance, database.FindMilkingDatas, database.FindPassageCount, database.FindReferenceYield, database.FindFeedConsumption);
                Assert.Equal(new Dictionary<string, double?>
                {
                    { "production", 29 }, { "useful_production", 21 }, { "useless_production", 8 }, { "cell_count", 125 }, { "duration", 433 },
                    { "milking_count", 3 }, { "mdi", 1.75 }, { "mdi_out_count", 1 }, { "misfire_count", 2 }, { "adjusted_misfire_count", 1 },
                    { "kickoff_count", 1 }, { "cow_count", 2 }, { "passage_count", 3 }, { "reference_yield", 32 }, { "feed_consumption", 6 }
                }, performance.MeasureValues);

                Performance robot = new Performance(From, To, From, To, new[] { Robot(3) });
                Measure(robot, database.FindMilkingDatas);
                // Robot 3 alone: 10 + 8 = 18, two milkings, (600 + 300) / 2 = 450 s.
                Assert.Equal(new double?[] { 18, 2, 450 }, new[] { "production", "milking_count", "duration" }.Select(k => robot.MeasureValues[k]));
            });
        }

        private static Database NewDatabase()
        {
            var watchdog = new daldenia.Core.Watchdog();
            return new Database(watchdog, new PerformanceManager(new daldenia.Core.Time.Time(watchdog)), ConfigurationManager.AppSettings["DatabaseConnectionString"] + ";Connect Timeout=5");
        }

        // A farm with its devices, and a Database that has read this version.
        private static void WithDatabase(string version, Action<Farm, Database> test)
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Sql("UPDATE DatabaseInfo SET CurrentAppVersion = @p0", version);
                Database database = NewDatabase();
                database.Start();
                try
                {
                    // The test starts only once this version has been read. Stop runs even if the
                    // test fails.
                    Farm.Until(() => database.Ready && database.Version == version, 30, "version " + version + " lue");
                    test(farm, database);
                }
                finally
                {
                    database.Stop();
                }
            }
        }

        private static Device Robot(int id)
        {
            return new Device(id, null, null, null, null, true, 2);
        }

        private static T Find<T>(Action<Action<T>, Action<DatabaseQueryException>> find)
        {
            // Relies on find calling back before it returns, otherwise default(T) comes back. The
            // error callback rethrows, so a failing query fails the test.
            T found = default(T);
            find(value => found = value, error => { throw error; });
            return found;
        }

        private static void Measure(Performance performance, params Action<Performance, Action, Action<DatabaseQueryException>>[] finds)
        {
            foreach (var find in finds)
            {
                find(performance, () => { }, error => { throw error; });
            }
        }

        private static string[] Settings(Action<Action<DatabaseDeviceParameter[]>, Action<DatabaseQueryException>> find)
        {
            return Find(find).Select(p => p.DeviceId + "=" + p.Value).ToArray();
        }

        private static void AssertFails<T>(Action<Action<T>, Action<DatabaseQueryException>> find)
        {
            // Passes only if the success callback never ran and the error wraps a SqlException.
            bool succeeded = false;
            DatabaseQueryException failure = null;
            find(value => succeeded = true, error => failure = error);
            Assert.False(succeeded);
            Assert.IsType<SqlException>(Assert.IsType<DatabaseQueryException>(failure).InnerException);
        }
    }
}
