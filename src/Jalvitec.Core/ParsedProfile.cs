/*
 * Parses a VPN share link with the vless or hysteria2 (alias hy2) scheme into a profile, and
 * rejects anything outside a fixed subset of options. Parse checks the raw text, builds an
 * absolute Uri and reads the query into a case-insensitive dictionary. It then calls Validate, so
 * any profile Parse returns has passed every rule below. Failures surface as FormatException or
 * NotSupportedException with a user-facing message. The computed properties re-read the stored Uri
 * and query on each access, and Validate uses the same properties that later callers see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Uri;

namespace Jalvitec.Core;

/// <summary>
/// All stored values are init-only; Parse builds instances through an object initializer and
/// validates them before returning.
/// </summary>
internal sealed class ParsedProfile
{
    internal required Uri Link { get; init; }
    internal required string Kind { get; init; }
    internal required Dictionary<string, string> Query { get; init; }
    /// <summary>
    /// Brackets are stripped if present, so an IPv6 literal such as [::1] yields ::1.
    /// </summary>
    internal string Host => Link.IdnHost.Trim('[', ']');
    /// <summary>
    /// Uri reports -1 when a scheme with no known default port carries no explicit port, so such
    /// links fall back to 443; Parse has already rejected port 0.
    /// </summary>
    internal int Port => Link.Port > 0 ? Link.Port : 443;
    /// <summary>
    /// Percent-decoded user-info part; for vless, Validate requires it to be a GUID.
    /// </summary>
    internal string Credential => Decode(Link.UserInfo);
    internal string Get(string key, string fallback = "") => Query.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// Hysteria2 defaults to tls when the parameter is absent; vless defaults to empty, which
    /// Validate then rejects.
    /// </summary>
    internal string Security => Get("security", Kind == "hysteria2" ? "tls" : "").ToLowerInvariant();
    internal string Transport => Get("type", "tcp").ToLowerInvariant();
    /// <summary>
    /// Prefers sni, then peer, then the link host.
    /// </summary>
    internal string ServerName => Get("sni", Get("peer", Host));
    internal string Fingerprint => Get("fp", "chrome").ToLowerInvariant();

    /// <summary>
    /// Treats '+' as a space before percent-decoding, so a+b becomes "a b" while %2B still yields
    /// '+'; decoding errors are rethrown as FormatException.
    /// </summary>
    internal static string Decode(string value)
    {
        try { return UnescapeDataString(value.Replace("+", " ", StringComparison.Ordinal)); }
        catch (UriFormatException) { throw new FormatException("В ссылке неверная кодировка."); }
    }

    internal static ParsedProfile Parse(string input)
    {
        // Input is limited to 131072 characters, with no control characters.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 131_072 || input.Any(char.IsControl))
            throw new FormatException("Некорректная ссылка VPN.");
        // Every '%' must be followed by two hex digits, so a trailing %4 or a %zz is rejected
        // before Uri parsing.
        for (var i = 0; i < input.Length; i++)
        {
            if (input[i] != '%') continue;
            if (i + 2 >= input.Length || !IsHexDigit(input[i + 1]) || !IsHexDigit(input[i + 2]))
                throw new FormatException("В ссылке неверная кодировка.");
        }
        // A port of 0 is refused here, whereas an absent port passes and is defaulted by Port.
        if (!TryCreate(input.Trim(), UriKind.Absolute, out var link) || string.IsNullOrWhiteSpace(link.Host) || link.Port == 0)
            throw new FormatException("В ссылке VPN отсутствует адрес или порт сервера.");
        // hy2 is normalised to hysteria2 so later checks compare a single name; https links are
        // directed to subscription import instead.
        var kind = link.Scheme.ToLowerInvariant() switch { "vless" => "vless", "hysteria2" or "hy2" => "hysteria2", "https" => throw new FormatException("Ссылку подписки HTTPS добавьте через загрузку подписки."), _ => throw new NotSupportedException("Этот протокол VPN пока не поддерживается.") };
        // Any transport path must be carried in the path query parameter, so the URI path must be
        // empty or a single slash.
        if (link.AbsolutePath is not ("" or "/")) throw new FormatException("Путь транспорта указывается в параметре path.");
        // Keys compare case-insensitively, so sni and SNI in one link count as a duplicate.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in link.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting only at the first '=' keeps later '=' inside values, so obfs-password=a=b
            // gives "a=b"; a key with no '=' gets an empty value.
            var pair = item.Split('=', 2);
            var key = Decode(pair[0]);
            var value = pair.Length == 2 ? Decode(pair[1]) : "";
            if (key.Length == 0 || value.Any(char.IsControl) || !query.TryAdd(key, value))
                throw new FormatException("В ссылке повторяются или повреждены параметры.");
        }
        var profile = new ParsedProfile { Link = link, Kind = kind, Query = query };
        profile.Validate();
        return profile;
    }

    private void Validate()
    {
        // Each kind has its own allow-list, and any other key fails the whole link.
        var allowed = Kind == "vless"
            ? new HashSet<string>(["security", "type", "encryption", "flow", "sni", "peer", "fp", "pbk", "sid", "spx", "alpn", "host", "path", "mode", "extra", "insecure", "allowInsecure", "headerType"], StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(["sni", "peer", "security", "alpn", "obfs", "obfs-password", "insecure", "allowInsecure", "upmbps", "downmbps", "mport"], StringComparer.OrdinalIgnoreCase);
        if (Query.Keys.Any(k => !allowed.Contains(k))) throw new NotSupportedException("Ссылка содержит неподдерживаемые параметры VPN.");
        // Certificate checks cannot be turned off: only an empty value, 0 or false is accepted.
        foreach (var key in new[] { "insecure", "allowInsecure" })
            if (Query.TryGetValue(key, out var value) && value is not ("" or "0") && !value.Equals("false", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Отключение проверки сертификата не допускается.");
        if (string.IsNullOrWhiteSpace(Credential) || Credential.Length > 4096 || Credential.Any(char.IsControl)) throw new FormatException("В ссылке отсутствуют данные авторизации.");
        // 253 characters is the DNS name length limit.
        if (string.IsNullOrWhiteSpace(ServerName) || ServerName.Length > 253 || ServerName.Contains('/') || ServerName.Any(char.IsWhiteSpace)) throw new FormatException("Некорректное имя TLS сервера.");
        // This block returns at its end, so the VLESS checks below never apply to Hysteria2.
        if (Kind == "hysteria2")
        {
            if (Security != "tls") throw new FormatException("Для Hysteria2 требуется TLS.");
            if (Get("obfs", "") is not ("" or "salamander")) throw new NotSupportedException("Поддерживается обфускация Salamander.");
            if (Get("obfs", "") == "salamander" && Get("obfs-password", "").Length == 0) throw new FormatException("Не указан пароль Salamander.");
            if (Get("mport", "").Length > 0) throw new NotSupportedException("Диапазоны портов Hysteria2 пока не поддерживаются.");
            foreach (var name in new[] { "upmbps", "downmbps" })
                if (Get(name, "").Length > 0 && (!int.TryParse(Get(name, ""), out var speed) || speed is < 1 or > 100_000)) throw new FormatException("Некорректная скорость Hysteria2.");
            return;
        }
        if (!Guid.TryParseExact(Credential, "D", out _)) throw new FormatException("Некорректный идентификатор VLESS.");
        if (Security is not ("tls" or "reality")) throw new FormatException("Для VLESS требуется TLS или Reality.");
        if (Transport is not ("tcp" or "raw" or "xhttp")) throw new NotSupportedException("Поддерживаются VLESS TCP/Reality и XHTTP.");
        if (Get("encryption", "none") != "none") throw new NotSupportedException("Поддерживается VLESS encryption=none.");
        if (Get("headerType", "none") != "none") throw new NotSupportedException("Заголовки TCP не поддерживаются.");
        if (Get("flow", "") is not ("" or "xtls-rprx-vision")) throw new NotSupportedException("Неподдерживаемый режим VLESS Flow.");
        if (Transport == "xhttp" && Get("flow", "").Length > 0) throw new FormatException("XHTTP не использует VLESS Vision Flow.");
        if (!new[] { "chrome", "firefox", "edge", "safari", "360", "qq", "ios", "android", "random", "randomized" }.Contains(Fingerprint)) throw new NotSupportedException("Неподдерживаемый TLS fingerprint.");
        if (Security == "reality")
        {
            var key = Get("pbk", "");
            try
            {
                // 43 base64url characters carry 258 bits, which must decode to exactly 32 bytes;
                // any FormatException from decoding is reported as a bad key.
                if (key.Length != 43 || key.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) || ProfileImporter.DecodeBase64(key).Length != 32) throw new FormatException();
            }
            catch (FormatException) { throw new FormatException("Некорректный открытый ключ Reality."); }
            var sid = Get("sid", "");
            // The Short ID is optional: either empty or an even number of hex digits, up to 16.
            if (sid.Length > 16 || sid.Length % 2 != 0 || sid.Any(c => !IsHexDigit(c))) throw new FormatException("Некорректный Short ID Reality.");
        }
        if (Transport == "xhttp")
        {
            if (Get("mode", "auto") is not ("auto" or "packet-up" or "stream-up" or "stream-one")) throw new NotSupportedException("Неизвестный режим XHTTP.");
            var path = Get("path", "/");
            if (!path.StartsWith('/') || path.Length > 4096) throw new FormatException("Некорректный путь XHTTP.");
            // An absent extra is validated as an empty JSON object.
            ConfigBuilder.ValidateXhttpExtra(Get("extra", "{}"));
        }
    }
}
