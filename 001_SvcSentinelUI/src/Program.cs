/*
 * Starts the tray application. It creates the data folders, sets Flurl defaults, sets up
 * error-level logging and loads settings that are reapplied whenever the JSON file reloads. It
 * then starts a loopback web host, which carries the health and launch routes and the in-memory
 * Hangfire server that runs the watchdog, queues the watchdog schedule, and enters the WinForms
 * message loop. The web host and the tray context share one cancellation source.
 */
using System.Net.Http;
using Flurl.Http;
using Flurl.Http.Newtonsoft;
using Hangfire;
using Hangfire.MemoryStorage;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;
using TelteFen.Tools;
using SvcSentinel;
using SvcSentinel.Shared;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI;

/// <summary>
/// Body of POST /api/launch, for example {"path":"..."}. Newtonsoft matches the name
/// case-insensitively.
/// </summary>
internal record LaunchRequest(string Path);

internal static class Program
{
	private const int ApiPort = 56004;

	[STAThread]
	private static void Main(string[] args)
	{
		// Given to both the web host and the tray context, so the tray context can stop the API by
		// cancelling it.
		var cts = new CancellationTokenSource();

		Directory.CreateDirectory(Settings.ProgramDataPath);
		// The configuration folder must exist before SetBasePath below, which throws for a missing
		// directory.
		Directory.CreateDirectory(Settings.ConfigsPath);
		Directory.CreateDirectory(Settings.LogPath);

		FlurlHttp.Clients.UseNewtonsoft();
		// Flurl clients return any status instead of throwing, follow redirects even from HTTPS to
		// HTTP, and keep the Authorization header across redirects.
		FlurlHttp.Clients.WithDefaults(settings =>
		{
			settings.Settings.Redirects.AllowSecureToInsecure = true;
			settings.Settings.Redirects.ForwardAuthorizationHeader = true;
			settings.AllowAnyHttpStatus();
		});

		var assemblyVersion = Util.GetAppVersionNumber(VersionType.AssemblyFileVersionNumber);
		Log.Logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "SvcSentinel_UI", assemblyVersion)
			.MinimumLevel.Error()
			.CreateLogger();

		// The file is optional, so a missing SvcSentinel.json gives an empty section instead of an
		// error.
		var configuration = new ConfigurationBuilder().SetBasePath(Settings.ConfigsPath).AddJsonFile("SvcSentinel.json", optional: true, reloadOnChange: true).Build();
		var appSettingsSection = configuration.GetSection("SvcSentinel_Settings");
		// Blocks until the first settings are applied, so everything started below sees them.
		Helpers.AssignSettings(appSettingsSection).GetAwaiter().GetResult();
		ChangeToken.OnChange(() => configuration.GetReloadToken(), () =>
		{
			var updatedSettingsSection = configuration.GetSection("SvcSentinel_Settings");
			// Each reload reapplies the section on a thread-pool task without waiting for it.
			Task.Run(() => Helpers.AssignSettings(updatedSettingsSection));
		});

		// Listens only on the IPv4 loopback address.
		var app = BuildApi($"http://127.0.0.1:{ApiPort}");

		// Not awaited: the host runs in the background until cts is cancelled while Main continues
		// to the UI.
		app.RunAsync(cts.Token);

		Task.Run(() => JobSetUp.SetSchedule());

		// A case-insensitive --configure flag is handed to the tray context.
		var configure = args.Contains("--configure", StringComparer.OrdinalIgnoreCase);

		ApplicationConfiguration.Initialize();

		ThemeManager.Initialize(UiSettingsStore.PathFor("SvcSentinel"));
		ThemeManager.FollowSystem();

		// Blocks in the message loop until the tray context ends the application.
		Application.Run(new TrayApplicationContext(cts, SvcSentinelUpdates.ForProduct(), configure));
	}

	/// <summary>The local API (/api/health, /api/launch) and the Hangfire server that runs the watchdog.</summary>
	internal static IWebHost BuildApi(string url)
	{
		// Building does not start listening; Main starts the host with RunAsync.
		return WebHost.CreateDefaultBuilder()
			.UseUrls(url)
			.ConfigureLogging(logging => logging.SetMinimumLevel(LogLevel.Warning))
			.ConfigureServices(services =>
			{
				services.AddRouting();
				// With memory storage, recurring jobs are lost when the process exits, so JobSetUp
				// registers them again on every start.
				services.AddHangfire(x => x.UseMemoryStorage().UseSerilogLogProvider());
				services.AddHangfireServer(options =>
				{
					options.WorkerCount = 2;
					options.SchedulePollingInterval = TimeSpan.FromSeconds(5);
				});
			})
			.Configure(web => web.UseRouter(routes =>
			{
				routes.MapGet("/api/health", context => context.Response.WriteAsync(Environment.MachineName));

				routes.MapPost("/api/launch", async context =>
				{
					var req = JsonConvert.DeserializeObject<LaunchRequest>(await new StreamReader(context.Request.Body).ReadToEndAsync());
					// A missing or null body, or a blank Path, gets a 400.
					if (string.IsNullOrWhiteSpace(req?.Path))
					{
						await WriteJson(context, 400, "Path is required.");
						return;
					}
					try
					{
						// Shell execution lets Path name a document opened by its associated
						// program, not only an executable.
						System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(req!.Path) { UseShellExecute = true });
						// Success returns 200 with an empty body.
						context.Response.StatusCode = 200;
					}
					catch (Exception ex)
					{
						Log.Error(ex, "Failed to launch application {Path}", req!.Path);
						// On failure, returns a problem-style JSON object with the exception
						// message as its detail.
						await WriteJson(context, 500, new { title = "An error occurred while processing your request.", status = 500, detail = ex.Message });
					}
				});
			}))
			.Build();
	}

	/// <summary>
	/// Serializes value with Newtonsoft, so a plain string becomes a quoted JSON string: the 400
	/// above sends "Path is required." with its quotes.
	/// </summary>
	private static Task WriteJson(HttpContext context, int status, object value)
	{
		context.Response.StatusCode = status;
		context.Response.ContentType = "application/json";
		return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
	}
}
