/*
 * Holds the settings that Config.ReadXml fills in and builds the API and signal hub connections
 * from them on first request, keeping each in a private field so later callers share one instance.
 * Log sends timestamped lines to the console in console mode and always to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dorvetra.IntegrationAgent.Configuration.ApiConnection;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration
{
	public class ConfigSettings : IConfigSettings
	{
		public string Id { get; set; }
		public bool Enabled { get; set; }
		public string Culture { get; set; }
		public bool Debug { get; set; }
		public string ApplicationPath { get; set; }
		public bool ConsoleMode { get; set; }
		public bool Export { get; set; }
		public string ApiUrl { get; set; }
		public string ApiKey { get; set; }
		public string ApiUsername { get; set; }
		public string ApiPassword { get; set; }
		public string ApiArgs { get; set; }
		public int ApiDelay { get; set; }
		public string SignalHubUrl { get; set; }
		public string Version { get; set; }
		public Dictionary<string, IDataSource> DataSources { get; set; }
		public Dictionary<string, string> Variables { get; set; }
		public List<IAction> AfterTaskActions { get; set; }

		private IApiConnection _apiConnection;
		private ISignalHubConnection _signalHubConnection;

		/// <summary>
		/// The collections start non-null so ReadXml can assign by key into Variables and
		/// DataSources without checking.
		/// </summary>
		public ConfigSettings()
		{
			Variables = new Dictionary<string, string>();
			DataSources = new Dictionary<string, IDataSource>();
			AfterTaskActions = new List<IAction>();
		}

		/// <summary>
		/// The first call initializes without calling EnsureConnection; later calls check the
		/// connection unless ensureConnection is false.
		/// </summary>
		public IApiConnection GetAPIConnection(bool ensureConnection = true)
		{
			if (_apiConnection == null)
			{
				// ApiDelay is copied when the connection is first built, so changing it afterwards
				// does not reach the cached connection.
				_apiConnection = new ApiConnection.ApiConnection(new UserAgentGenerator()) { ApiDelay = ApiDelay };
				// The URL, key and credentials are also read only here, on the first call; later
				// changes to them are not seen.
				_apiConnection.Initialize(ApiUrl, ApiKey, ApiUsername, ApiPassword, Id, ApiArgs, true);
			}
			else if (ensureConnection)
			{
				_apiConnection.EnsureConnection();
			}

			return _apiConnection;
		}

		public ISignalHubConnection GetSignalHubConnection()
		{
			if (_signalHubConnection == null)
			{
				// The hub connection gets this object itself, so it can read these settings when
				// it needs them.
				_signalHubConnection = new SignalHubConnection(this);
			}

			return _signalHubConnection;
		}

		/// <summary>
		/// Writes to log.txt under ApplicationPath; write failures are swallowed, so logging never
		/// throws.
		/// </summary>
		public void Log(string text)
		{
			// The literal separators keep the timestamp independent of the culture set from the
			// config, e.g. [2000-01-02 03:04:05].
			string logText = string.Format("[{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss}] {1}", DateTime.Now, text);
			if (this.ConsoleMode)
			{
				Console.WriteLine(logText);
			}

			try
			{
				// Append mode adds one line per call and creates the file if it is absent.
				using (var logWriter = new StreamWriter(this.ApplicationPath + @"\log.txt", true))
				{
					logWriter.WriteLine(logText);
					logWriter.Flush();
				}
			}
			catch (Exception)
			{
			}
		}
	}

	public class JsonRequestSizeException : Exception
	{
		public JsonRequestSizeException()
		{
		}
	}
}
