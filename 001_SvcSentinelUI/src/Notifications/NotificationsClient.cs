/*
 * Manages notification destinations through the SvcSentinel service's local HTTP API, but only
 * when the configured host is this computer; for any other host it fails without sending a
 * request. Each public method maps to one HTTP verb and path and goes through SendAsync. SendAsync
 * builds the request, tags it with a client header, sends any body as JSON and turns each outcome
 * into a NotificationsResult with a code and message. Host and port are read through delegates on
 * every call, so changed settings apply to the next request.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using SvcSentinel.Shared;

namespace SvcSentinel_UI.Notifications;

internal sealed record NotificationsResult<T>(bool Ok, T? Value, string Error, string Code)
{
    public static NotificationsResult<T> Success(T? value) => new(true, value, "", "");
    public static NotificationsResult<T> Failure(string code, string error) => new(false, default, error, code);
}

internal sealed class NotificationsClient
{
    public const string RemoteServiceCode = "remote_service";
    public const string ServiceDownCode   = "service_down";
    public const string OldServiceCode    = "old_service";

    /// <summary>
    /// Makes date strings in answers parse as DateTimeOffset, so their offsets are kept.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new()
    {
        DateParseHandling = DateParseHandling.DateTimeOffset
    };

    private readonly HttpClient   _http;
    /// <summary>
    /// Read again on each request, never cached.
    /// </summary>
    private readonly Func<string> _host;
    private readonly Func<int>    _port;

    public NotificationsClient(HttpClient http, Func<string> host, Func<int> port)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port ?? throw new ArgumentNullException(nameof(port));
    }

    internal static bool IsThisComputer(string host)
    {
        host = (host ?? "").Trim().TrimStart('[').TrimEnd(']');
        if (host.Length == 0 || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (IPAddress.TryParse(host, out var ip)) return IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);
        if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        return host.StartsWith(Environment.MachineName + ".", StringComparison.OrdinalIgnoreCase)
               && host.Equals(AlertHost.MachineFqdn, StringComparison.OrdinalIgnoreCase);
    }

    internal string? BaseUrl => IsThisComputer(_host()) ? $"http://127.0.0.1:{_port()}" : null;

    public Task<NotificationsResult<NotificationsStatus>> StatusAsync()
        => SendAsync<NotificationsStatus>(HttpMethod.Get, "/status");

    public Task<NotificationsResult<List<NotificationDestination>>> ListAsync()
        => SendAsync<List<NotificationDestination>>(HttpMethod.Get, "/destinations");

    public Task<NotificationsResult<CreatedNotificationDestination>> CreateAsync(NewNotificationDestination destination)
        => SendAsync<CreatedNotificationDestination>(HttpMethod.Post, "/destinations", destination);

    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits with hyphens and no braces.
    /// </summary>
    public Task<NotificationsResult<NotificationDestination>> UpdateAsync(Guid id, NotificationDestinationChange change)
        => SendAsync<NotificationDestination>(new HttpMethod("PATCH"), $"/destinations/{id:D}", change);

    public Task<NotificationsResult<object>> DeleteAsync(Guid id)
        => SendAsync<object>(HttpMethod.Delete, $"/destinations/{id:D}");

    public Task<NotificationsResult<NotificationTestResult>> TestAsync(Guid id)
        => SendAsync<NotificationTestResult>(HttpMethod.Post, $"/destinations/{id:D}/test");

    public Task<NotificationsResult<List<NotificationDelivery>>> DeliveriesAsync(Guid id, int take = 50)
        => SendAsync<List<NotificationDelivery>>(HttpMethod.Get, $"/destinations/{id:D}/deliveries?take={take}");

    public Task<NotificationsResult<NotificationSecret>> SecretAsync(Guid id)
        => SendAsync<NotificationSecret>(HttpMethod.Get, $"/destinations/{id:D}/secret");

    private async Task<NotificationsResult<T>> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var baseUrl = BaseUrl;
        if (baseUrl is null)
            return NotificationsResult<T>.Failure(RemoteServiceCode,
                "Notifications can only be managed on the computer that runs the SvcSentinel service (" + _host().Trim() + "). Open SvcSentinel Settings on that computer.");
        try
        {
            using var request = new HttpRequestMessage(method, baseUrl + "/api/notifications" + path);
            request.Headers.TryAddWithoutValidation("X-SvcSentinel-Client", "SvcSentinel_UI");
            if (body is not null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request);
            var raw = await response.Content.ReadAsStringAsync();
            // A 204 or a blank body gives a success with a default Value, so for example
            // DeleteAsync returns Ok with a null Value.
            if (response.IsSuccessStatusCode)
                return (response.StatusCode == HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(raw))
                    ? NotificationsResult<T>.Success(default)
                    : NotificationsResult<T>.Success(JsonConvert.DeserializeObject<T>(raw, Json));
            NotificationsError? envelope = null;
            // An error body that is not JSON is ignored, and the status code decides the result
            // instead.
            try { envelope = JsonConvert.DeserializeObject<NotificationsError>(raw, Json); }
            catch (JsonException) { }
            // The service's own message wins over every status-based message; a missing code
            // becomes "".
            if (envelope?.Error is { Length: > 0 } message)
                return NotificationsResult<T>.Failure(envelope.Code ?? "", message);
            // A 404 with no error message is read as a service without the notifications
            // endpoints.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return NotificationsResult<T>.Failure(OldServiceCode,
                    "This SvcSentinel service does not support notifications yet. Update SvcSentinel to the latest version.");
            // For example, a bare 500 gives code "http_500".
            return NotificationsResult<T>.Failure("http_" + (int)response.StatusCode,
                $"The SvcSentinel service answered {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                           or InvalidOperationException or ArgumentException)
        {
            return NotificationsResult<T>.Failure(ServiceDownCode,
                "Could not reach the SvcSentinel service at " + baseUrl + " - is it running?");
        }
        catch (JsonException)
        {
            return NotificationsResult<T>.Failure("bad_answer", "The SvcSentinel service sent an answer this Settings window could not read.");
        }
    }
}
