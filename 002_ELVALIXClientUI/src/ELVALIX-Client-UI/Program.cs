/*
 * Starts the WinForms app by building ElvalixUi, which owns the main form and the pipe client,
 * starting the client's reader thread and running the message loop on the main form. ElvalixUi
 * receives the service's callbacks on the reader thread and uses Invoke to apply form changes on
 * the UI thread. It shows either the first-use form or the main form, depending on whether the
 * service reports the installation as associated. Closing the first-use form, or a stopped
 * service, ends the whole process.
 */
using System;
using System.Windows.Forms;
using log4net;

namespace alvobex
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ElvalixUi ElvalixUi = new ElvalixUi();
            // Start launches the pipe thread. Application.Run then keeps this thread in the
            // message loop until MainForm closes.
            ElvalixUi.Start();
            Application.Run(ElvalixUi.MainForm);
        }
    }

    /// <summary>
    /// Handles logging, startup and shutdown, and form switching. Client and Controller call it
    /// from the pipe reader thread.
    /// </summary>
    public class ElvalixUi : ApplicationContext
    {
        public const string VERSION = "3.7.2";
        public bool Initialized { get; private set; }
        public Pipe.Controller ClientController { get; private set; }

        private readonly ILog Logger = LogManager.GetLogger("root");
        private bool Associated;
        private Pipe.Client Client;
        private FirstUseForm FirstUseForm;
        public OverviewForm MainForm;

        public ElvalixUi()
        {
            // Shows the exception text to the user. The handler cannot stop the process from
            // terminating.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // Catch toutes les erreurs graves qui n'ont pas été attrapées, ne devrait pas avoir lieu en prod,
                // Mais en cas d'erreur non capture, affiche un message d'erreur visible par l'utilisateur
                MessageBox.Show(args.ExceptionObject.ToString(), "Erreur non gérée");
            };

            // MainForm exists before Start, so later Invoke calls have a target.
            MainForm = new OverviewForm(this);
        }

        public void LogDebug(string message)
        {
            Logger.Debug(message);
        }
        public void LogInfo(string message)
        {
            Logger.Info(message);
        }
        public void LogError(string message)
        {
            Logger.Error(message);
        }
        public void LogError(Exception error)
        {
            Logger.Error(error);
        }

        /// <summary>
        /// Closes the pipe, then Environment.Exit(1) terminates the process with exit code 1 and
        /// never returns.
        /// </summary>
        public void Stop()
        {
            if(Client != null)
            {
                Client.Stop();
            }
            Environment.Exit(1);
        }

        public void Start()
        {
            // Pipe Client
            Client = new Pipe.Client(this);
            ClientController = new Pipe.Controller(this, Client);
            Client.OnRequest += ClientController.OnRequest;
            Client.Start();
        }

        public void StoppedService()
        {
            // The message box blocks the calling thread, usually the reader thread, until the user
            // dismisses it, and only then does the process exit.
            MessageBox.Show("Le service ELVALIX Client est arrêté. Veuillez le démarrer.", "Service arrêté", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Stop();
        }

        private void ShowFirstUseForm()
        {
            // Invoke runs the lambda on MainForm's UI thread and makes the reader thread wait for
            // it. WinForms controls may only be touched by the thread that owns them.
            MainForm.Invoke(new MethodInvoker(() =>
            {
                MainForm.ShowInTaskbar = false;

                FirstUseForm = new FirstUseForm(ClientController);
                FirstUseForm.Show();

                // De l'autre arrêter le client pipe
                FirstUseForm.FormClosing += (e, args) =>
                {
                    // Closing the first-use form exits the whole application.
                    Stop();
                };
            }));
        }

        private void ShowMainForm()
        {
            MainForm.Invoke(new MethodInvoker(() =>
            {
                // FirstUseForm exists only after a non-associated initialization, so it is null
                // when the service reported an association at startup.
                if (FirstUseForm != null)
                {
                    FirstUseForm.Hide();
                }

                MainForm.ShowInTaskbar = true;
                MainForm.Opacity = 1;

                // Show is called only when the form is hidden.
                if (!MainForm.Visible)
                {
                    MainForm.Show();
                }
            }));
        }

        public void initComplete(bool associated)
        {
            Associated = associated;
            Initialized = true;

            if (associated)
            {
                ShowMainForm();
            }
            else
            {
                ShowFirstUseForm();
            }
        }

        /// <summary>
        /// Switches to the main form on success. On failure, it shows errorReason in the first-use
        /// form, which this path expects to exist.
        /// </summary>
        public void AssociationResponse(bool associated, string errorReason = null)
        {
            if (associated)
            {
                ShowMainForm();
            }
            else
            {
                MainForm.Invoke(new MethodInvoker(() =>
                {
                    FirstUseForm.ShowErrorMessage(errorReason);
                }));

            }

        }
    }
}
