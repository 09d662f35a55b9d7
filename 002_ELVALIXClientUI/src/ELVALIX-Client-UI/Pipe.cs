/*
 * Connects the UI to a local service over a named pipe and turns the service's line-based JSON
 * messages into UI updates. Client runs a background thread that opens the pipe, sends an
 * "initialization" request, then reads one JSON object per line, wraps it in PipeRequestEventArgs
 * and raises OnRequest. Controller, subscribed to that event, dispatches on the "__action" field
 * to update the forms. It also sends association and backup requests back through Client.Send,
 * which writes in the same one-line JSON format. A failed connection reports the service as
 * stopped, and an empty read ends the read loop without reconnecting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace alvobex.Pipe
{
    public delegate void PipeRequestEventHandler(object sender, PipeRequestEventArgs args);
    public class Client
    {
        /// <summary>
        /// The service's server pipe must use this same name.
        /// </summary>
        public const string PIPE_NAME = "elvalix_service_pipe";
        /// <summary>
        /// Handlers run on the pipe reader thread, not on the UI thread.
        /// </summary>
        public event PipeRequestEventHandler OnRequest;
        private readonly ElvalixUi Ui;
        private NamedPipeClientStream Pipe;
        private StreamReader Reader;
        /// <summary>
        /// Disconnect can run on another thread through Stop while the loop thread reads this flag,
        /// so volatile keeps the loop from using a stale value.
        /// </summary>
        private volatile bool Running;
        private Thread MainThread;
        private bool DisconnectInProgress = false;

        public Client(ElvalixUi ui)
        {
            Ui = ui;
        }

        public void Start()
        {
            MainThread = new Thread(new ThreadStart(MainLoopWrapper));
            // Must be true before the thread starts, or the while in MainLoopWrapper would exit at
            // once.
            Running = true;
            MainThread.Start();
        }

        public void Stop()
        {
            Disconnect();
        }

        /// <summary>
        /// Closes and releases the pipe and clears Running, so MainLoopWrapper ends after its
        /// current iteration. Running is not set back to true anywhere, so no reconnect follows.
        /// </summary>
        private void Disconnect()
        {
            if (DisconnectInProgress)
            {
                return;
            }

            DisconnectInProgress = true;
            Running = false;
            if (Pipe != null)
            {
                Pipe.Close();
                Pipe.Dispose();
                Pipe = null;
            }
            Running = false;
            DisconnectInProgress = false;
        }

        /// <summary>
        /// Runs one iteration: on the first call it connects and sends the initialization request,
        /// then it reads and dispatches a single message. Later calls skip the connect block
        /// because Pipe stays non-null until Disconnect.
        /// </summary>
        private void MainLoop()
        {
            if (Pipe == null)
            {
                // "." targets the local machine.
                Pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // Waits up to 1000 ms for the service. A TimeoutException means nothing is
                    // listening.
                    Pipe.Connect(1000);
                }
                catch (TimeoutException)
                {
                    // StoppedService ends the process once the user dismisses its message box.
                    Ui.StoppedService();
                    return;
                }
                catch (Exception except)
                {
                    Ui.LogError(except);
                    Ui.StoppedService();
                    return;
                }

                // Un seul lecteur par connexion : un nouveau StreamReader par ligne perdrait les lignes déjà en tampon
                Reader = new StreamReader(Pipe);

                // Envoi de la demande d'initialisation
                Send("initialization");
            }
        
            if (!Pipe.IsConnected)
            {
                Ui.StoppedService();

                Thread.Sleep(1000);
                return;
            }
            
            // Blocks until a full line arrives. It returns null at the end of the stream.
            string message = Reader.ReadLine();

            // Si le message est vide, on est déconnecté
            if (string.IsNullOrEmpty(message))
            {
                // Disconnect clears Running, so the wrapper loop stops after this return.
                Disconnect();
                return;
            }

            // Décodage + traitement du message
            try
            {
                // Newtonsoft turns nested objects into JObject, booleans into bool and strings
                // into string, which Controller's casts rely on. A line that is not a JSON object
                // throws here, the outer catch logs it, and the next line is read normally.
                PipeRequestEventArgs args = new PipeRequestEventArgs(JsonConvert.DeserializeObject<Dictionary<string, object>>(message));
                // Each handler is invoked separately so that a failure in one does not skip the
                // rest. DynamicInvoke wraps a handler's exception in TargetInvocationException,
                // and that wrapper is what gets logged.
                foreach (Delegate call in OnRequest.GetInvocationList())
                {
                    try
                    {
                        call.DynamicInvoke(this, args);
                    }
                    catch (Exception error)
                    {
                        Ui.LogError(error);
                    }

                }
            }
            catch (Exception error)
            {
                Ui.LogError(error);
            }
        }

        /// <summary>
        /// Repeats MainLoop while Running and logs any exception that escapes it, so an IOException
        /// from ReadLine costs one iteration rather than the thread.
        /// </summary>
        private void MainLoopWrapper()
        {
            while (Running)
            {
                try
                {
                    MainLoop();
                }
                catch(Exception e)
                {
                    Ui.LogError(e);
                }
            }

            if (MainThread != null)
            {
                MainThread.Interrupt();
                MainThread = null;
            }
        }

        /// <summary>
        /// Sends one JSON line made of Data plus an "__action" key. The caller's dictionary is
        /// modified in place. Nothing is sent while the pipe is absent or not connected, for
        /// example before the first Connect succeeds.
        /// </summary>
        public void Send(string action, Dictionary<string, object> Data = null)
        {
            // Si la connexion est en cours, nouvelle demande refusée
            if (Pipe == null || !Pipe.IsConnected)
            {
                return;
            }

            if (Data == null)
            {
                Data = new Dictionary<string, object>();
            }
            // Overwrites any "__action" entry the caller already put in Data.
            Data["__action"] = action;

            // Ajoute l'attribut action, qui correspond à l'action correspondante de la requete
            // Nécessaire au parsage des données réponses du pipe
            string message = JsonConvert.SerializeObject(Data);
            try
            {
                // The writer buffers its output, so without Flush the line would stay in memory
                // and never reach the service.
                StreamWriter sw = new StreamWriter(Pipe);
                sw.WriteLine(message);
                sw.Flush();
                // Blocks until the service has read every written byte, so Send returns only after
                // the message has been consumed.
                Pipe.WaitForPipeDrain();
            }
            catch (IOException IOex)
            {
                Ui.LogError(IOex);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Ui.LogError(e);
            }
            catch (Exception e)
            {
                Ui.LogError(e);
            }
        }
    }

    /// <summary>
    /// Wraps one decoded message. Action is taken from "__action" when the object is built.
    /// </summary>
    public class PipeRequestEventArgs : EventArgs
    {
        public string Action { get; private set; }
        public Dictionary<string, object> RawData;

        public PipeRequestEventArgs(Dictionary<string, object> rawData)
        {
            RawData = rawData;
            // The cast throws if "__action" is not a string, and the exception propagates to
            // MainLoop's outer catch. A missing key gives a null Action, which matches no case in
            // Controller.OnRequest.
            Action = (string)Get("__action");
        }

        /// <summary>
        /// Returns null both for a missing key and for a JSON null, so callers cannot tell the two
        /// apart.
        /// </summary>
        public object Get(string key)
        {
            if (RawData.ContainsKey(key))
            {
                return RawData[key];
            }

            return null;
        }
    }

    public class Controller
    {
        private readonly ElvalixUi Ui;
        private readonly Client Client;

        public Controller(ElvalixUi ui, Client client)
        {
            Ui = ui;
            Client = client;
        }

        /// <summary>
        /// Both keys must hold JSON objects; for example, {"x": true} becomes a dictionary mapping
        /// x to true. If either key is missing, Get returns null and ToObject throws, and the
        /// exception is logged by Client's per-handler catch.
        /// </summary>
        private void ProcessSynchronizations(PipeRequestEventArgs args)
        {
            JObject synchronizations = (JObject)args.Get("synchronizations");
            JObject synchronization_ats = (JObject)args.Get("synchronization_ats");

            Dictionary<string, bool> SynchronizationsDict = synchronizations.ToObject<Dictionary<string, bool>>();
            // A nullable DateTime lets a JSON null timestamp stay null instead of failing the
            // conversion.
            Dictionary<string, DateTime?> SynchronizationAtsDict = synchronization_ats.ToObject<Dictionary<string, DateTime?>>();

            Ui.MainForm.SetSynchronizations(SynchronizationsDict, SynchronizationAtsDict);
        }

        private void ProcessDatabase(PipeRequestEventArgs args)
        {
            string version = (string)args.Get("database_version");
            // Unboxing requires a JSON boolean. A string "true" or a missing key throws here.
            bool ready = (bool)args.Get("database_ready");

            Ui.MainForm.SetDatabase(version, ready);
        }

        private void ProcessDockClient(PipeRequestEventArgs args)
        {
            string dockClientStatus = (string)args.Get("dock_client_status");
            Ui.MainForm.SetDockClientStatus(dockClientStatus);
        }

        /// <summary>
        /// Runs on the pipe reader thread. Actions not listed below are ignored.
        /// </summary>
        public void OnRequest(object sender, PipeRequestEventArgs args)
        {
            string action = args.Action;
            
            // Initialisation
            switch (action)
            {
                case "initialization":
                {
                    bool associated = (bool)args.Get("associated");

                    // Recuperation des sychronisations (les cases à cocher) du logiciel
                    Ui.initComplete(associated);
                    // initComplete runs first so that the right form is chosen before its data is
                    // filled in.
                    ProcessSynchronizations(args);

                    // Database
                    ProcessDatabase(args);

                    // Dock
                    ProcessDockClient(args);

                    string backupDirPath = (string)args.Get("backup_dir_path");
                    // Expects a JSON string: "true" gives true, while "false", any other text or a
                    // missing key gives false.
                    bool backupDirPathAuto = (string)args.Get("backup_dir_path_auto") == "true";
                    Ui.MainForm.SetBackupSettings(backupDirPath, backupDirPathAuto);

                    return;
                }

                case "association":
                {
                    bool associated = (bool)args.Get("associated");
                    string errorReason = null;

                    if (!associated)
                    {
                        // When association fails, the "error" key must be present; ToString turns
                        // any JSON value into text.
                        errorReason = args.Get("error").ToString();
                    }

                    Ui.AssociationResponse(associated, errorReason);

                    return;
                }
                
                case "sync_synchronizations":
                {
                    ProcessSynchronizations(args);
                    return;
                }
                case "sync_database":
                {
                    ProcessDatabase(args);
                    return;
                }
                
                case "sync_dock_client":
                {
                    ProcessDockClient(args);
                    return;
                }

                default:
                    return;
            }
        }

        /// <summary>
        /// The reply arrives later as an "association" message, which OnRequest routes to
        /// Ui.AssociationResponse.
        /// </summary>
        public void Associate(string key, string keyClient)
        {
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                { "key", key },
                { "keyClient", keyClient}
            };

            Client.Send("association", args);
        }

        /// <summary>
        /// Only the path is sent. No reply to this action is handled in OnRequest.
        /// </summary>
        public void SetBackupSettings(string backupDirPath)
        {
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                { "backup_dir_path", backupDirPath },
            };

            Client.Send("set_backup_settings", args);
        }

    }
}
