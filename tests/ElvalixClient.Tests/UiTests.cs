using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using alvobex;
using daldenia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElvalixClient.Tests
{
    // The UI against the service's pipe server (a DISPLAY is needed: the run is under xvfb-run).
    public class UiTests
    {
        /// <summary>
        /// Matched literally through Regex.Escape, so it must equal the UI's text character for
        /// character.
        /// </summary>
        private const string StoppedMessage = "Le service ELVALIX Client est arrêté. Veuillez le démarrer.";

        // A separate process: the UI ends with Environment.Exit(1). Mono's call trace gives MessageBox.Show's text;
        // the box is found by its title on the X server and closed as its title bar's button does.
        [Fact]
        public void WithTheServiceStoppedTheUiSaysSoAndExits()
        {
            string exe = Path.Combine(Farm.RepoDir, "002_ELVALIXClientUI", "bin", "Debug", "net48", "ELVALIX-Client-UI.exe");
            // With this trace, Mono prints an ENTER line with the arguments each time
            // MessageBox.Show is called.
            ProcessStartInfo info = new ProcessStartInfo("mono", "--trace=M:System.Windows.Forms.MessageBox:Show \"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            StringBuilder calls = new StringBuilder();
            // Output and error events come on other threads, so calls is locked.
            DataReceivedEventHandler keep = (sender, args) =>
            {
                // Data is null when a stream ends.
                if (args.Data != null && args.Data.Contains("ENTER: System.Windows.Forms.MessageBox:Show"))
                {
                    lock (calls)
                    {
                        calls.AppendLine(args.Data);
                    }
                }
            };

            using (Process process = new Process { StartInfo = info })
            {
                process.OutputDataReceived += keep;
                process.ErrorDataReceived += keep;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    // The box is polled for until it appears; closing it lets the UI go on to
                    // Environment.Exit(1).
                    Farm.Until(() => X11.Close("Service arrêté"), 60, "boîte « Service arrêté »");
                    Assert.True(process.WaitForExit(30000), "l'interface n'a pas quitté");
                    Assert.Equal(1, process.ExitCode);
                }
                finally
                {
                    // Kills a UI still running after a failed assertion, so it does not outlive
                    // the test.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                // Waiting with no timeout also waits for the redirected streams to end, so every
                // handler has run before calls is read.
                process.WaitForExit();
            }

            string call;
            lock (calls)
            {
                call = calls.ToString();
            }
            // The trace prints each string argument as [STRING:0x<address>:text]: the message,
            // then the caption.
            Assert.Matches(":" + Regex.Escape(StoppedMessage) + @"\], \[STRING:0x[0-9a-f]+:Service arrêté\]", call);
        }

        [Fact]
        public void FirstUseShowsTheRefusalsThenAssociatesAndOpensTheOverview()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                ElvalixService service = farm.StartService();
                Farm.Until(() => service.EquipmentStorage.Initialized && service.DockClient.Connected, 60, "équipements lus, serveur connecté");
                Ui ui = new Ui(service);
                // First use shows its form while the overview stays hidden.
                ui.Until(() => ui.FirstUse() != null && ui.FirstUse().Visible && !ui.App.MainForm.Visible, "formulaire de première utilisation");

                // A key with no colon, then a key whose group the server does not know.
                string[,] refusals =
                {
                    { "farmsecret", "La clé d'association est invalide : elle doit être de la forme groupe:secret." },
                    { "other:secret", "Le groupe de cette clé d'association est inconnu du serveur. Veuillez vérifier la clé." }
                };
                for (int i = 0; i < refusals.GetLength(0); i++)
                {
                    string text = refusals[i, 1];
                    ui.Type("KeyTextBox", refusals[i, 0]);
                    ui.Click("AssociateButton");
                    // Waiting for the button to be enabled again keeps the next click from landing
                    // while the previous attempt is still pending.
                    ui.Until(() => ui.Find("ErrorLabel").Text == text && ui.Find("AssociateButton").Enabled, text);
                }
                Assert.False(ui.On(() => ui.App.MainForm.Visible));

                ui.Type("KeyTextBox", Farm.ClusterKey);
                ui.Type("KeyClientTextBox", Farm.ComputerUuid);
                ui.Click("AssociateButton");
                ui.Until(() => ui.App.MainForm.Visible && !ui.FirstUse().Visible, "vue d'ensemble après l'association");
                // The filter keeps only the association with clusterTokenId "farm", skipping any
                // sent for the refused key.
                JObject payload = (JObject)farm.WaitFor("association", m => (string)m["payload"]["clusterTokenId"] == "farm")["payload"];
                Assert.Equal(Farm.ComputerUuid, (string)payload["uuid"]);
                Assert.Equal("secret", (string)payload["clusterTokenSecret"]);
            }
        }

        [Fact]
        public void OverviewShowsTheSynchronizationsTheDatabaseAndTheServerUpdatedLive()
        {
            using (Farm farm = new Farm())
            {
                farm.AddDevices();
                farm.Associate();
                // One second back, because the labels show whole seconds only.
                DateTime start = DateTime.Now.AddSeconds(-1);
                ElvalixService service = farm.StartService();
                Ui ui = new Ui(service);
                ui.Until(() => ui.App.MainForm.Visible && ui.FirstUse() == null, "vue d'ensemble");
                ui.Until(() => ui.Find("DatabaseLabel").Text == "Prête (version 2013.1.0)", "base de données prête");
                ui.Until(() => ui.Find("DockClientStatusLabel").Text == "Connecté et authentifié", "serveur authentifié");

                foreach (string name in new[] { "EquipmentSyncLabel", "AlarmSyncLabel", "PerformanceSyncLabel", "ParameterSyncLabel" })
                {
                    Match match = null;
                    // match is set inside the condition, so after the wait it holds the successful
                    // match.
                    ui.Until(() => (match = Regex.Match(ui.Find(name).Text, @"^Synchronisé \((.+)\)$")).Success, name);
                    DateTime at = DateTime.ParseExact(match.Groups[1].Value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    Assert.InRange(at, start, DateTime.Now);
                }

                // The server is stopped first, then the database, so each label's change is seen
                // on its own.
                farm.StopDock();
                ui.Until(() => ui.Find("DockClientStatusLabel").Text == "Déconnecté", "serveur déconnecté");
                farm.StopDatabase();
                ui.Until(() => ui.Find("DatabaseLabel").Text == "Non prête (version 2013.1.0)", "base de données perdue");

                farm.StopService();
                // Stopping the service ends this UI's pipe client; its forms stay open on the
                // shared thread.
                Farm.Until(() => ui.PipeThread() == null, 30, "fil du pipe de l'interface terminé");
            }
        }

        [Fact]
        public void BackupFolderFoundAutomaticallyIsShownAndCannotBeChanged()
        {
            using (Farm farm = new Farm())
            {
                farm.Associate();
                ElvalixService service = farm.StartService();
                Farm.Until(() => service.DatabaseBackuper.WatchDirPathAuto, 60, "dossier des sauvegardes trouvé");
                Ui ui = new Ui(service);
                ui.Until(() => ui.App.MainForm.Visible, "vue d'ensemble");

                ui.On(() =>
                {
                    TextBox path = (TextBox)ui.Find("BackupDirPathTextBox");
                    Assert.Equal(Path.Combine(farm.Dir, "delpro-backup"), path.Text);
                    Assert.True(path.ReadOnly);
                    Assert.False(ui.Find("BackupDirPathButton").Visible);
                    Assert.False(ui.Find("BackupDirPathBrowseButton").Visible);
                    Assert.Equal("Dossier trouvé automatiquement.", ui.Find("BackupDirPathMessageLabel").Text);
                    return true;
                });
            }
        }

        [Fact]
        public void BackupFolderOfA2010DatabaseCanBeChangedAndTheServiceKeepsIt()
        {
            using (Farm farm = new Farm())
            {
                farm.Associate();
                // A 2010 database has no backup folder found automatically, so the path can be
                // edited.
                farm.Sql("UPDATE DatabaseInfo SET CurrentAppVersion = '2010.1'");
                ElvalixService service = farm.StartService();
                Farm.Until(() => service.Database.Version == "2010.1", 60, "base de données 2010");
                Ui ui = new Ui(service);
                ui.Until(() => ui.App.MainForm.Visible, "vue d'ensemble");
                ui.On(() =>
                {
                    Assert.Equal(@"C:\DelPro\Backup\", ui.Find("BackupDirPathTextBox").Text);
                    Assert.False(((TextBox)ui.Find("BackupDirPathTextBox")).ReadOnly);
                    Assert.True(ui.Find("BackupDirPathBrowseButton").Visible);
                    return true;
                });

                string missing = Path.Combine(farm.Dir, "missing");
                ui.Type("BackupDirPathTextBox", missing);
                ui.Click("BackupDirPathButton");
                Assert.Equal("Ce dossier n'existe pas.", ui.On(() => ui.Find("BackupDirPathMessageLabel").Text));

                string chosen = Directory.CreateDirectory(Path.Combine(farm.Dir, "sauvegardes")).FullName;
                // Spaces around the path are trimmed: the service must receive exactly chosen.
                ui.Type("BackupDirPathTextBox", " " + chosen + " ");
                ui.Click("BackupDirPathButton");
                Assert.Equal("Dossier enregistré.", ui.On(() => ui.Find("BackupDirPathMessageLabel").Text));
                Farm.Until(() => service.DatabaseBackuper.WatchDirPath == chosen, 30, "dossier reçu par le service");
                farm.StopService();

                // A fresh Config read from AppDir shows the path was saved to disk, not only held
                // in memory.
                daldenia.Core.Watchdog watchdog = new daldenia.Core.Watchdog();
                daldenia.Config.Config config = new daldenia.Config.Config(watchdog, new daldenia.Config.ConfigIO(watchdog, farm.AppDir));
                config.Load();
                Assert.Equal(chosen, config.BackupWatchDirPath);
            }
        }

        // The UI as Program.Main builds it, once the service's pipe listens. All the tests' UIs live on one STA thread
        // with one message loop (Mono's WinForms over X11 is not safe with a message loop per test). Their forms are
        // never closed (closing them calls Environment.Exit): the test ends by stopping the service, which ends the
        // UI's pipe client.
        private sealed class Ui
        {
            /// <summary>
            /// Created once for the whole test run: one STA thread running a message loop, and a
            /// control that Invoke sends work to.
            /// </summary>
            private static readonly Lazy<Control> Thread = new Lazy<Control>(() =>
            {
                Control dispatcher = null;
                ManualResetEvent ready = new ManualResetEvent(false);
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    dispatcher = new Control();
                    // Reading Handle creates the window handle, which Invoke needs before the loop
                    // starts.
                    IntPtr handle = dispatcher.Handle;
                    ready.Set();
                    Application.Run();
                });
                // In the background, so the loop never keeps the test host alive.
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
                return dispatcher;
            });

            private FirstUseForm[] EarlierFirstUses;

            public ElvalixUi App { get; private set; }

            public Ui(ElvalixService service)
            {
                // The UI is built only once the database is ready.
                Farm.Until(() => service.Database.Ready, 60, "base de données prête");
                Thread.Value.Invoke(new Action(() =>
                {
                    // Forms from earlier tests are never closed, so they are recorded here and
                    // excluded by FirstUse.
                    this.EarlierFirstUses = Application.OpenForms.OfType<FirstUseForm>().ToArray();
                    this.App = new ElvalixUi();
                    this.App.Start();
                }));
            }

            public T On<T>(Func<T> action)
            {
                // Runs on the shared UI thread and waits for the result.
                return (T)this.App.MainForm.Invoke(action);
            }

            public void Until(Func<bool> condition, string what)
            {
                Farm.Until(() => this.On(condition), 60, what);
            }

            // The UI's pipe client thread (Pipe.Client.MainThread): null once its loop has ended.
            public object PipeThread()
            {
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // Reads private fields by name; renaming Client or MainThread breaks this lookup.
                object client = typeof(ElvalixUi).GetField("Client", flags).GetValue(this.App);
                return client.GetType().GetField("MainThread", flags).GetValue(client);
            }

            // The first-use form of this UI, not one of an earlier test. On the UI thread.
            public FirstUseForm FirstUse()
            {
                return Application.OpenForms.OfType<FirstUseForm>().Except(this.EarlierFirstUses).FirstOrDefault();
            }

            // A control of the overview or of the first-use form, by Name. On the UI thread.
            public Control Find(string name)
            {
                Control[] found = this.App.MainForm.Controls.Find(name, true);
                // Single throws unless the first-use form has exactly one control with that name.
                return found.Length > 0 ? found[0] : this.FirstUse().Controls.Find(name, true).Single();
            }

            public void Type(string name, string text)
            {
                // The assignment is an expression returning the text, which fits Func<T>.
                this.On(() => this.Find(name).Text = text);
            }

            public void Click(string name)
            {
                this.On(() =>
                {
                    ((Button)this.Find(name)).PerformClick();
                    return true;
                });
            }
        }

        // The X server (xvfb-run's) through Xlib, which Mono's WinForms already needs.
        private static class X11
        {
            private const string Lib = "libX11.so.6";

            /// <summary>
            /// 192 bytes is the size of Xlib's XEvent union on 64-bit systems; XSendEvent copies
            /// that much.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = 192)]
            private struct ClientMessageEvent
            {
                public int Type;
                public IntPtr Serial;
                public int SendEvent;
                public IntPtr Display;
                public IntPtr Window;
                public IntPtr MessageType;
                public int Format;
                /// <summary>
                /// Data0 is the first long of the event's data.l.
                /// </summary>
                public IntPtr Data0;
                public IntPtr Data1;
            }

            [DllImport(Lib)] private static extern IntPtr XOpenDisplay(IntPtr name);
            [DllImport(Lib)] private static extern int XCloseDisplay(IntPtr display);
            [DllImport(Lib)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
            [DllImport(Lib)] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
            [DllImport(Lib)] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
            [DllImport(Lib)] private static extern int XFree(IntPtr data);
            [DllImport(Lib)] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
            [DllImport(Lib)] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessageEvent message);
            [DllImport(Lib)] private static extern int XFlush(IntPtr display);

            // Sends WM_DELETE_WINDOW to the top-level window with this title; false when there is none.
            public static bool Close(string title)
            {
                IntPtr display = XOpenDisplay(IntPtr.Zero);
                // Fails when there is no DISPLAY to connect to.
                Assert.NotEqual(IntPtr.Zero, display);
                try
                {
                    IntPtr root, parent, children;
                    int count;
                    // Only the root's direct children, the top-level windows, are searched.
                    XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
                    IntPtr[] windows = new IntPtr[count];
                    if (count > 0)
                    {
                        Marshal.Copy(children, windows, 0, count);
                        // The list is freed only when one was returned.
                        XFree(children);
                    }

                    // With no match, FirstOrDefault gives IntPtr.Zero.
                    IntPtr window = windows.FirstOrDefault(w => Name(display, w) == title);
                    if (window == IntPtr.Zero)
                    {
                        return false;
                    }
                    ClientMessageEvent message = new ClientMessageEvent
                    {
                        Type = 33,
                        Window = window,
                        MessageType = XInternAtom(display, "WM_PROTOCOLS", false),
                        Format = 32,
                        Data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
                    };
                    // With propagate false and an empty mask, the event goes to the client that
                    // created the window.
                    XSendEvent(display, window, false, IntPtr.Zero, ref message);
                    XFlush(display);
                    return true;
                }
                finally
                {
                    // The connection is closed whether or not a window was found.
                    XCloseDisplay(display);
                }
            }

            private static string Name(IntPtr display, IntPtr window)
            {
                IntPtr name;
                // XFetchName returns 0 when the window has no name.
                if (XFetchName(display, window, out name) == 0 || name == IntPtr.Zero)
                {
                    return null;
                }
                int length = 0;
                // The name is a NUL-terminated C string; its length is found by scanning.
                while (Marshal.ReadByte(name, length) != 0)
                {
                    length++;
                }
                byte[] bytes = new byte[length];
                Marshal.Copy(name, bytes, 0, length);
                XFree(name);
                // Decoded as UTF-8, which the accented title "Service arrêté" relies on.
                return Encoding.UTF8.GetString(bytes);
            }
        }
    }
}
