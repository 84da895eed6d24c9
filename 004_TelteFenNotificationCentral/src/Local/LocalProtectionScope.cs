namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// Where the protection key lives.
/// </summary>
public enum LocalProtectionScope
{
    /// <summary>Only the OS account that wrote the data can recover it.</summary>
    CurrentUser,
    /// <summary>Any process on the machine can recover it.</summary>
    LocalMachine,
}
