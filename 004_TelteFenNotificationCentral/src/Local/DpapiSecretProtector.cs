/*
 * Turns secret strings into prefixed Base64 text and back through ISecretProtector, with one
 * implementation using Windows DPAPI and one that only Base64-encodes. Protect encodes the text as
 * UTF-8, transforms the bytes and prepends a marker. Unprotect checks the marker with an ordinal,
 * case-sensitive comparison, strips it, Base64-decodes the rest and reverses the transform. Bad
 * input in either Unprotect surfaces as a CryptographicException, with a Base64 FormatException
 * kept as the inner exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// Protects with Windows DPAPI. <see cref="LocalProtectionScope.LocalMachine"/> (the default)
/// decrypts only on the same machine and needs no credentials. <see cref="LocalProtectionScope.CurrentUser"/>
/// binds the ciphertext to the Windows account that wrote it.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    public const string Prefix = "dpapi1:";
    private readonly DataProtectionScope _scope;
    private readonly byte[] _entropy;

    public DpapiSecretProtector(LocalProtectionScope scope = LocalProtectionScope.LocalMachine, string? entropy = null)
    {
        // Any value other than CurrentUser, including LocalMachine, maps to machine scope.
        _scope = scope == LocalProtectionScope.CurrentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        // A null entropy argument adds nothing, because string concatenation treats null as empty.
        // Text protected with one entropy string only unprotects with the same one.
        _entropy = Encoding.UTF8.GetBytes(gf.he.fn() + entropy);
    }

    public string Protect(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText, gf.he.fO());
        // ProtectedData is Windows-only, so this check runs before any DPAPI call.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(gf.he.fo());
        }

        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), _entropy, _scope);
        return gf.he.fP() + Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedText)
    {
        ArgumentNullException.ThrowIfNull(protectedText, nameof(protectedText));
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(gf.he.fo());
        }

        if (!protectedText.StartsWith(gf.he.fP(), StringComparison.Ordinal))
        {
            throw new CryptographicException(gf.he.fQ());
        }

        byte[] protectedBytes;
        try
        {
            // The range slice drops the marker before decoding, so only the Base64 body reaches
            // FromBase64String.
            protectedBytes = Convert.FromBase64String(protectedText[gf.he.fP().Length..]);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException(gf.he.fq(), ex);
        }

        // DPAPI itself throws CryptographicException when the scope, entropy, machine or user
        // differ from those used at protect time.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, _entropy, _scope));
    }
}

/// <summary>
/// Reversible but not encrypted. For development only; see
/// <see cref="LocalStoreOptions.AllowUnsafePlaintextProtection"/>.
/// </summary>
public sealed class NoProtectionSecretProtector : ISecretProtector
{
    public const string Prefix = "plain1:";

    public string Protect(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText, gf.he.fO());
        return gf.he.fR() + Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
    }

    public string Unprotect(string protectedText)
    {
        ArgumentNullException.ThrowIfNull(protectedText, nameof(protectedText));
        // Text without the marker is rejected before decoding is tried.
        if (!protectedText.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new CryptographicException(gf.he.fr());
        }

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(protectedText[Prefix.Length..]));
        }
        catch (FormatException ex)
        {
            throw new CryptographicException(gf.he.fS(), ex);
        }
    }
}
