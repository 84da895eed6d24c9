using System;
using System.Net;

namespace SvcSentinel.Shared
{
    /// <summary>The reporting machine identity stamped on every alert (scope + dedup-key base).</summary>
    public static class AlertHost
    {
        /// <summary>This machine's FQDN, resolved once; falls back to NetBIOS name when the lookup yields nothing.</summary>
        public static string MachineFqdn => _fqdn.Value;

        /// <summary>key = this machine's FQDN + "/" + per-item name, e.g. "ws01.corp.example/Spooler".</summary>
        public static string DedupKey(string name) => MachineFqdn + "/" + name;

        private static string ResolveFqdn()
        {
            try
            {
                // Any lookup failure is caught below, so alerts never fail because DNS is
                // unavailable.
                var entry = Dns.GetHostEntry(string.Empty); // empty ⇒ local host
                var hostName = entry.HostName;              // FQDN on domain-joined boxes, NetBIOS name otherwise
                if (!string.IsNullOrWhiteSpace(hostName))
                    return hostName;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not resolve this machine's FQDN for alerts; using {MachineName}", Environment.MachineName);
            }

            // Reached both on an exception and on a blank host name.
            return Environment.MachineName;
        }

        /// <summary>
        /// Resolved on first use and cached for the process lifetime, so a later rename or domain
        /// join is not picked up until restart.
        /// </summary>
        private static readonly Lazy<string> _fqdn = new(ResolveFqdn);
    }
}
