using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElvalixClient.Tests
{
    // The UI's side of the service's pipe: JSON lines carrying "__action", kept as they arrive.
    public class PipeClient : IDisposable
    {
        private NamedPipeClientStream Pipe;
        private StreamWriter Writer;
        private List<JObject> Messages = new List<JObject>();

        public PipeClient()
        {
            // Retries for up to 30 s until the service has created its pipe, each attempt waiting
            // 1 s. A failed stream is disposed and a fresh one is made for the next attempt.
            Farm.Until(() =>
            {
                this.Pipe = new NamedPipeClientStream(".", daldenia.Pipe.Server.PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    this.Pipe.Connect(1000);
                    return true;
                }
                catch (Exception)
                {
                    this.Pipe.Dispose();
                    return false;
                }
            }, 30, "connexion au pipe du service");

            this.Writer = new StreamWriter(this.Pipe);
            StreamReader reader = new StreamReader(this.Pipe);
            // Lines are read on a background thread, so tests never block on the pipe. Any error,
            // such as the pipe closing on Dispose, ends the thread silently.
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // This lock is shared with Received.
                        lock (this.Messages)
                        {
                            this.Messages.Add(JObject.Parse(line));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        // flush false: the line waits for the next one, both written at once.
        public void Send(string action, Dictionary<string, object> data = null, bool flush = true)
        {
            // A dictionary passed in by the caller gets __action added to it.
            data = data ?? new Dictionary<string, object>();
            data["__action"] = action;
            this.Writer.WriteLine(JsonConvert.SerializeObject(data));
            if (flush)
            {
                this.Writer.Flush();
            }
        }

        public List<JObject> Received(string action)
        {
            lock (this.Messages)
            {
                // The list is copied under the lock, so callers can iterate it without holding the
                // lock.
                return this.Messages.Where(m => (string)m["__action"] == action).ToList();
            }
        }

        public JObject WaitFor(string action, Func<JObject, bool> predicate = null, int seconds = 60)
        {
            JObject found = null;
            Farm.Until(() => (found = this.Received(action).FirstOrDefault(m => predicate == null || predicate(m))) != null, seconds, action + " reçu par l'interface");
            return found;
        }

        public void Dispose()
        {
            this.Pipe.Dispose();
        }
    }
}
