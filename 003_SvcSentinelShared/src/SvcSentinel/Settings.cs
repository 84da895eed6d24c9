/*
 * Holds process-wide configuration as public static members: data folders under
 * CommonApplicationData, log retention and level, license values, notification and monitoring
 * switches, SMTP settings, and the lists of monitored services and applications. Plain data
 * classes describe each of those entries, and a small static queue keeps recent service actions.
 * Static field initializers run in textual order, so paths built from other paths and the level
 * switch built from LogLevel depend on where they are declared. Everything is settable, so the
 * values here are defaults until something replaces them.
 */
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Channels;

namespace SvcSentinel
{
	public class Settings
	{
		#region Application Paths
		/// <summary>
		/// Every path below is combined from this one at type initialization; changing
		/// ProgramDataPath later does not move them.
		/// </summary>
		public static string ProgramDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SvcSentinel");
		public static string ConfigsPath = Path.Combine(ProgramDataPath, "Configs");
		public static string LogPath = Path.Combine(ProgramDataPath, "Log");
		public static string JobScheduleFile = Path.Combine(ProgramDataPath, "JobSchedule.json");
		/// <summary>
		/// ConfigsPath must be declared above this line, or it would still be null when this
		/// initializer runs.
		/// </summary>
		public static string ConfigFilePath = Path.Combine(Settings.ConfigsPath, "SvcSentinel.json");
		public static string PausedPath = Path.Combine(ProgramDataPath, "Paused");
		/// <summary>
		/// The folder of the running program, where the service's appsettings.{environment}.json lives.
		/// </summary>
		public static string ExePath = AppContext.BaseDirectory;
		/// <summary>
		/// The log folder's name under the data folder (ProgramDataPath, or the working folder in Development).
		/// </summary>
		public static string DataFolderBase = "Log";
		#endregion Application Paths

		#region Log files
		/// <summary>
		/// How many daily files each file log keeps; reuse lets more than one process write to the same file.
		/// </summary>
		public static int LogCount = 31;
		/// <summary>
		/// Debug variants of the retention count and reuse flag, used alongside LogCount and
		/// ReuseLogs.
		/// </summary>
		public static int LogCountDebug = 7;
		public static bool ReuseLogs = true;
		public static bool ReuseLogsDebug = true;
		#endregion Log files

		#region Log levels
		/// <summary>
		/// Parsed case-insensitively by ParsedLogLevel, so "warning" and "Warning" both work.
		/// </summary>
		public static string LogLevel = "Error";
		/// <summary>
		/// Reads ParsedLogLevel once, when the type initializes; LogLevel must stay declared above
		/// so it is already "Error" and not null at that moment.
		/// </summary>
		public static LoggingLevelSwitch LogLevelSwitch = new LoggingLevelSwitch(ParsedLogLevel);
		public static Serilog.Events.LogEventLevel ParsedLogLevel
		{
			get
			{
				// Any text that does not parse falls back to Error, the same level as the default
				// string.
				return Enum.TryParse<Serilog.Events.LogEventLevel>(LogLevel, ignoreCase: true, out var result) ? result : Serilog.Events.LogEventLevel.Error;
			}
		}
	
		#endregion Log levels


		#region License Settings
		public static string LicenseKey { get; set; } = string.Empty;
		public static string LicenseEmail { get; set; } = string.Empty;
		#endregion License Settings

		#region Notification and Monitoring Switches
		/// <summary>
		/// When false, alert emails (restarts, relaunches, invalid license) are not sent. GUI setting; default on.
		/// </summary>
		public static bool NotificationsEnabled { get; set; } = true;

		/// <summary>
		/// Whether monitoring actions are currently allowed. Default allows.
		/// </summary>
		public static Func<bool> MonitoringAllowed { get; set; } = () => true;
		#endregion Notification and Monitoring Switches

		public static Infrastructure Infrastructure { get; set; } = new Infrastructure();

		public static SmtpSettings SmtpConfig { get; set; } = new SmtpSettings();

		/// <summary>
		/// Service Name values feed alert dedup keys and the per-service failure episodes in
		/// RestartFailureAlerts, which compare them ignoring case.
		/// </summary>
		public static List<MonitoredService> MonitoredServices { get; set; } = new List<MonitoredService>();

		public static List<MonitoredApplication> MonitoredApplications { get; set; } = new List<MonitoredApplication>();
   }

	public class Infrastructure
	{
		public string SvcSentinel_IP { get; set; } = "127.0.0.1";
		public int SvcSentinel_Port { get; set; } = 56003;
		public string SvsSentinelInterface_IP { get; set; } = "127.0.0.1";
		public int SvsSentinelInterface_Port { get; set; } = 56004;
	}

	public class SmtpSettings
	{
		public bool Enabled { get; set; } = false;
		public string SmtpServer { get; set; } = string.Empty;
		public int SmtpPort { get; set; } = 587;
		public bool UseSsl { get; set; } = true;
		public string Username { get; set; } = string.Empty;
		public string Password { get; set; } = string.Empty;
		public string FromAddress { get; set; } = string.Empty;
		public string FromDisplayName { get; set; } = string.Empty;
		public List<string> ToAddresses { get; set; } = new List<string>();
	}

	public class MonitoredService
	{
		/// <summary>
		/// Used in alert text and as the fallback label when DisplayName is blank.
		/// </summary>
		public string Name { get; set; } = string.Empty;
		public string DisplayName { get; set; } = string.Empty;
		public bool MonitoringActive { get; set; } = true;
		public int CheckInterval_sec { get; set; } = 30;
		public string RestartTime { get; set; } = string.Empty;
		public bool NotifyOnRestart { get; set; } = false;
		public bool AutoRestart { get; set; } = false;
		/// <summary>
		/// Null until an automatic restart has been recorded.
		/// </summary>
		public DateTime? LastAutoRestart { get; set; }
	}

	public class MonitoredApplication
	{
		public string Name { get; set; } = string.Empty;
		public bool MonitoringActive { get; set; } = true;
		public int CheckInterval_sec { get; set; } = 30;
		public string Path { get; set; } = string.Empty;
		/// <summary>
		/// Off by default, like NotifyOnRestart on services.
		/// </summary>
		public bool NotifyOnStop { get; set; } = false;
	}

	public static class ServiceLog
	{
      public static Queue<ServiceLogEntry> Log { get; set; } = new Queue<ServiceLogEntry>();
      /// <summary>
      /// Drops the oldest entries first until at most sizeLimit remain; e.g. 105 entries with the
      /// default 100 dequeues five, and a limit of 0 empties the queue.
      /// </summary>
      public static void SetSize(int sizeLimit = 100)
      {
         while (Log.Count > sizeLimit)
         {
            Log.Dequeue();
         }
      }
   }

	public class ServiceLogEntry
	{
      public string ServiceName { get; set; }
      public string Action { get; set; }
      public DateTime ActionTime { get; set; }

      public ServiceLogEntry(string name, string action, DateTime actionTime)
      {
         ServiceName = name; 
         Action = action; 
         ActionTime = actionTime;
      }
   }
}
