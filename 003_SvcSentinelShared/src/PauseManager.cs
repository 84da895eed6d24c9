namespace SvcSentinel.Shared
{
    /// <summary>
    /// Pauses monitoring of individual monitored services/apps. A paused service/app is
    /// skipped by CheckServices / CheckApplications, including scheduled restarts.
    ///
    /// How it works: Each paused service/app gets a FLAG FILE in the
    /// Services/ or Apps/ folder under the configured pause path. This works across
    /// processes because every process can read the folders directly. Pausing survives
    /// a restart, and the flag can be removed with File Explorer manually.
    /// </summary>
    public static class PauseManager
    {
        #region Service Pause / Resume

        /// <summary>Pause indefinitely (no expiry).</summary>
        public static void PauseService(string name)
        {
            WriteFile(ServiceFile(name));
        }

        /// <summary>Pause for a specific duration. Expires automatically after the given time.</summary>
        public static void PauseService(string name, TimeSpan duration)
        {
            WriteFile(ServiceFile(name), duration);
        }

        public static void ResumeService(string name)
        {
            DeleteFile(ServiceFile(name));
        }

        public static bool IsServicePaused(string name)
        {
            return CheckPaused(ServiceFile(name));
        }
        #endregion

        #region Application Pause / Resume

        /// <summary>Pause indefinitely (no expiry).</summary>
        public static void PauseApplication(string name)
        {
            WriteFile(AppFile(name));
        }

        /// <summary>Pause for a specific duration. Expires automatically after the given time.</summary>
        public static void PauseApplication(string name, TimeSpan duration)
        {
            WriteFile(AppFile(name), duration);
        }

        public static void ResumeApplication(string name)
        {
            DeleteFile(AppFile(name));
        }

        public static bool IsApplicationPaused(string name)
        {
            return CheckPaused(AppFile(name));
        }
        #endregion

        #region Pause / Resume All

        public static void PauseAllServices()
        {
            // Only services in the current list are paused. A service added later starts out
            // unpaused.
            foreach (var svc in Settings.MonitoredServices)
                PauseService(svc.Name);
        }

        public static void ResumeAllServices()
        {
            foreach (var svc in Settings.MonitoredServices)
                ResumeService(svc.Name);
        }

        public static void PauseAllApplications()
        {
            foreach (var app in Settings.MonitoredApplications)
                PauseApplication(app.Name);
        }

        public static void ResumeAllApplications()
        {
            foreach (var app in Settings.MonitoredApplications)
                ResumeApplication(app.Name);
        }
        #endregion

        #region Helpers

        /// <summary>
        /// The name is used as a file name as given, so a name with path or invalid characters
        /// changes the path or makes Path.Combine or the file write throw.
        /// </summary>
        private static string ServiceFile(string name) => Path.Combine(Settings.PausedPath, "Services", name + ".pause");
        private static string AppFile(string name) => Path.Combine(Settings.PausedPath, "Apps", name + ".pause");

        private static void WriteFile(string path, TimeSpan? duration = null)
        {
            // Creates the Services or Apps folder on first use. Writing the file again replaces
            // any earlier expiry.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Flag file format: "never" for indefinite pause, or an ISO 8601 UTC timestamp.
            var content = duration.HasValue
                ? DateTimeOffset.UtcNow.Add(duration.Value).ToString("o")
                : "never";
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Returns true if the flag file exists AND (if it has a timestamp) the
        /// timestamp is still in the future. Expired flag files are cleaned up
        /// automatically so old flags don't accumulate.
        /// </summary>
        private static bool CheckPaused(string path)
        {
            // The flag file is read on every check, so a flag created or deleted from outside
            // takes effect on the next pass.
            if (!File.Exists(path)) return false;

            try
            {
                var text = File.ReadAllText(path).Trim();

                // "never" never expires — paused until manually resumed.
                if (text.Equals("never", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Timestamped pause — check expiry.
                if (DateTimeOffset.TryParse(text, out var expiry))
                {
                    if (expiry > DateTimeOffset.UtcNow)
                        return true; // still active

                    // Expired — clean up the stale flag.
                    try { File.Delete(path); } catch { }
                    // Returns false even if the delete failed, so an expired pause never blocks
                    // monitoring.
                    return false;
                }

                // Couldn't parse the content — treat as paused indefinitely (fail safe).
                return true;
            }
            catch
            {
                // Re-checks existence so that a file deleted between the first check and the read
                // counts as not paused.
                return File.Exists(path); // can't read — assume paused, fail safe
            }
        }

        private static void DeleteFile(string path)
        {
            // A failed delete throws, so a resume that did not happen is not taken for one; a
            // missing folder holds no flag.
            try { File.Delete(path); } catch (DirectoryNotFoundException) { }
        }
        #endregion
    }
}
