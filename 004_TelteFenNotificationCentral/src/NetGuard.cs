/*
 * Classifies IP addresses and host names as public or internal for outgoing HTTP. Addresses are
 * checked by prefix match against fixed IPv4 and IPv6 lists of internal and reserved ranges;
 * IPv4-mapped IPv6 addresses are first reduced to IPv4. IsAllowed also rejects this host's own
 * addresses, which OwnAddresses reads from the network interfaces and caches for five minutes
 * under a lock. IsInternalHostName judges a name by its text alone, without resolving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelteFen.NotificationCentral;

/// <summary>Prüft ausgehende HTTP-Ziele gegen interne, reservierte und eigene Adressbereiche.</summary>
public static class NetGuard
{
  private static readonly (IPAddress Net, int Bits)[] KanonischeBereiche =
  {
    (IPAddress.Parse("0.0.0.0"),       8),
    (IPAddress.Parse("10.0.0.0"),      8),
    (IPAddress.Parse("100.64.0.0"),    10),
    (IPAddress.Parse("127.0.0.0"),     8),   // Loopback
    (IPAddress.Parse("169.254.0.0"),   16),  // Link-Local
    (IPAddress.Parse("172.16.0.0"),    12),
    (IPAddress.Parse("192.0.0.0"),     24),
    (IPAddress.Parse("192.0.2.0"),     24),
    (IPAddress.Parse("192.88.99.0"),   24),
    (IPAddress.Parse("192.168.0.0"),   16),
    (IPAddress.Parse("198.18.0.0"),    15),
    (IPAddress.Parse("198.51.100.0"),  24),
    (IPAddress.Parse("203.0.113.0"),   24),
    (IPAddress.Parse("224.0.0.0"),     4),
    (IPAddress.Parse("240.0.0.0"),     4),
  };

  /// <summary>
  /// The ::/96 entry covers the unspecified address, ::1 loopback and IPv4-compatible addresses.
  /// </summary>
  private static readonly (IPAddress Net, int Bits)[] Ip6KanonischeBereiche =
  {
    (IPAddress.Parse("::"),            96),
    (IPAddress.Parse("64:ff9b::"),     96),
    (IPAddress.Parse("64:ff9b:1::"),   48),
    (IPAddress.Parse("100::"),         64),
    (IPAddress.Parse("2001::"),        23),
    (IPAddress.Parse("2001:db8::"),    32),
    (IPAddress.Parse("2002::"),        16),
    (IPAddress.Parse("3fff::"),        20),
    (IPAddress.Parse("fc00::"),        7),
    (IPAddress.Parse("fe80::"),        10),
    (IPAddress.Parse("fec0::"),        10),
    (IPAddress.Parse("ff00::"),        8),
  };

  private static readonly (IPAddress Net, int Bits)[] LokaleBereiche =
  {
    (IPAddress.Parse("10.0.0.0"),      8),
    (IPAddress.Parse("100.64.0.0"),    10),
    (IPAddress.Parse("127.0.0.0"),     8),
    (IPAddress.Parse("172.16.0.0"),    12),
    (IPAddress.Parse("192.168.0.0"),   16),
  };

  /// <summary>Liegt die Adresse in keinem internen oder reservierten Bereich? IPv4-mapped Adressen
  /// werden gegen die IPv4-Liste geprüft.</summary>
  public static bool IsPublic(IPAddress ip)
  {
    ArgumentNullException.ThrowIfNull(ip);
    if (ip.IsIPv4MappedToIPv6)
      ip = ip.MapToIPv4();

    var bereiche = ip.AddressFamily switch
    {
      AddressFamily.InterNetwork => KanonischeBereiche,
      AddressFamily.InterNetworkV6 => Ip6KanonischeBereiche,
      _ => null,
    };
    // Any address family other than IPv4 and IPv6 counts as not public.
    if (bereiche is null)
      return false;
    return !bereiche.Any(b => IstImBereich(ip, b.Net, b.Bits));
  }

  /// <summary>Wie <see cref="IsPublic" />, lässt aber zusätzlich private IPv4-Netze, Loopback
  /// und IPv6-ULA zu.</summary>
  public static bool IsPublicOrLocalNetwork(IPAddress ip)
  {
    ArgumentNullException.ThrowIfNull(ip);
    if (ip.IsIPv4MappedToIPv6)
      ip = ip.MapToIPv4();
    if (IsPublic(ip))
      return true;

    // For IPv6, only loopback and fc00::/7 are added, so fe80::/10 link-local stays rejected.
    return ip.AddressFamily switch
    {
      AddressFamily.InterNetwork => LokaleBereiche.Any(b => IstImBereich(ip, b.Net, b.Bits)),
      AddressFamily.InterNetworkV6 => IPAddress.IsLoopback(ip) || IstImBereich(ip, IPAddress.Parse("fc00::"), 7),
      _ => false,
    };
  }

  private static bool IstImBereich(IPAddress kandidat, IPAddress netz, int bits)
  {
    if (kandidat.AddressFamily != netz.AddressFamily) return false;
    var k = kandidat.GetAddressBytes();
    var n = netz.GetAddressBytes();
    int ganzeBytes = bits / 8;
    for (int i = 0; i < ganzeBytes; i++)
      if (k[i] != n[i]) return false;
    int rest = bits % 8;
    if (rest == 0) return true;
    byte maske = (byte)(0xFF << (8 - rest));
    return (k[ganzeBytes] & maske) == (n[ganzeBytes] & maske);
  }

  private static readonly object EigeneGate = new();
  private static HashSet<IPAddress> eigene = new();
  /// <summary>
  /// MinValue makes the first call always read the interfaces.
  /// </summary>
  private static DateTime eigeneStand = DateTime.MinValue;
  private static readonly TimeSpan EigeneGültig = TimeSpan.FromMinutes(5);

  /// <summary>Die eigenen Unicast-Adressen dieses Hosts. Der Stand wird fünf Minuten
  /// zwischengespeichert.</summary>
  public static IReadOnlySet<IPAddress> OwnAddresses()
  {
    lock (EigeneGate)
    {
      // A refresh builds a new set and swaps the reference, so a set already handed out is never
      // changed afterwards.
      if (DateTime.UtcNow - eigeneStand < EigeneGültig) return eigene;
      var ziel = new HashSet<IPAddress>();
      // If reading the interfaces fails, the old set is returned and the timestamp stays
      // unchanged, so the next call tries again.
      try
      {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
          foreach (var a in nic.GetIPProperties().UnicastAddresses)
            ziel.Add(a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address);
      }
      catch (NetworkInformationException)
      {
        // Kein neuer Stand zu bilden — der bisherige bleibt.
        return eigene;
      }
      eigene = ziel;
      eigeneStand = DateTime.UtcNow;
      return eigene;
    }
  }

  /// <summary>Öffentliche Adresse, die keine eigene Adresse dieses Hosts ist.</summary>
  public static bool IsAllowed(IPAddress ip, IReadOnlySet<IPAddress> own)
  {
    ArgumentNullException.ThrowIfNull(ip);
    var effektiv = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    // Both checks use the reduced address, so an IPv4-mapped address is compared against the
    // host's own IPv4 addresses.
    return IsPublic(effektiv) && !own.Contains(effektiv);
  }

  /// <summary>Gilt der Hostname als intern? Leere Namen, nicht öffentliche IP-Literale, bekannte lokale
  /// Namen, Namen ohne Punkt und Namen mit internem Suffix gelten als intern.</summary>
  public static bool IsInternalHostName(string? host)
  {
    if (string.IsNullOrWhiteSpace(host)) return true;
    // Surrounding whitespace, a trailing dot and case are removed, so "LOCALHOST." is treated as
    // "localhost".
    var normalisiert = host.Trim().TrimEnd('.').ToLowerInvariant();
    if (normalisiert.StartsWith('[') && normalisiert.EndsWith(']'))
      normalisiert = normalisiert[1..^1];
    if (IPAddress.TryParse(normalisiert, out var ip)) return !IsPublic(ip);
    if (normalisiert is "localhost" or "local" or "host" or "host.docker.internal")
      return true;
    var internerSuffix = new[] { ".local", ".lan", ".home", ".intra", ".internal",
                 ".box", ".private", ".cloud", ".vmnet", ".libvirt", ".svc",
                 ".amazonaws.com", ".cluster.local" };
    // A single label such as "printer" counts as internal. Any dotted name passes unless it ends
    // in one of the suffixes.
    return !normalisiert.Contains('.') || internerSuffix.Any(s => normalisiert.EndsWith(s, StringComparison.Ordinal));
  }
}
