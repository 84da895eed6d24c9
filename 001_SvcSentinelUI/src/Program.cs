using System.Net.Http;
using Flurl.Http;
using Flurl.Http.Newtonsoft;
using Hangfire;
using Hangfire.MemoryStorage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;
using TelteFen.Tools;
using SvcSentinel;
using SvcSentinel.Shared;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI;

internal record LaunchRequest(string Path);

internal static class Program
{
	private const int ApiPort = 56004;

	[STAThread]
	private static void Main(string[] args)
	{
		var cts = new CancellationTokenSource();

		Directory.CreateDirectory(Settings.ProgramDataPath);
		Directory.CreateDirectory(Settings.ConfigsPath);
		Directory.CreateDirectory(Settings.LogPath);

		FlurlHttp.Clients.UseNewtonsoft();
		FlurlHttp.Clients.WithDefaults(settings =>
		{
			settings.Settings.Redirects.AllowSecureToInsecure = true;
			settings.Settings.Redirects.ForwardAuthorizationHeader = true;
			settings.AllowAnyHttpStatus();
		});

		var assemblyVersion = Util.GetAppVersionNumber(VersionType.AssemblyFileVersionNumber);
		var logger = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "SvcSentinel_UI", assemblyVersion)
			.MinimumLevel.Error()
			.CreateLogger();
		Log.Logger = logger;

		var configBuilder = new ConfigurationBuilder().SetBasePath(Settings.ConfigsPath).AddJsonFile("SvcSentinel.json", optional: true, reloadOnChange: true);
		var configuration = configBuilder.Build();
		var appSettingsSection = configuration.GetSection("SvcSentinel_Settings");
		Helpers.AssignSettings(appSettingsSection).GetAwaiter().GetResult();
		ChangeToken.OnChange(() => configuration.GetReloadToken(), () =>
		{
			var updatedSettingsSection = configuration.GetSection("SvcSentinel_Settings");
			Task.Run(() => Helpers.AssignSettings(updatedSettingsSection));
		});

		var builder = WebApplication.CreateBuilder(args);
		builder.WebHost.UseUrls($"http://127.0.0.1:{ApiPort}");
		builder.Logging.SetMinimumLevel(LogLevel.Warning);
		builder.Services.AddHangfire(x => x.UseMemoryStorage());
		builder.Services.AddHangfireServer(options =>
		{
			options.WorkerCount = 2;
			options.SchedulePollingInterval = TimeSpan.FromSeconds(5);
		});

		var app = builder.Build();

		app.MapGet("/api/health", () => Environment.MachineName);

		app.MapPost("/api/launch", (LaunchRequest req) =>
		{
			if (string.IsNullOrWhiteSpace(req.Path))
			{
				return Results.BadRequest("Path is required.");
			}
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(req.Path) { UseShellExecute = true });
				return Results.Ok();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to launch application {Path}", req.Path);
				return Results.Problem(ex.Message);
			}
		});

		app.RunAsync(cts.Token);

		Task.Run(() => JobSetUp.SetSchedule());

		var configure = args.Contains("--configure", StringComparer.OrdinalIgnoreCase);

		ApplicationConfiguration.Initialize();

		ThemeManager.Initialize(UiSettingsStore.PathFor("SvcSentinel"));
		ThemeManager.FollowSystem();

		Application.Run(new TrayApplicationContext(cts, SvcSentinelUpdates.ForProduct(), configure));
	}
}
