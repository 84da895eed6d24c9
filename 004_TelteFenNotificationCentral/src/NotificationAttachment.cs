using System.ComponentModel.DataAnnotations;
using System.Text;

namespace TelteFen.NotificationCentral;

/// <summary>
/// The publisher-owned file to deliver, held as read-only bytes.
/// </summary>
public sealed record NotificationAttachment(
    string FileName,
    ReadOnlyMemory<byte> Content)
{
    /// <summary>Canonical MIME type, inferred from the file name.</summary>
    public string ContentType => AttachmentRules.ContentTypeFor(FileName) ?? string.Empty;

    /// <summary>Wraps <paramref name="content"/> without copying it.</summary>
    public static NotificationAttachment Create(string fileName, byte[] content) => new(fileName, content);

    /// <summary>Reads a publisher file without exceeding its effective byte limit.</summary>
    public static NotificationAttachment FromFile(string path, string? fileName = null, long maxBytes = 5 * 1024 * 1024)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FromStream(fileName ?? Path.GetFileName(path), file, maxBytes);
    }

    /// <summary>Reads a caller-owned stream without exceeding its effective byte limit.</summary>
    public static NotificationAttachment FromStream(string fileName, Stream stream, long maxBytes = 5 * 1024 * 1024)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The caller's limit is clamped to 0..HardMaxBytes, so a larger requested limit still
        // stops at 25 MiB and a negative one rejects any non-empty content.
        maxBytes = Math.Clamp(maxBytes, 0, AttachmentLimits.HardMaxBytes);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            memory.Write(buffer, 0, read);
            // The size is checked after each chunk, so at most one 80 KiB buffer is read past the
            // limit before the exception is thrown.
            if (memory.Length > maxBytes) throw new InvalidDataException($"Attachment exceeds the publisher's {maxBytes} byte limit.");
        }
        // ToArray copies the data, so later changes to the stream or the buffer do not affect the
        // attachment.
        return new(fileName, memory.ToArray());
    }

    /// <summary>
    /// This replaces the generated record printing so that ToString and logs show the byte count
    /// and never the content.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("FileName = ").Append(FileName).Append(", Content = ").Append(Content.Length);
        return true;
    }
}

/// <summary>Conservative size limits used by attachment sizing and validation.</summary>
public sealed record AttachmentLimits(
    long MaxFileBytes = AttachmentLimits.DefaultMaxFileBytes,
    long MaxTotalBytes = AttachmentLimits.DefaultMaxTotalBytes,
    int MaxFiles = AttachmentLimits.DefaultMaxFiles)
{
    /// <summary>5 MiB per file.</summary>
    public const long DefaultMaxFileBytes = 5L * 1024 * 1024;
    /// <summary>10 MiB combined.</summary>
    public const long DefaultMaxTotalBytes = 10L * 1024 * 1024;
    /// <summary>Conservative file-count default.</summary>
    public const int DefaultMaxFiles = 5;
    /// <summary>Absolute byte ceiling.</summary>
    public const long HardMaxBytes = 25L * 1024 * 1024;
    /// <summary>Absolute file-count ceiling.</summary>
    public const int HardMaxFiles = 10;

    /// <summary>Returns a copy constrained to the absolute ceilings.</summary>
    public AttachmentLimits Clamped()
    {
        // The per-file limit is clamped first because it is the lower bound for the total; a total
        // smaller than one file's limit is raised to match it.
        long file = Math.Clamp(MaxFileBytes, 1, HardMaxBytes);
        return new(file, Math.Clamp(MaxTotalBytes, file, HardMaxBytes), Math.Clamp(MaxFiles, 1, HardMaxFiles));
    }
}

/// <summary>Summary of one rejected mail.</summary>
public sealed record MailProblem(string FailureKind, string Message);
