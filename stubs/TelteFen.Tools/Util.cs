// Stand-in for TelteFen.Tools' Util.GetAppVersionNumber (the maker's tools library, not served):
// reads the version of the running program from its own assembly attributes.
using System.Reflection;

namespace TelteFen.Tools;

public enum VersionType
{
    AssemblyFileVersionNumber,
}

public static class Util
{
    /// <summary>The running program's version of the given kind, or "0.0.0.0" when it has none.</summary>
    public static string GetAppVersionNumber(VersionType type)
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
        return type switch
        {
            VersionType.AssemblyFileVersionNumber =>
                assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assembly.GetName().Version?.ToString() ?? "0.0.0.0",
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };
    }
}
