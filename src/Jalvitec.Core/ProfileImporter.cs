/*
 * Turns subscription text, plain or Base64-encoded, into a list of VPN profiles. Import splits the
 * text into lines and passes each one to ImportOne. ImportOne parses the link, derives a stable
 * key from a hash and picks a display name.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalvitec.Core;

public static class ProfileImporter
{
    public static IReadOnlyList<VpnProfile> Import(string source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        if (source.Length > 2 * 1024 * 1024)
            throw new FormatException("Подписка слишком большая.");
        source = source.Trim().TrimStart('\uFEFF');
        // Text without a scheme separator is treated as Base64 of strict UTF-8, and any decode
        // failure is rethrown as a FormatException.
        if (!source.Contains("://", StringComparison.Ordinal))
        {
            try { source = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(DecodeBase64(source)); }
            catch (Exception exception) when (exception is FormatException or DecoderFallbackException) { throw new FormatException("Подписка должна содержать ссылки VLESS или Hysteria2."); }
        }
        var profiles = new List<VpnProfile>();
        foreach (var line in source.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith('#')) continue;
            // The check runs before adding, so a 129th non-comment line throws.
            if (profiles.Count >= 128)
                throw new FormatException("В подписке больше 128 профилей.");
            profiles.Add(ImportOne(line));
        }
        if (profiles.Count == 0)
            throw new FormatException("В подписке нет профилей VPN.");
        // Duplicates by key keep their first occurrence, so links that differ only in their
        // #fragment collapse into one profile.
        return [.. profiles.DistinctBy(static profile => profile.Key)];
    }

    public static VpnProfile ImportOne(string uri, string? name = null)
    {
        var parsed = ParsedProfile.Parse(uri);
        // Dropping the fragment keeps the key independent of the display name.
        var normalized = uri.Trim().Split('#', 2)[0];
        var key = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        name ??= parsed.Link.Fragment.Length > 1 ? ParsedProfile.Decode(parsed.Link.Fragment[1..]) : parsed.Link.Host;
        if (name.Length > 160)
            name = name[..160];
        name = new string(name.Where(static c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length == 0)
            name = parsed.Kind == "vless" ? "VLESS" : "Hysteria2";
        return new VpnProfile(key, name, parsed.Kind, uri.Trim(), null);
    }

    internal static byte[] DecodeBase64(string value)
    {
        value = new string(value.Where(static c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four, so a length of 10 gets two '=' characters.
        value = value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
        return Convert.FromBase64String(value);
    }
}
