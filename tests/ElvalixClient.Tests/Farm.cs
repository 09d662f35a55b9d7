using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using daldenia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElvalixClient.Tests
{
    // One farm for one test: fresh SQL Server, ELVALIX server and robot VNC stand-ins (stubs/),
    // the sshd stand-in (shared by all tests), an APPDIR with the Cygwin stand-in,
    // and the service as ElvalixServiceBuilder builds it (settings: the test project's App.config).
    public class Farm : IDisposable
    {
        /// <summary>
        /// Fixed ports are fine because the assembly attribute above turns off test
        /// parallelization, so only one farm binds them at a time.
        /// </summary>
        public const int DatabasePort = 14330;
        public const int DockPort = 14443;
        public const int DockControlPort = 14444;
        public const string ClusterKey = "farm:secret";

        public const string ComputerUuid = "6f1c0000-0000-4000-8000-000000000001";
        public const string ControllerUuid = "6f1c0000-0000-4000-8000-000000000002";
        public const string Robot1Uuid = "6f1c0000-0000-4000-8000-000000000003";
        public const string Robot2Uuid = "6f1c0000-0000-4000-8000-000000000004";
        public const string GateUuid = "6f1c0000-0000-4000-8000-000000000005";

        public static readonly string RepoDir = FindRepoDir();
        public static readonly string StubsDir = Path.Combine(RepoDir, "stubs");
        /// <summary>
        /// Each farm gets its own subfolder here. The certs folder directly under it is shared by
        /// every farm.
        /// </summary>
        private static readonly string TestsDir = "/var/tmp/elvalix-tests";
        private static readonly Lazy<bool> SharedStandIns = new Lazy<bool>(StartSharedStandIns);

        public string Dir { get; private set; }
        public string AppDir { get; private set; }
        public string DockLogPath { get { return Path.Combine(this.Dir, "dock.log"); } }
        public ElvalixService Service { get; private set; }

        private Process DatabaseProcess;
        private Process DockProcess;
        private Process VncProcess;
        private string[] DockArgs;

        public Farm(params string[] dockArgs)
        {
            bool shared = SharedStandIns.Value;
            this.Dir = Path.Combine(TestsDir, Guid.NewGuid().ToString("N"));
            this.AppDir = Path.Combine(this.Dir, "app");
            Directory.CreateDirectory(this.AppDir);
            // cp -a copies the stub Cygwin tree recursively and keeps its attributes, so each farm
            // gets its own copy.
            Run("cp", "-a", Path.Combine(StubsDir, "cygwin"), this.AppDir);
            Directory.CreateDirectory(Path.Combine(this.AppDir, "cygwin", "tmp"));

            this.DockArgs = dockArgs;
            this.StartDatabase();
            this.StartDock();
            this.VncProcess = StartProcess("python3", Path.Combine(StubsDir, "device", "vnc.py"));
            WaitForPort(5900);
            // PrimaryBackupPath points at Dir/delpro-backup, the folder the backup test fills.
            this.Sql("INSERT INTO DatabaseInfo (OID, CurrentAppVersion, PrimaryBackupPath) VALUES (1, '2013.1.0', @p0)", Path.Combine(this.Dir, "delpro-backup"));
        }

        // The service, built and started the way Program starts it with --debug.
        public ElvalixService StartService()
        {
            this.Service = new ElvalixService(this.AppDir, true);
            this.Service.Start();
            return this.Service;
        }

        public void StopService()
        {
            // Stopping twice is harmless, because Service is null after the first stop. Dispose
            // relies on this after a test's own StopService.
            if (this.Service != null)
            {
                this.Service.Stop();
                this.Service = null;
            }
        }

        // An association the server knows and conf.txt holds, as after a first use.
        public void Associate(string uuid = ComputerUuid)
        {
            File.WriteAllText(Path.Combine(this.Dir, "dock-state.json"), JsonConvert.SerializeObject(new
            {
                associations = new Dictionary<string, object> { { uuid, new { tokenId = "token-id", tokenSecret = "token-secret" } } }
            }));
            this.RestartDock();

            daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
            daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, this.AppDir));
            config.Load();
            config.OnAssociationWrapper(this, new daldenia.Dock.AssociationEventArgs(uuid, "token-id", "token-secret"));
        }

        // The computer, a VMS controller with two milking robots, and a smart gate.
        public void AddDevices()
        {
            // These OIDs are the ObjectType values used in the Device rows below.
            this.Sql(@"INSERT INTO XPObjectType (OID, TypeName) VALUES
                (1, 'DeLaval.DDM.CommonApp.Platform.BO.Devices.ComputerDevice'),
                (2, 'DeLaval.DDM.Devices.Vms.VmsDevice.VmsController'),
                (3, 'DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice'),
                (4, 'DeLaval.DDM.Devices.Vms.VmsDevice.AnimalTraffic.SmartGate')");
            this.Sql(@"INSERT INTO Device (OID, DeviceGuid, DeviceName, Active, Deleted, ControllerDevice, Computer, IPAddress, ObjectType, Herd) VALUES
                (1, @p0, 'DelPro', 1, 0, NULL, NULL, '127.0.0.1', 1, 1),
                (2, @p1, 'VMS Controller', 1, 0, NULL, 1, '10.0.0.2', 2, 1),
                (3, @p2, 'VMS 1', 1, 0, 2, NULL, '127.0.0.1', 3, 1),
                (4, @p3, 'VMS 2', 1, 0, 2, NULL, '127.0.0.1', 3, 1),
                (5, @p4, 'Smart Gate', 1, 0, 2, NULL, NULL, 4, 1)",
                ComputerUuid, ControllerUuid, Robot1Uuid, Robot2Uuid, GateUuid);
        }

        public int Sql(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.AppSettings["DatabaseConnectionString"]))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        // The messages the server stand-in received, oldest first.
        public List<JObject> Received(string action = null)
        {
            if (!File.Exists(this.DockLogPath))
            {
                return new List<JObject>();
            }

            List<JObject> messages = new List<JObject>();
            using (FileStream stream = new FileStream(this.DockLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each log line holds one whole JSON message.
                    JObject message = JObject.Parse(line);
                    if (action == null || (string)message["action"] == action)
                    {
                        messages.Add(message);
                    }
                }
            }
            return messages;
        }

        public JObject WaitFor(string action, Func<JObject, bool> predicate = null, int seconds = 60)
        {
            JObject found = null;
            // Polls every 200 ms and returns the first matching message, oldest first. Throws
            // TimeoutException after the given seconds.
            Until(() => (found = this.Received(action).FirstOrDefault(m => predicate == null || predicate(m))) != null, seconds, action + " reçu par le serveur");
            return found;
        }

        // A server query sent to the service through the stand-in's control port: the service's response.
        public JObject ServerQuery(string action, object payload)
        {
            // Each query uses its own connection: one JSON line out, one line back.
            using (TcpClient client = new TcpClient("127.0.0.1", DockControlPort))
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.WriteLine(JsonConvert.SerializeObject(new { action = action, payload = payload }));
                writer.Flush();
                return JObject.Parse(reader.ReadLine());
            }
        }

        public void StartDatabase()
        {
            this.DatabaseProcess = StartProcess("python3", Path.Combine(StubsDir, "sqlserver", "sqlserver.py"), "--port", DatabasePort.ToString());
            WaitForPort(DatabasePort);
        }

        public void StopDatabase()
        {
            Kill(this.DatabaseProcess);
        }

        public void StartDock()
        {
            // The certs folder is shared across farms, while the state and log files belong to
            // this farm.
            List<string> args = new List<string>
            {
                Path.Combine(StubsDir, "dock", "dock.py"), "--port", DockPort.ToString(), "--control-port", DockControlPort.ToString(),
                "--cert-dir", Path.Combine(TestsDir, "certs"), "--cluster", ClusterKey,
                "--state", Path.Combine(this.Dir, "dock-state.json"), "--log", this.DockLogPath
            };
            // Extra arguments given to the constructor go last, and they are kept for every
            // restart.
            args.AddRange(this.DockArgs);
            this.DockProcess = StartProcess("python3", args.ToArray());
            // Only the control port is awaited.
            WaitForPort(DockControlPort);
        }

        public void StopDock()
        {
            Kill(this.DockProcess);
        }

        public void RestartDock()
        {
            this.StopDock();
            this.StartDock();
        }

        public void Dispose()
        {
            this.StopService();
            this.StopDock();
            this.StopDatabase();
            Kill(this.VncProcess);
        }

        public static void Until(Func<bool> condition, int seconds, string what)
        {
            // The condition is checked before the deadline, so it always runs at least once. With
            // 30 s and 200 ms sleeps that is about 150 checks.
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > limit)
                {
                    throw new TimeoutException("Attendu en " + seconds + " s : " + what);
                }
                Thread.Sleep(200);
            }
        }

        public static void Run(string fileName, params string[] args)
        {
            Process process = StartProcess(fileName, args);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // A non-zero exit code throws, with the full command line in the message.
                throw new Exception(fileName + " " + string.Join(" ", args) + " : code " + process.ExitCode);
            }
        }

        private static Process StartProcess(string fileName, params string[] args)
        {
            // Each argument is quoted on its own, so a path with spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            };
            return Process.Start(info);
        }

        private static void Kill(Process process)
        {
            // A process that was never started or has already exited is skipped. WaitForExit makes
            // sure the port is free before a restart.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private static void WaitForPort(int port)
        {
            Until(() => IsOpen(port), 30, "port " + port);
        }

        private static bool IsOpen(int port)
        {
            try
            {
                // A successful connect means something is listening. The connection is closed at
                // once.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // The sshd stays up for the whole run.
        private static bool StartSharedStandIns()
        {
            Directory.CreateDirectory(TestsDir);
            Run(Path.Combine(StubsDir, "sshd", "start"));
            return true;
        }

        private static string FindRepoDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so the first pass only strips it. If no stubs
            // folder exists up to the root, GetDirectoryName returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
