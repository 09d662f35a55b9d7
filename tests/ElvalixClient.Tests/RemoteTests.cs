using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using daldenia;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElvalixClient.Tests
{
    // One associated farm for the class: devices, a robot's VNC password, the service running.
    public class RemoteFarm : IDisposable
    {
        public Farm Farm { get; private set; }
        public ElvalixService Service { get; private set; }

        public RemoteFarm()
        {
            this.Farm = new Farm();
            this.Farm.AddDevices();
            // Setting 100 is linked below to device 3, VMS 1 (Robot1Uuid), so Robot1's password is
            // robot-secret.
            this.Farm.Sql("INSERT INTO AbstractSetting (OID, PropertyName, StoredValue) VALUES (100, 'VncPassword', 'robot-secret')");
            this.Farm.Sql("INSERT INTO DeviceSetting (OID, Device) VALUES (100, 3)");
            // Association comes before the service starts, so conf.txt already holds it at start.
            this.Farm.Associate();
            this.Service = this.Farm.StartService();
        }

        public void Dispose()
        {
            this.Farm.Dispose();
        }
    }

    // Issue 6: SSH key, database backups, remote display and updates.
    public class RemoteTests : IClassFixture<RemoteFarm>
    {
        private Farm Farm;
        private ElvalixService Service;

        public RemoteTests(RemoteFarm remote)
        {
            this.Farm = remote.Farm;
            this.Service = remote.Service;
            // xUnit makes a new instance for each test while the fixture is shared. Each test
            // therefore waits here until the service is authenticated and the key is shared.
            Remote.WaitKeyShared(this.Service);
        }

        [Fact]
        public void SshKeyIsMadeUnderCygwinAndSentAgainAfterReconnection()
        {
            string keyPath = Path.Combine(this.Farm.AppDir, "cygwin", "home", "elvalix", ".ssh", "elvalix-server");
            Assert.True(File.Exists(keyPath));
            string publicKey = File.ReadAllText(keyPath + ".pub").Trim();
            Assert.StartsWith("ssh-rsa ", publicKey);
            Assert.Equal(publicKey, (string)this.Farm.WaitFor("ssh.set-key")["payload"]["pubKey"]);

            // The count is taken before the restart, so a resend shows up as growth.
            int count = this.Farm.Received("ssh.set-key").Count;
            this.Farm.RestartDock();
            Farm.Until(() => this.Farm.Received("ssh.set-key").Count > count, 90, "clé renvoyée après reconnexion");
            Assert.Equal(publicKey, (string)this.Farm.Received("ssh.set-key").Last()["payload"]["pubKey"]);
            // The wait is repeated so later tests start on a reconnected service.
            Remote.WaitKeyShared(this.Service);
        }

        [Fact]
        public void NewestBackupIsExtractedAndPushedWithRsyncOnce()
        {
            string watchDir = Path.Combine(this.Farm.Dir, "delpro-backup");
            string pushedDir = "/home/elvalix/.backup/" + Farm.ComputerUuid + "/Database";
            Directory.CreateDirectory(watchDir);
            // This backup is one hour older than first.zip, so only "first" should be extracted
            // and pushed.
            MakeBackup(Path.Combine(watchDir, "old.zip"), "old", DateTime.Now.AddHours(-1));
            MakeBackup(Path.Combine(watchDir, "first.zip"), "first", DateTime.Now);

            this.Farm.WaitFor("backup.end", null, 90);
            // Exactly one demand, then one end, with no other backup messages.
            List<string> actions = this.Farm.Received().Select(m => (string)m["action"]).Where(a => a.StartsWith("backup.")).ToList();
            Assert.Equal(new[] { "backup.demand", "backup.end" }, actions);
            Assert.Equal("first", File.ReadAllText(Path.Combine(this.Farm.AppDir, "Backup", "Database", "Delpro.bak")));
            Assert.Equal("first", File.ReadAllText(Path.Combine(pushedDir, "Delpro.bak")));

            // Unchanged: not pushed again over two watch rounds (5 s each).
            Thread.Sleep(TimeSpan.FromSeconds(12));
            Assert.Single(this.Farm.Received("backup.demand"));

            MakeBackup(Path.Combine(watchDir, "second.zip"), "second", DateTime.Now);
            Farm.Until(() => this.Farm.Received("backup.end").Count == 2, 90, "second backup.end");
            Assert.Equal(2, this.Farm.Received("backup.demand").Count);
            Assert.Equal("second", File.ReadAllText(Path.Combine(pushedDir, "Delpro.bak")));

            // The extracted DelPro log folder is removed before the push.
            Assert.False(Directory.Exists(Path.Combine(pushedDir, "Delpro", "Log")), "dossier Delpro/Log poussé");

            // A backup folder on another drive than C:, as rsync's source under Cygwin.
            Assert.Equal("/cygdrive/d/DelPro/Backup", this.Service.Cygwin.WindowsToUnixPath(@"d:\DelPro\Backup"));
        }

        [Fact]
        public void RemoteDisplayOpensAReverseTunnelToTheRobotVnc()
        {
            // Distinct ports are used: port, port + 1 for the unknown device, port + 4 for the
            // concurrent pair, and 15903 in the process test.
            const int port = 15901;
            JObject open = this.Farm.ServerQuery("vnc.pipe.open", new { device = Farm.Robot1Uuid, port = port });
            Assert.True((bool)open["success"], open.ToString());
            Assert.Equal("robot-secret", (string)open["payload"]["password"]);
            string banner = null;
            Farm.Until(() => (banner = Remote.ReadBanner(port)) != null, 30, "tunnel ouvert sur le port " + port);
            Assert.Equal("RFB 003.008\n", banner);

            // A second open for the same robot and port reuses the tunnel, so there is still one
            // ssh process.
            JObject again = this.Farm.ServerQuery("vnc.pipe.open", new { device = Farm.Robot1Uuid, port = port });
            Assert.True((bool)again["success"]);
            Assert.Equal("robot-secret", (string)again["payload"]["password"]);
            Assert.Single(Remote.TunnelPids(port));

            JObject unknown = this.Farm.ServerQuery("vnc.pipe.open", new { device = Guid.NewGuid().ToString(), port = port + 1 });
            Assert.False((bool)unknown["success"]);

            Assert.True((bool)this.Farm.ServerQuery("vnc.pipe.close", new { device = Farm.Robot1Uuid })["success"]);
            // Closed means both that the port refuses connections and that no ssh process forwards
            // it any more.
            Farm.Until(() => Remote.ReadBanner(port) == null && Remote.TunnelPids(port).Count == 0, 30, "tunnel fermé");

            // Two requests for the other robot while the database holds their password lookups: one tunnel, ended by one close.
            string database = "sqlserver.py --port " + Farm.DatabasePort;
            Farm.Run("pkill", "-STOP", "-f", database);
            JObject[] both = new JObject[2];
            Thread[] senders = Enumerable.Range(0, 2).Select(i => new Thread(() => both[i] = this.Farm.ServerQuery("vnc.pipe.open", new { device = Farm.Robot2Uuid, port = port + 4 }))).ToArray();
            Array.ForEach(senders, sender => sender.Start());
            // This gives both queries time to reach the service before the database resumes.
            Thread.Sleep(2000);
            Farm.Run("pkill", "-CONT", "-f", database);
            Array.ForEach(senders, sender => sender.Join());
            Assert.All(both, response => Assert.True((bool)response["success"], response.ToString()));
            Assert.Single(Remote.TunnelPids(port + 4));
            Assert.True((bool)this.Farm.ServerQuery("vnc.pipe.close", new { device = Farm.Robot2Uuid })["success"]);
            Farm.Until(() => Remote.TunnelPids(port + 4).Count == 0, 30, "tunnel fermé");
        }

        [Fact]
        public void UpdatePullsANewerVersionAndStartsItsSetup()
        {
            Farm.Run(Path.Combine(Farm.StubsDir, "update", "lay"), "3.8.0");
            JObject update = this.Farm.ServerQuery("client.version.update", new { version = "3.8.0" });
            Assert.True((bool)update["success"], update.ToString());
            string installed = Path.Combine(this.Farm.AppDir, "Update", "3.8.0", "installed-version");
            Farm.Until(() => File.Exists(installed), 60, "installation de la 3.8.0");
            Assert.Equal("3.8.0", File.ReadAllText(installed).Trim());

            Assert.False((bool)this.Farm.ServerQuery("client.version.update", new { version = "3.7.2" })["success"]);
            Assert.False(Directory.Exists(Path.Combine(this.Farm.AppDir, "Update", "3.7.2")));
        }

        // A DelPro backup zip made at a given time: the database file and DelPro's log folder.
        private static void MakeBackup(string path, string content, DateTime at)
        {
            // The zip is written under a .part name and then moved, so the watched folder never
            // holds a partial zip under its final name. Its time is set before the move.
            string temporary = path + ".part";
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(temporary)))
            {
                // The Delpro/Log entry is the folder the backup test expects to be left out of the
                // push.
                foreach (KeyValuePair<string, string> entry in new Dictionary<string, string> { { "Delpro.bak", content }, { "Delpro/Log/delpro.log", "log" } })
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    byte[] bytes = Encoding.UTF8.GetBytes(entry.Value);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            File.SetLastWriteTime(temporary, at);
            File.Move(temporary, path);
        }
    }

    // Own farm: the service is stopped and started.
    public class RemoteProcessTests
    {
        [Fact]
        public void ToolPidsAreKeptInConfWhileRunningAndKilledAtStartAndStop()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Associate();
                // This process starts at least 2 s before the next one. With conf.txt's time set
                // to 1 s ago below, only this one started before conf.txt was written.
                int leftOver = Remote.StartDetached("sleep 600");
                Thread.Sleep(2000);
                int unrelated = Remote.StartDetached("sleep 601");
                daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
                daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
                config.Load();
                config.SetProcessIds(new[] { leftOver, unrelated });
                // As after a reboot: the pid now belongs to a process started after the last run last wrote conf.txt.
                File.SetLastWriteTime(Path.Combine(farm.AppDir, "conf.txt"), DateTime.Now.AddSeconds(-1));

                ElvalixService service = farm.StartService();
                Farm.Until(() => !Remote.Alive(leftOver), 10, "processus laissé tué au démarrage");
                Assert.True(Remote.Alive(unrelated), "processus étranger tué au démarrage");
                // It is not a child of this process, so the test kills it itself.
                System.Diagnostics.Process.GetProcessById(unrelated).Kill();

                Remote.WaitKeyShared(service);
                Assert.True((bool)farm.ServerQuery("vnc.pipe.open", new { device = Farm.Robot2Uuid, port = 15903 })["success"]);
                int tunnel = Remote.TunnelPids(15903).Single();
                // The list becomes exactly the tunnel pid: both earlier pids are gone.
                Farm.Until(() => Remote.ConfProcessIds(farm).SequenceEqual(new[] { tunnel }), 10, "pid du tunnel dans conf.txt");

                farm.StopService();
                Farm.Until(() => !Remote.Alive(tunnel), 10, "tunnel tué à l'arrêt");
                Assert.DoesNotContain(tunnel, Remote.ConfProcessIds(farm));
            }
        }
    }

    internal static class Remote
    {
        public static void WaitKeyShared(ElvalixService service)
        {
            Farm.Until(() => service.DockClient.Authenticated && service.Ssh.KeyShared, 120, "clé SSH partagée");
        }

        // The banner read through 127.0.0.1:port, null when the port refuses connections.
        public static string ReadBanner(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    client.ReceiveTimeout = 5000;
                    // 12 bytes is the length of the RFB version line "RFB 003.008\n". A connection
                    // closed early gives a shorter or empty string, not null.
                    byte[] buffer = new byte[12];
                    int read = 0;
                    int count;
                    while (read < buffer.Length && (count = client.GetStream().Read(buffer, read, buffer.Length - read)) > 0)
                    {
                        read += count;
                    }
                    return Encoding.ASCII.GetString(buffer, 0, read);
                }
            }
            catch (SocketException)
            {
                return null;
            }
        }

        // The ssh processes forwarding a server port (ssh -NR port:…).
        public static List<int> TunnelPids(int port)
        {
            List<int> pids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                // Only numeric /proc entries are processes. Their NUL-separated arguments are
                // matched as "-NR port:".
                if (int.TryParse(Path.GetFileName(dir), out pid) && Remote.CommandLine(pid).Contains("-NR " + port + ":"))
                {
                    pids.Add(pid);
                }
            }
            return pids;
        }

        public static bool Alive(int pid)
        {
            // A pid with no /proc entry, or with an empty cmdline, counts as not alive.
            return Remote.CommandLine(pid).Length > 0;
        }

        public static int[] ConfProcessIds(Farm farm)
        {
            daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
            daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
            config.Load();
            // A missing list reads as empty.
            return config.ProcessIds ?? new int[0];
        }

        // A process that is not a child of this one, as left by an earlier run of the service.
        public static int StartDetached(string command)
        {
            // The command runs in the background with its output discarded, and echo $! prints its
            // pid. Once sh exits, the command is not a child of this process.
            System.Diagnostics.Process shell = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"" + command + " >/dev/null 2>&1 & echo $!\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            int pid = int.Parse(shell.StandardOutput.ReadLine());
            shell.WaitForExit();
            return pid;
        }

        private static string CommandLine(int pid)
        {
            try
            {
                // Arguments in cmdline are separated by NUL. They are joined with spaces here.
                return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ');
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
