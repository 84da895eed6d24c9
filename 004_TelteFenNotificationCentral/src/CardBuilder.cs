namespace TelteFen.NotificationCentral;

/// <summary>
/// Turns pending notifications into one card to show. A burst of ten pushes over five
/// seconds must not become ten repeated banners, so a multi-item drain collapses into a
/// single "10 new notifications" card with the newest few listed.
/// </summary>
public static class CardBuilder
{
    public static NotificationCard Build(
        IReadOnlyList<NotificationItem> items,
        string? sourceName,
        bool isTest = false,
        int maxLines = NotificationLimits.DigestLines)
    {
        // An empty list throws because no card can be built from nothing.
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            throw new ArgumentException("Nothing to show.", nameof(items));
        }

        // The cap is held to 1..50, so 0 still lists one line and 500 lists 50.
        maxLines = Math.Clamp(maxLines, 1, 50);
        var who = string.IsNullOrWhiteSpace(sourceName) ? null : NotificationText.OneLine(sourceName, 80);

        // A single item keeps its body, link and facts; a burst shows titles only.
        if (items.Count == 1)
        {
            var only = items[0];
            return new NotificationCard(
                Title: AsCardTitle(only),
                Text: string.IsNullOrWhiteSpace(only.Text) ? null : NotificationText.Truncate(only.Text, NotificationLimits.Text),
                Level: only.ShownLevel,
                Url: NotificationText.SafeLink(only.Url),
                Facts: (only.Facts ?? Array.Empty<FactLine>())
                    .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Name))
                    .Take(NotificationLimits.Facts)
                    .Select(f => new FactLine(
                        NotificationText.OneLine(f.Name, NotificationLimits.FactName),
                        NotificationText.Truncate(f.Value, NotificationLimits.FactValue)))
                    .ToList(),
                Lines: [],
                MoreCount: 0,
                Source: who,
                OccurredUtc: only.OccurredUtc,
                IsTest: isTest);
        }

        // Newest first, so the listed lines and the card time come from the latest items.
        var ordered = items.OrderByDescending(b => b.OccurredUtc).ToList();
        var lines = ordered.Take(maxLines).Select(
            b => new CardLine(
                AsCardTitle(b),
                NotificationText.SafeLink(b.Url),
                b.ShownLevel)).ToList();
        // For example, 14 items with maxLines 10 give 10 lines and MoreCount 4.
        return new NotificationCard(
            Title: $"{items.Count} new notifications",
            Text: null,
            Level: items.Max(b => b.ShownLevel),
            Url: null,
            Facts: [], Lines: lines,
            MoreCount: items.Count - lines.Count,
            Source: who,
            OccurredUtc: ordered[0].OccurredUtc,
            IsTest: isTest);
    }

    /// <summary>
    /// The random id makes each test item distinct.
    /// </summary>
    public static NotificationItem TestItem(string app, string tenant, string scope, DateTimeOffset now) =>
        new(
            EventId: "test-" + Guid.NewGuid().ToString("N"),
            App: app, Tenant: tenant, Scope: scope,
            EventType: "Notification.Test",
            Level: NotificationLevel.Success,
            Title: "Notifications are working",
            Text: "TelteFen Notification Center can show banners on this device.",
            Url: null,
            Facts: [],
            OccurredUtc: now,
            Resolved: false);

    /// <summary>The small monospace meta line beneath the body.</summary>
    public static string Footer(NotificationCard card)
    {
        var s = new List<string>();
        if (card.Source is not null)
        {
            s.Add(card.Source);
        }

        s.Add(card.Level.ToString());
        if (card.OccurredUtc is { } when)
        {
            // Always rendered in UTC with a fixed pattern, so every client shows the same footer.
            s.Add(when.UtcDateTime.ToString("d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC");
        }

        if (card.IsTest)
        {
            s.Add("Test");
        }

        return string.Join(" · ", s);
    }

    /// <summary>
    /// A resolved notification gets its title prefixed with "Resolved: " so the colour
    /// change is not the only signal. Falls back to the event type when there is no title.
    /// </summary>
    private static string AsCardTitle(NotificationItem b)
    {
        var title = NotificationText.OneLine(b.Title, NotificationLimits.Title);
        if (title.Length == 0)
        {
            title = NotificationText.OneLine(b.EventType, NotificationLimits.EventType);
        }

        // Shortened again after the prefix is added, so the full title still stays within 200
        // characters.
        return b.Resolved ? NotificationText.OneLine("Resolved: " + title, NotificationLimits.Title) : title;
    }
}
