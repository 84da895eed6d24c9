using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Serilog;
using SvcSentinel.Shared;
using System.Text.Json;

namespace SvcSentinel.Notifications;

/// <summary>
/// The local port for managing NotificationCentral <b>on this computer</b>, under
/// <c>/api/notifications/...</c>.
/// </summary>
/// <remarks>
/// Reached only on this computer (<see cref="LocalOnlyFilter"/>).
/// </remarks>
internal static class NotificationsApi
{
    public static void MapNotificationsApi(this WebApplication app)
    {
        // The filter is added to the group, so every endpoint mapped below is local-only; an
        // endpoint mapped outside the group is not covered.
        RouteGroupBuilder group = app.MapGroup("/api/notifications")
            .AddEndpointFilter(new LocalOnlyFilter());

        group.MapGet("/status", (NotificationsLocalService s) => Send(s.Status()));
        group.MapGet("/destinations", async (NotificationsLocalService s, CancellationToken ct) => Send(await s.ListAsync(ct)));
        group.MapPost("/destinations", async (NewNotificationDestination body, NotificationsLocalService s, CancellationToken ct) => Send(await s.CreateAsync(body, ct)));
        group.MapMethods("/destinations/{id:guid}", ["PATCH"], async (Guid id, NotificationDestinationChange body, NotificationsLocalService s, CancellationToken ct) => Send(await s.UpdateAsync(id, body, ct)));
        group.MapDelete("/destinations/{id:guid}", async (Guid id, NotificationsLocalService s, CancellationToken ct) => Send(await s.DeleteAsync(id, ct)));
        group.MapPost("/destinations/{id:guid}/test", async (Guid id, NotificationsLocalService s, CancellationToken ct) => Send(await s.TestAsync(id, ct)));
        // Without a take query value, 50 deliveries are asked for; the value is passed on without
        // a range check here.
        group.MapGet("/destinations/{id:guid}/deliveries", async (Guid id, int? take, NotificationsLocalService s, CancellationToken ct) => Send(await s.DeliveriesAsync(id, take ?? 50, ct)));
        group.MapGet("/destinations/{id:guid}/secret", async (Guid id, NotificationsLocalService s, CancellationToken ct) => Send(await s.SecretAsync(id, ct)));
    }

    /// <summary>Turns an answer of the local service into an HTTP result.</summary>
    private static IResult Send(LocalAnswer answer)
    {
        // 204 is answered without a body, since a JSON body would contradict No Content.
        if (answer.Status == StatusCodes.Status204NoContent)
        {
            return Results.NoContent();
        }

        return Results.Json(answer.Body, statusCode: answer.Status);
    }
}

/// <summary>
/// What a call on the local port answered, as independent of HTTP as the service methods
/// it came from (<see cref="NotificationsLocalService"/>): a status plus a body.
/// </summary>
internal sealed record LocalAnswer(int Status, object? Body)
{
    public static LocalAnswer Ok(object body) => new(StatusCodes.Status200OK, body);

    public static LocalAnswer Fail(int status, string code, string error) => new(status, new NotificationsError { Code = code, Error = error });
}

/// <summary>Refuses a request that did not come from a loopback address on this computer.</summary>
/// <remarks>
/// A request is accepted only when it arrived on a loopback address, names a loopback
/// host and carries the client marker header.
/// </remarks>
internal sealed class LocalOnlyFilter : IEndpointFilter
{
    /// <summary>
    /// The body a refused call gets.
    /// </summary>
    public const string RefusedText = "Notifications can only be managed on the computer that runs the SvcSentinel service. Open SvcSentinel Settings on that computer.";

    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        if (IsAllowed(context.HttpContext))
        {
            return next(context);
        }

        // Only the address and host are logged, not the request headers.
        Log.Warning("Notifications API: refused a call from {Remote} (Host {Host})", context.HttpContext.Connection.RemoteIpAddress, context.HttpContext.Request.Host.Value);

        return ValueTask.FromResult<object?>(Results.Json(
            new NotificationsError { Code = "local_only", Error = RefusedText },
            statusCode: StatusCodes.Status403Forbidden));
    }

    /// <summary>
    /// Loopback, a loopback host name, and a non-empty client marker header.
    /// </summary>
    internal static bool IsAllowed(HttpContext http)
    {
        System.Net.IPAddress? remote = http.Connection.RemoteIpAddress;

        if (remote == null)
        {
            return false;
        }

        // A dual-stack listener reports IPv4 clients as IPv4-mapped IPv6, for which IsLoopback on
        // the mapped form is false, so the address is unmapped before the test.
        if (remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }

        if (!System.Net.IPAddress.IsLoopback(remote))
        {
            return false;
        }

        // The Host header is checked as well as the address, so a browser page on this machine
        // that reached the port under some other host name is refused.
        if (!IsLoopbackHost(http.Request.Host.Host))
        {
            return false;
        }

        // A plain cross-site browser request cannot add a custom header without a preflight, so
        // requiring the marker also rejects such requests; any non-blank value is accepted.
        return http.Request.Headers.TryGetValue("X-SvcSentinel-Client", out Microsoft.Extensions.Primitives.StringValues marker)
            && !string.IsNullOrWhiteSpace(marker.ToString());
    }

    /// <summary>
    /// Whether the host name a caller asked for names this machine: "localhost" or a
    /// loopback IP literal, also in its bracketed form.
    /// </summary>
    internal static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // The brackets are removed so that "[::1]" parses as an IP literal.
        host = host.Trim().TrimStart('[').TrimEnd(']');

        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? literal)
            && System.Net.IPAddress.IsLoopback(literal.IsIPv4MappedToIPv6 ? literal.MapToIPv4() : literal);
    }
}
