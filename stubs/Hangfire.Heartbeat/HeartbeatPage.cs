// Stand-in for the Hangfire.Heartbeat package (not served): UseHeartbeatPage adds a "Heartbeat" page to
// the Hangfire dashboard that lists every Hangfire server with its last heartbeat and this process's
// memory and processor time, and reloads itself every check interval.
using System.Diagnostics;
using System.Net;
using Hangfire.Dashboard;
using Hangfire.Dashboard.Pages;

namespace Hangfire.Heartbeat;

public static class GlobalConfigurationExtensions
{
    public static IGlobalConfiguration UseHeartbeatPage(this IGlobalConfiguration configuration, TimeSpan checkInterval)
    {
        DashboardRoutes.Routes.AddRazorPage("/heartbeat", _ => new HeartbeatPage(checkInterval));
        NavigationMenu.Items.Add(page => new MenuItem("Heartbeat", page.Url.To("/heartbeat"))
        {
            Active = page.RequestPath.StartsWith("/heartbeat", StringComparison.OrdinalIgnoreCase)
        });
        return configuration;
    }
}

internal sealed class HeartbeatPage(TimeSpan checkInterval) : RazorPage
{
    public override void Execute()
    {
        Layout = new LayoutPage("Heartbeat");
        using var process = Process.GetCurrentProcess();
        WriteLiteral($"<meta http-equiv=\"refresh\" content=\"{Math.Max(1, (int)checkInterval.TotalSeconds)}\">");
        WriteLiteral($"<h1 class=\"page-header\">Heartbeat</h1><p>This process ({process.Id}): {process.WorkingSet64 / (1024 * 1024)} MB, "
            + $"processor time {process.TotalProcessorTime:g}.</p>");
        WriteLiteral("<table class=\"table\"><thead><tr><th>Server</th><th>Workers</th><th>Started</th><th>Last heartbeat</th></tr></thead><tbody>");
        foreach (var server in Storage.GetMonitoringApi().Servers())
            WriteLiteral($"<tr><td>{WebUtility.HtmlEncode(server.Name)}</td><td>{server.WorkersCount}</td><td>{server.StartedAt:u}</td>"
                + $"<td>{server.Heartbeat:u}</td></tr>");
        WriteLiteral("</tbody></table>");
    }
}
