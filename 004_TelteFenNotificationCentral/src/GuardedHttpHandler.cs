/*
 * Builds an HTTP handler whose connections go only to vetted IP addresses. Create configures a
 * SocketsHttpHandler with no redirects, proxy, cookies or decompression, and routes every
 * connection through ConnectGuarded. That callback resolves the host itself, keeps only the
 * addresses NetGuard accepts and tries them one after another. If none are accepted, it throws
 * BlockedDestinationException before any socket is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace TelteFen.NotificationCentral;

/// <summary>Das Ziel verstößt gegen den Fernziel-Filter.</summary>
public sealed class BlockedDestinationException : Exception
{
  public BlockedDestinationException(string message) : base(message) { }
}

/// <summary>HTTP-Handler ohne Redirects, ohne Proxy und ohne Cookies, dessen Verbindungen nur zu
/// freigegebenen Adressen aufgebaut werden.</summary>
public static class GuardedHttpHandler
{
  /// <summary>
  /// With allowLocalNetwork false, an address passes only if it is public and not one of this
  /// host's own addresses. With true, private IPv4 networks, loopback and IPv6 ULA also pass. The
  /// connect timeout defaults to five seconds.
  /// </summary>
  public static SocketsHttpHandler Create(TimeSpan? connectTimeout = null, bool allowLocalNetwork = false) => new()
  {
    AllowAutoRedirect = false,
    UseProxy = false,
    UseCookies = false,
    AutomaticDecompression = DecompressionMethods.None,
    ConnectTimeout = connectTimeout ?? TimeSpan.FromSeconds(5),
    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    MaxResponseHeadersLength = 64,
    // Der Name wird vor dem Verbinden aufgelöst und jede Adresse bewertet; verbunden wird nur mit
    // freigegebenen Adressen, der Reihe nach, bis eine Verbindung steht.
    ConnectCallback = (ctx, ct) => ConnectGuarded(ctx, allowLocalNetwork, ct),
  };

  private static async System.Threading.Tasks.ValueTask<Stream> ConnectGuarded(
    SocketsHttpConnectionContext ctx, bool allowLocalNetwork, CancellationToken ct)
  {
    var host = ctx.DnsEndPoint.Host;
    // A bracketed IPv6 literal such as [::1] becomes ::1, so it parses as an address and is not
    // sent to DNS.
    var literalText = host.StartsWith('[') && host.EndsWith(']') ? host[1..^1] : host;
    var adressen = IPAddress.TryParse(literalText, out var literal)
      ? new[] { literal }
      : await System.Net.Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
    // The own-address set is used only by the strict check, so the local-network mode skips
    // reading the interfaces.
    var eigene = allowLocalNetwork ? new HashSet<IPAddress>() : NetGuard.OwnAddresses();
    bool adresseErlaubt(IPAddress item) => allowLocalNetwork
      ? NetGuard.IsPublicOrLocalNetwork(item) : NetGuard.IsAllowed(item, eigene);
    var freigegeben = Array.FindAll(adressen, adresseErlaubt);
    if (freigegeben.Length == 0)
      throw new BlockedDestinationException(adressen.Length == 0
        ? "Name ohne A/AAAA-Adressen" : allowLocalNetwork ? "nur interne oder reservierte Adressen"
        : "nur interne/eigene/gebuchte/reservierte Adressen");

    Exception? letzter = null;
    foreach (var adresse in freigegeben)
    {
      var socket = new Socket(adresse.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
      try
      {
        await socket.ConnectAsync(new IPEndPoint(adresse, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
        return new NetworkStream(socket, ownsSocket: true);
      }
      catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
      {
        socket.Dispose();
        letzter = ex;
      }
    }
    throw letzter ?? new SocketException((int)SocketError.HostUnreachable);
  }
}
