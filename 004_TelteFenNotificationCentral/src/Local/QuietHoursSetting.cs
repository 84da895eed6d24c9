/*
 * Models a daily quiet-hours window in a named or the local time zone and answers whether an
 * instant falls inside it and when it ends. IsActive converts the UTC instant to wall-clock time
 * in that zone and compares the time of day with Start and End. A Start later than End means an
 * overnight window. EndsAtUtc runs only when IsActive is true, picks the end date and converts the
 * wall-clock end back to UTC. A zone id that fails to resolve is reported by TryValidate, but
 * ResolveZone silently falls back to TimeZoneInfo.Local.
 */
using System;

namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// The quiet-hours window.
/// </summary>
public sealed record QuietHoursSetting(bool Enabled, TimeOnly Start, TimeOnly End, string? TimeZoneId = null)
{
    /// <summary>
    /// Off is disabled. Its 22:00 and 07:00 times are kept but ignored while Enabled is false.
    /// </summary>
    public static QuietHoursSetting Off { get; } =
        new(false, new TimeOnly(22, 0), new TimeOnly(7, 0), null);

    public bool TryValidate(out string error)
    {
        error = string.Empty;
        // A blank zone id is valid and means the local zone.
        if (!string.IsNullOrWhiteSpace(TimeZoneId) && !TryResolveZone(TimeZoneId, out _))
        {
            error = gf.he.eE();
            return false;
        }

        // Equal start and end are an error only when enabled. IsActive treats that case as never
        // active.
        if (Enabled && Start == End)
        {
            error = gf.he.ee();
            return false;
        }

        return true;
    }

    /// <summary>True when <paramref name="nowUtc"/> falls inside the quiet window.</summary>
    public bool IsActive(DateTimeOffset nowUtc)
    {
        if (!Enabled || Start == End)
        {
            return false;
        }

        var local = System.TimeZoneInfo.ConvertTime(nowUtc, ResolveZone())
            .TimeOfDay;
        var now = TimeOnly.FromTimeSpan(local);

        // Handle both day-spanning (22:00-07:00) and ordinary (12:00-13:00) windows.
        return Start < End ? now >= Start && now < End : now >= Start || now < End;
    }

    /// <summary>
    /// When the current quiet window ends, as an absolute instant, or null when quiet hours are not
    /// active.
    /// </summary>
    public DateTimeOffset? EndsAtUtc(DateTimeOffset nowUtc)
    {
        if (!IsActive(nowUtc))
        {
            return null;
        }

        var zone = ResolveZone();
        var local = System.TimeZoneInfo.ConvertTime(nowUtc, zone);
        var now = TimeOnly.FromTimeSpan(local.TimeOfDay);

        // Take a 22:00 to 07:00 window. At 23:30, now is not before End, so the end is 07:00
        // tomorrow. At 02:00, now is before End, so the end is 07:00 today. A 12:00 to 13:00
        // window always ends on the same day.
        var endDate = Start < End || now < End ? local.Date : local.Date.AddDays(1);
        // local.Date is midnight of the local day, so adding End gives the wall-clock end.
        var endInstant = endDate + End.ToTimeSpan();
        try
        {
            return new DateTimeOffset(
                System.TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(endInstant, DateTimeKind.Unspecified), zone));
        }
        catch (ArgumentException)
        {
            // The wall-clock end falls in a daylight-saving gap; shift it an hour past the gap.
            return new DateTimeOffset(
                System.TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(endInstant.AddHours(1), DateTimeKind.Unspecified), zone));
        }
    }

    private TimeZoneInfo ResolveZone() =>
        string.IsNullOrWhiteSpace(TimeZoneId) || !TryResolveZone(TimeZoneId, out var zone)
            ? TimeZoneInfo.Local
            : zone;

    private static bool TryResolveZone(string id, out TimeZoneInfo zone)
    {
        try
        {
            // Surrounding whitespace is trimmed. A missing zone, a corrupt zone or a bad id is
            // turned into a false result instead of an exception.
            zone = TimeZoneInfo.FindSystemTimeZoneById(id.Trim());
            return true;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            // The out value must be assigned, but ResolveZone never uses it when the result is
            // false.
            zone = TimeZoneInfo.Utc;
            return false;
        }
    }
}
