/*
 * Reads the TLS stream on its own watchdog loop and turns the byte stream into framed messages:
 * chunks are decoded as UTF-8, buffered, and split on Client.EOD. Each complete frame goes to a
 * new thread, which checks its length prefix, parses the JSON body and passes dictionaries that
 * carry "type" and "rid" to Client.RecvData. Connect must supply the stream before the loop starts
 * reading, and Disconnect stops the loop and drops the stream. Read failures, including timeouts
 * and zero-byte reads, are reported to Client.Stat and end the current pass of the loop.
 */
using Newtonsoft.Json;
using daldenia.Core;
using daldenia.Core.Process;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace daldenia.Dock {
    public class ClientReader {
        private Watchdog Watchdog;
        private Client Client;
        private System.Net.Security.SslStream Stream;
        private LoopProcess ReadProcess;
        private const int ReadLength = 2048;
        /// <summary>
        /// Kept as a field because a Decoder holds state, so a multi-byte character split across
        /// two reads is completed on the next read.
        /// </summary>
        private System.Text.Decoder UTF8Decoder = Encoding.UTF8.GetDecoder();
        private TimeSpan ReadTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Group 1 takes the leading digits as the declared length and group 2 takes the rest as
        /// the payload; for 5hello, group 1 is 5 and group 2 is hello.
        /// </summary>
        private Regex MatchRecvDataRegex = new Regex(@"(\d+)(.+)");
        /// <summary>
        /// Array form needed by the string-separator overload of string.Split.
        /// </summary>
        string[] EOD = new string[] { Client.EOD };
        /// <summary>
        /// Delay used only after an IOException in ReadLoop, before the pass returns.
        /// </summary>
        private TimeSpan WaitAliveReadTime = TimeSpan.FromSeconds(15);

        public ClientReader(Watchdog watchdog, Client client) {
            this.Watchdog = watchdog;
            this.Client = client;
            this.ReadProcess = new LoopProcess(Watchdog, this.ReadLoop, "dock.client.read");
        }

        public void Connect(System.Net.Security.SslStream stream) {
            this.Stream = stream;
            // Also set on the stream, although ReadLoop enforces the same limit itself by waiting
            // on the async handle.
            this.Stream.ReadTimeout = (int)this.ReadTimeout.TotalMilliseconds;
            this.ReadProcess.Start();
        }

        public void Disconnect() {
            this.ReadProcess.Stop();
            this.Stream = null;
        }

        /// <summary>
        /// Runs on its own thread for each frame. A format, length or JSON failure is logged as
        /// critical and the frame is dropped; frames without "type" or "rid" are dropped without a
        /// log.
        /// </summary>
        private void OnData(string rawData) {
            Dictionary<string, dynamic> data;
            // Vérification du format
            try {
                Match m = MatchRecvDataRegex.Match(rawData);
                if (!m.Success) {
                    throw new Exception("Les données ne sont pas formattées correctement");
                }
                int length = int.Parse(m.Groups[1].ToString());
                string payload = m.Groups[2].ToString();
                // Compares UTF-16 characters of the decoded text, which matches the json.Length
                // prefix written by ClientWriter; the frame 7{"a":1} passes because {"a":1} is 7
                // characters.
                if (length != payload.Length) {
                    throw new Exception($"Les données ne sont pas de la bonne longueur (attendu: {length}, renseigné: {payload.Length} ");
                }

                // Dates in incoming JSON are converted to local time.
                var settings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local };
                // Nested objects come back as JObject, and RecvRequest relies on this when it
                // reads the "payload" header.
                data = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(payload, settings);
            } catch (Exception e) {
                this.Watchdog.LogCritical($"Problème de décodage JSON(datas {rawData}, error: {e})");
                return;
            }
            if (data == null || !data.ContainsKey("type") || !data.ContainsKey("rid")) {
                return;
            }

            Client.RecvData(data);
        }

        /// <summary>
        /// One pass keeps reading until a read ends exactly on a frame boundary, a read fails, or
        /// the thread is interrupted; pendingData is local to the pass.
        /// </summary>
        private void ReadLoop() {
            byte[] bytes = new byte[ReadLength];
            StringBuilder pendingData = new StringBuilder();
            int readBytesCount = -1;
            bool endBreak = false;
            do {
                // Récupération des données
                try {
                    // ReadAsync : sous Mono 6.8, un BeginRead en attente bloque les BeginWrite de l'écrivain (mono/mono#18865)
                    IAsyncResult beginReadResult = Stream.ReadAsync(bytes, 0, ReadLength);
                    // Waits up to ReadTimeout (30 minutes); if it runs out, a
                    // ReaderTimeoutException is thrown and counted as a read error below.
                    if (!beginReadResult.AsyncWaitHandle.WaitOne(ReadTimeout, true)) {
                        throw new ReaderTimeoutException();
                    }
                    // The async result is the Task<int> from ReadAsync, so GetResult gives the
                    // byte count and rethrows any read exception.
                    readBytesCount = ((System.Threading.Tasks.Task<int>)beginReadResult).GetAwaiter().GetResult();
                    beginReadResult.AsyncWaitHandle.Close();

                    // Zero bytes marks the end of the stream; ClientStat counts these apart from
                    // other read errors.
                    if (readBytesCount == 0) {
                        throw new ReaderEmptyBytesException();
                    }
                } catch (ThreadInterruptedException) {
                    // Fermeture du process
                    this.Watchdog.LogDebug("Break");
                    // Leaves the do-while, which ends this pass.
                    break;
                } catch (Exception e) {
                    // Every other failure, timeouts and empty reads included, is counted, and
                    // ClientStat disconnects the client on the eleventh.
                    Client.Stat.AddReadError(e);
                    // Pour les erreurs IO (ex: connexion fermée), on attend un peu avant de retenter une lecture
                    if (e is IOException) {
                        Thread.Sleep(WaitAliveReadTime);
                    }
                    break;
                }

                // Extraction et traitement des données      
                char[] chars = new char[UTF8Decoder.GetCharCount(bytes, 0, readBytesCount)];
                // Bytes of an unfinished character stay in the decoder, so chars holds only
                // complete characters.
                UTF8Decoder.GetChars(bytes, 0, readBytesCount, chars, 0);
                pendingData.Append(chars);

                // Buffered text A EOD B EOD C splits into [A, B, C]: A and B are dispatched and C
                // is kept. Text that ends in EOD gives an empty last part, and that ends the pass.
                string[] dataParts = pendingData.ToString().Split(EOD, StringSplitOptions.None);
                // A single part means no EOD has arrived yet, so everything stays buffered and
                // reading goes on.
                if (dataParts.Length != 1) {
                    // On récupère la dernière partie de la chaine, si celle-ci n'est pas vide, elle est incomplète et on la remet dans le buffer
                    string lastBuffer = dataParts.Last();
                    endBreak = lastBuffer == "";
                    if (!endBreak) {
                        pendingData = new StringBuilder();
                        pendingData.Append(lastBuffer);
                    }

                    // La dernière partie (vide ou incomplète) n'est pas un message
                    foreach (string dataPart in dataParts.Take(dataParts.Length - 1)) {
                        // Empty parts, which come from two EOD markers in a row, are skipped.
                        if (!string.IsNullOrEmpty(dataPart)) {
                            // Each frame is parsed on its own thread, so frames can reach
                            // Client.RecvData in a different order from the one they arrived in.
                            Thread onDataThread = new Thread(() => {
                                OnData(dataPart);
                            });
                            Watchdog.Wrap(() => {
                                onDataThread.Start();
                            });
                        }
                    }
                }
            } while (!endBreak);
        }
    }

    /// <summary>
    /// Thrown by ReadLoop on a zero-byte read; ClientStat counts it apart from other read errors.
    /// </summary>
    public class ReaderEmptyBytesException : Exception {
        public ReaderEmptyBytesException() : base("Pas de bytes à la lecture") {
        }
    }

    /// <summary>
    /// Thrown by ReadLoop when a read does not finish within ReadTimeout.
    /// </summary>
    public class ReaderTimeoutException : Exception {
        public ReaderTimeoutException() : base("Timeout en lecture") {
        }
    }
}
