/*
 * Hosts a single-instance named pipe that exchanges newline-delimited JSON objects with one
 * interface client. A looping process calls MainLoop repeatedly. Each pass does one of three
 * things: it creates the pipe and blocks until a client connects, it tears down a pipe whose
 * client has gone, or it reads one line, deserializes it to a dictionary and raises OnRequest
 * through the watchdog. Send writes messages on the same pipe, tagging each with an "__action"
 * key, and drops them when no client is connected.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;

using daldenia.Core;
using daldenia.Core.Process;

namespace daldenia.Pipe
{
	public class Server
	{
		public const string PIPE_NAME = "elvalix_service_pipe";
		public event PipeRequestEventHandler OnRequest;

		private Watchdog Watchdog;
		private NamedPipeServerStream Pipe = null;
		// Un seul lecteur par connexion : il garde en tampon les lignes déjà reçues
		private StreamReader Reader = null;
		private LoopProcess MainLoopProcess;

		public Server(Watchdog watchdog)
		{
			this.Watchdog = watchdog;
			this.MainLoopProcess = new LoopProcess(watchdog, this.MainLoop, "pipe.read");
		}

		public void Start()
		{
			this.MainLoopProcess.Start();
			this.Watchdog.LogDebug("Démarrage du Pipe");
		}
		public void Stop()
		{
			this.MainLoopProcess.Stop(false);
			this.Disconnect();
			this.Watchdog.LogInfo("Arrêt du Pipe");
		}

		private void Disconnect()
		{
			if (this.Pipe == null)
				return;

			if (this.Pipe.IsConnected)
				this.Watchdog.LogInfo("Interface déconnecté");

			this.Pipe.Close();
			this.Pipe.Dispose();
			this.Pipe = null;
			this.Reader = null;
		}
		private void MainLoop()
		{
			if (this.Pipe == null)
			{
				// Passing 1 as the instance count allows only one client at a time. The reader is
				// created per pipe, so buffered lines never leak into the next connection.
				this.Pipe = new NamedPipeServerStream(Server.PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				this.Reader = new StreamReader(this.Pipe);
				try
				{
					// Blocks this pass until a client connects. If an IOException is swallowed
					// here, the pipe stays non-null but unconnected, so the next pass disconnects
					// it and the pass after that recreates it.
					this.Pipe.WaitForConnection();
					this.Watchdog.LogInfo("Interface connecté");
				}
				catch (IOException) { }
				catch (Exception e)
				{
					this.Watchdog.LogError(e);
				}
			}
			else if (!this.Pipe.IsConnected)
			{
				this.Disconnect();
			}
			else
			{
				try
				{
					string line = this.Reader.ReadLine();
					// ReadLine returns null when the client closes the stream. An empty line is
					// treated as a disconnect as well.
					if (string.IsNullOrEmpty(line))
					{
						this.Disconnect();
						return;
					}
					Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(line);

					// A malformed line throws in the deserializer and is only logged below, so the
					// connection stays open for the next line.
					this.Watchdog.WrapEvent(this.OnRequest, this, new PipeRequestEventArgs(data));
				}
				catch (Exception e)
				{
					this.Watchdog.LogError(e);
				}
			}
		}

		public void Send(string action, Dictionary<string, object> Data = null)
		{
			if (this.Pipe == null || !this.Pipe.IsConnected)
				return;

			if (Data == null)
				Data = new Dictionary<string, object>();

			// Writes into the caller's dictionary, so the passed-in object keeps the "__action"
			// key afterwards.
			Data["__action"] = action;
			string line = JsonConvert.SerializeObject(Data);

			try
			{
				// Disposing this writer would also close the pipe stream, so it is only flushed.
				StreamWriter writer = new StreamWriter(this.Pipe);

				writer.WriteLine(line);
				writer.Flush();

				// Blocks until the client has read every byte written, so the caller waits on a
				// slow reader.
				this.Pipe.WaitForPipeDrain();
			}
			catch (TargetInvocationException) { }
			catch (Exception e)
			{
				this.Watchdog.LogError(e);
			}
		}
	}
}
