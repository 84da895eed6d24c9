// Stand-in for the maker's WinForms kit (SOLMEVIO.Tools, not served): the per-user UI settings
// file of an application (lines "Key=Value").
namespace SOLMEVIO.Tools;

public static class UiSettingsStore
{
    /// <summary>The UI settings file of <paramref name="appName"/> in the user's local application data.</summary>
    public static string PathFor(string appName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", appName, "ui-settings.txt");

    internal static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                    if (line.IndexOf('=') is var i and > 0)
                        values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return values;
    }

    internal static void Write(string path, Dictionary<string, string> values)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, values.Select(v => v.Key + "=" + v.Value));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
