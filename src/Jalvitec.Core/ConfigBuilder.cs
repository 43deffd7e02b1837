/*
 * Turns a stored VPN profile link into indented JSON for the tunnelling engine and, for VLESS over
 * XHTTP, a second config from BuildXray that the engine reaches through a local SOCKS hop. Build
 * parses the link with ParsedProfile and checks the kind and ports. It then makes one random proxy
 * credential pair, shared by the local health inbound and the SOCKS hop, and builds the outbound,
 * route rules, DNS and inbounds in one pass. BuildTls and BuildXray fill in the nested blocks, and
 * ValidateXhttpExtra checks the link's "extra" JSON against fixed key shapes using IsInteger and
 * IsRange. GetProtocolLabel uses the same parser only to pick a display label.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using System.Net.Sockets;

namespace Jalvitec.Core;

/// <summary>
/// Построение ядра и конфигураций без потери параметров.
/// </summary>
public static class ConfigBuilder
{
    /// <summary>
    /// Adapter name and addresses for the tun inbound; Build appends "/30" and "/126" to the two
    /// addresses there.
    /// </summary>
    public const string AdapterName = "JalvitecVPN";
    public const string AdapterIpv4 = "172.29.89.1";
    public const string AdapterIpv6 = "fdfe:6b61:6100::1";

    /// <summary>
    /// Shared by both generated configs, so each is written as indented text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Построение конфигурации.
    /// </summary>
    public static EngineConfiguration Build(VpnProfile profile, int socksPort = 20_809, int probePort = 20_810, string? bypassProcessPath = null, IReadOnlyCollection<string>? upstreamAddresses = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // AmneziaWG is rejected by kind alone, before the link is read, so such profiles fail here
        // even with a valid Uri.
        if (profile.Kind.Equals("amneziawg", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("AmneziaWG требует отдельного проверенного Windows-драйвера. Этот профиль сохранён, но подключение к нему пока недоступно.");
        }
        if (profile.Uri is null) throw new FormatException("В профиле отсутствует ссылка VPN.");
        var parsed = ParsedProfile.Parse(profile.Uri);
        // A profile stored as "vless" whose link parses to "hysteria2" fails here; the comparison
        // ignores case only on the stored side's spelling.
        if (!profile.Kind.Equals(parsed.Kind, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Протокол профиля не соответствует ссылке.");
        }

        // Both ports must be unprivileged and different, e.g. the defaults 20809 and 20810 pass,
        // while 80 or equal ports fail; the exception names socksPort even when probePort is the
        // bad one.
        if (socksPort is < 1024 or > 65535 || probePort is < 1024 or > 65535 || socksPort == probePort)
        {
            throw new ArgumentOutOfRangeException(
                nameof(socksPort),
                "Нужны два разных локальных порта.");
        }

        // The username is eight hex characters after the prefix and the password forty-eight; both
        // are new on every call, so each returned configuration carries its own pair.
        var proxyUsername = "jalvitec" + RandomNumberGenerator.GetHexString(8);
        var proxyPassword = RandomNumberGenerator.GetHexString(48);
        // The first upstream address, when given, replaces the link's host as the dial target; an
        // empty list makes FirstOrDefault yield null, so parsed.Host is used.
        var server = upstreamAddresses?.FirstOrDefault() ?? parsed.Host;
        // Every upstream entry must be an IP literal, so a host name in the list fails even though
        // only the first is dialled; an empty list passes.
        if (upstreamAddresses is not null &&
            upstreamAddresses.Any(a => !IPAddress.TryParse(a, out _)))
        {
            throw new ArgumentException("Адрес обхода должен быть IP адресом.", nameof(upstreamAddresses));
        }
        // Only VLESS with the xhttp transport goes through the second engine; every other VLESS
        // link is dialled directly.
        bool xray = parsed.Kind == "vless" && parsed.Transport == "xhttp";
        // The TLS block is built for every kind, but the XHTTP branch below replaces boxOutbound,
        // so there it is not used.
        JsonObject tls = BuildTls(parsed);
        JsonObject boxOutbound = new()
        {
            ["type"] = parsed.Kind,
            ["tag"] = "vpn",
            ["server"] = server,
            ["server_port"] = parsed.Port,
            ["domain_resolver"] = "bootstrap",
            ["tls"] = tls
        };

        string? xrayJson = null;
        if (parsed.Kind == "hysteria2")
        {
            boxOutbound["password"] = parsed.Credential;
            // Overrides any ALPN set by BuildTls and defaults to "h3" when the link has none.
            tls["alpn"] = Strings(parsed.Get("alpn", "h3").Split(',', StringSplitOptions.RemoveEmptyEntries));
            if (parsed.Get("obfs") == "salamander")
            {
                boxOutbound["obfs"] = new JsonObject
                {
                    ["type"] = "salamander",
                    ["password"] = parsed.Get("obfs-password")
                };
            }
            foreach (var key in new[] { "upmbps", "downmbps" })
            {
                if (parsed.Get(key).Length > 0)
                {
                    // Link keys "upmbps"/"downmbps" map to "up_mbps"/"down_mbps" only when
                    // non-empty; int.Parse throws FormatException on non-numeric text.
                    boxOutbound[key == "upmbps" ? "up_mbps" : "down_mbps"] = int.Parse(parsed.Get(key));
                }
            }
        }
        else if (xray)
        {
            // The second config listens for SOCKS on socksPort with the generated account, and the
            // engine's "vpn" outbound becomes a SOCKS5 client of that port using the same pair.
            xrayJson = BuildXray(parsed, server, socksPort, proxyUsername, proxyPassword).ToJsonString(JsonOptions);
            boxOutbound = new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = "vpn",
                ["server"] = "127.0.0.1",
                ["server_port"] = socksPort,
                ["version"] = "5",
                ["username"] = proxyUsername,
                ["password"] = proxyPassword
            };
        }
        else
        {
            boxOutbound["uuid"] = parsed.Credential;
            // Flow is written only when the link sets it, so an empty flow never reaches the
            // config.
            if (parsed.Get("flow").Length > 0)
            {
                boxOutbound["flow"] = parsed.Get("flow");
            }
        }

        // Traffic arriving on the health-in probe inbound goes to "vpn", so health checks always
        // exercise the tunnel; this rule is added before all others.
        JsonArray rules =
        [
            new JsonObject
            {
                ["inbound"] = Strings(["health-in"]),
                ["action"] = "route",
                ["outbound"] = "vpn"
            }
        ];
        // Connections made by the given executable leave directly; the path is made absolute
        // first, so a relative path resolves against the current directory.
        if (xray && !string.IsNullOrWhiteSpace(bypassProcessPath))
        {
            rules.Add(new JsonObject
            {
                ["process_path"] = Strings([Path.GetFullPath(bypassProcessPath)]),
                ["action"] = "route",
                ["outbound"] = "direct"
            });
        }
        if (xray && upstreamAddresses is not null)
        {
            if (upstreamAddresses.Count > 0)
            {
                rules.Add(new JsonObject
                {
                    ["ip_cidr"] = Strings(upstreamAddresses.Select(ip => ip + (IPAddress.Parse(ip).AddressFamily is AddressFamily.InterNetwork ? "/32" : "/128"))),
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
            }
        }
        // Sniff and then DNS hijack on port 53 are appended after the direct rules, so queries are
        // answered by the DNS section below.
        rules.Add(new JsonObject { ["action"] = "sniff" });
        rules.Add(new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" });

        JsonArray outbounds =
        [
            boxOutbound
        ];
        // The "direct" outbound is added only in the XHTTP case, matching the only rules that name
        // it.
        if (xray)
        {
            outbounds.Add(new JsonObject
            {
                ["type"] = "direct",
                ["tag"] = "direct"
            });
        }

        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "local",
                        ["tag"] = "bootstrap"
                    },
                    new JsonObject
                    {
                        ["type"] = "https",
                        ["tag"] = "remote-dns",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 443,
                        ["path"] = "/dns-query",
                        ["detour"] = "vpn",
                        ["tls"] = new JsonObject
                        {
                            ["enabled"] = true,
                            ["server_name"] = "cloudflare-dns.com"
                        }
                    }),
                ["final"] = "remote-dns",
                ["strategy"] = "prefer_ipv4"
            },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = AdapterName,
                    ["address"] = Strings([AdapterIpv4 + "/30", AdapterIpv6 + "/126"]),
                    ["mtu"] = 1400,
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "gvisor"
                },
                new JsonObject
                {
                    ["type"] = "mixed",
                    ["tag"] = "health-in",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = probePort,
                    ["users"] = new JsonArray(new JsonObject
                    {
                        ["username"] = proxyUsername,
                        ["password"] = proxyPassword
                    }),
                    ["set_system_proxy"] = false
                }),
            ["outbounds"] = outbounds,
            ["route"] = new JsonObject
            {
                ["rules"] = rules,
                ["final"] = "vpn",
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "bootstrap"
            }
        };

        // The host passed back is the link's host, not an upstream override; xrayJson stays null
        // unless the XHTTP branch ran.
        return new EngineConfiguration(
            root.ToJsonString(JsonOptions),
            xrayJson,
            parsed.Host,
            proxyUsername,
            proxyPassword,
            probePort,
            socksPort);
    }

    /// <summary>
    /// A null Uri is parsed as an empty string. Only FormatException and NotSupportedException
    /// become the generic label, and other exceptions propagate. Checks run in order, so a VLESS
    /// XHTTP link with Reality is labelled "VLESS · XHTTP".
    /// </summary>
    public static string GetProtocolLabel(VpnProfile profile)
    {
        if (profile.Kind.Equals("amneziawg", StringComparison.OrdinalIgnoreCase))
            return "AmneziaWG · недоступен";
        try
        {
            var p = ParsedProfile.Parse(profile.Uri ?? "");
            return p.Kind == "hysteria2" ? "Hysteria2" :
                p.Transport == "xhttp" ? "VLESS · XHTTP" :
                p.Security == "reality" ? "Reality" : "VLESS · TLS";
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return "Неподдерживаемый профиль";
        }
    }

    /// <summary>
    /// Certificate checking stays on; uTLS with the link's fingerprint is added only for VLESS.
    /// ALPN is copied only when present, and Reality adds the pbk and sid values.
    /// </summary>
    private static JsonObject BuildTls(ParsedProfile p)
    {
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = p.ServerName,
            ["insecure"] = false
        };
        if (p.Kind == "vless")
        {
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = p.Fingerprint };
        }

        if (p.Get("alpn").Length > 0)
        {
            tls["alpn"] = Strings(p.Get("alpn").Split(',', StringSplitOptions.RemoveEmptyEntries));
        }

        if (p.Security == "reality")
        {
            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = p.Get("pbk"),
                ["short_id"] = p.Get("sid")
            };
        }
        return tls;
    }

    private static JsonObject BuildXray(ParsedProfile p, string server, int socksPort, string username, string password)
    {
        var xhttpSettings = new JsonObject
        {
            ["host"] = p.Get("host", p.Host),
            ["path"] = p.Get("path", "/"),
            ["mode"] = p.Get("mode", "auto")
        };

        // With no "extra" parameter the default "{}" gives an empty object, and the key is left
        // out.
        var extra = ValidateXhttpExtra(p.Get("extra", "{}"));
        if (extra.Count > 0) xhttpSettings["extra"] = extra;

        var stream = new JsonObject
        {
            ["network"] = "xhttp",
            ["security"] = p.Security,
            ["xhttpSettings"] = xhttpSettings
        };

        if (p.Security == "reality")
        {
            stream["realitySettings"] = new JsonObject
            {
                ["show"] = false,
                ["serverName"] = p.ServerName,
                ["fingerprint"] = p.Fingerprint,
                ["publicKey"] = p.Get("pbk"),
                ["shortId"] = p.Get("sid"),
                ["spiderX"] = p.Get("spx", "/")
            };
        }
        else
        {
            // Without Reality, TLS settings are used with insecure mode off and ALPN defaulting to
            // "h2" and "http/1.1".
            stream["tlsSettings"] = new JsonObject
            {
                ["serverName"] = p.ServerName,
                ["allowInsecure"] = false,
                ["fingerprint"] = p.Fingerprint,
                ["alpn"] = Strings(p.Get("alpn", "h2,http/1.1").Split(',', StringSplitOptions.RemoveEmptyEntries))
            };
        }

        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                    ["tag"] = "socks-in",
                    ["listen"] = "127.0.0.1",
                    ["port"] = socksPort,
                    ["protocol"] = "socks",
                    ["settings"] = new JsonObject
                    {
                        ["auth"] = "password",
                        ["accounts"] = new JsonArray(new JsonObject
                        {
                            ["user"] = username,
                            ["pass"] = password
                        }),
                        ["udp"] = true
                    }
            }),
            ["outbounds"] = new JsonArray(new JsonObject
            {
                    ["tag"] = "vpn",
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray(new JsonObject
                        {
                            ["address"] = server,
                            ["port"] = p.Port,
                            ["users"] = new JsonArray(new JsonObject
                            {
                                ["id"] = p.Credential,
                                ["encryption"] = "none"
                            })
                        })
                    },
                    ["streamSettings"] = stream
            })
        };
    }

    /// <summary>
    /// Parses with a depth limit of 8 and requires an object, so an array, a number or "null"
    /// becomes FormatException. Every top-level key must then fit one allowed shape or the whole
    /// text is refused with NotSupportedException. The parsed object itself is returned.
    /// </summary>
    internal static JsonObject ValidateXhttpExtra(string text)
    {
        JsonObject root;
        try
        {
            root = JsonNode.Parse(
                text,
                documentOptions: new JsonDocumentOptions { MaxDepth = 8 }) as JsonObject ??
                    throw new FormatException();
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new FormatException("Некорректные дополнительные параметры XHTTP.");
        }

        var booleanKeys = new HashSet<string>(
            ["noGRPCHeader", "noSSEHeader", "xPaddingObfsMode"],
            StringComparer.Ordinal);
        var rangeKeys = new HashSet<string>(
            ["xPaddingBytes", "scMaxEachPostBytes", "scMinPostsIntervalMs",
             "scStreamUpServerSecs", "sessionIDLength", "uplinkChunkSize"],
            StringComparer.Ordinal);
        var enumOrStringKeys = new HashSet<string>(
            ["xPaddingKey", "xPaddingHeader", "xPaddingPlacement", "xPaddingMethod",
             "uplinkHTTPMethod", "sessionIDPlacement", "sessionIDKey", "sessionIDTable",
             "seqPlacement", "seqKey", "uplinkDataPlacement", "uplinkDataKey"],
            StringComparer.Ordinal);

        foreach (var item in root)
        {
            // Boolean keys must hold a JSON true or false; the string "true" fails.
            if (booleanKeys.Contains(item.Key) &&
                item.Value is JsonValue bv &&
                bv.TryGetValue<bool>(out _))
            {
                continue;
            }

            if (rangeKeys.Contains(item.Key) && IsRange(item.Value))
            {
                continue;
            }

            // String keys accept text up to 4096 characters with no control characters.
            if (enumOrStringKeys.Contains(item.Key) &&
                item.Value is JsonValue sv &&
                sv.TryGetValue<string>(out var s) &&
                s.Length <= 4096 &&
                !s.Any(char.IsControl))
            {
                continue;
            }

            // These two keys take only a plain integer, not a range string.
            if (item.Key is "scMaxBufferedPosts" or "serverMaxHeaderBytes" &&
                IsInteger(item.Value))
            {
                continue;
            }

            // Every key of xmux must be one of the six names with a range value; an empty object
            // passes.
            if (item.Key == "xmux" &&
                item.Value is JsonObject xmux &&
                xmux.All(x => new[]
                {
                    "maxConcurrency", "maxConnections", "cMaxReuseTimes",
                    "hMaxRequestTimes", "hMaxReusableSecs", "hKeepAlivePeriod"
                }.Contains(x.Key) &&
                    IsRange(x.Value)))
            {
                continue;
            }

            // Headers allow at most 32 entries, names up to 128 characters, and string values up
            // to 4096 characters, with no control characters in either.
            if (item.Key == "headers" &&
                item.Value is JsonObject headers &&
                headers.Count <= 32 &&
                headers.All(x => x.Key.Length <= 128 &&
                    !x.Key.Any(char.IsControl) &&
                    x.Value is JsonValue v &&
                    v.TryGetValue<string>(out var sv2) &&
                    sv2.Length <= 4096 &&
                    !sv2.Any(char.IsControl)))
            {
                continue;
            }

            // Reached by any key outside the lists, such as downloadSettings, or by a listed key
            // whose value has the wrong shape.
            throw new NotSupportedException(
                "Параметр XHTTP extra не поддерживается. Требуется безопасная конфигурация без downloadSettings.");
        }

        return root;
    }

    /// <summary>
    /// Accepts a JSON number that fits a long within 0 to 1,000,000,000 inclusive; negatives and
    /// fractions fail.
    /// </summary>
    private static bool IsInteger(JsonNode? n) =>
        n is JsonValue v &&
        v.TryGetValue<long>(out var x) &&
        x is >= 0 and <= 1_000_000_000;

    /// <summary>
    /// Accepts an integer or a string of at most 32 characters with one or two dash-separated
    /// bounds, e.g. "100-1000" or "5". "-5" splits into an empty part that fails TryParse, and
    /// "1-2-3" has three parts.
    /// </summary>
    private static bool IsRange(JsonNode? n)
    {
        if (IsInteger(n))
        {
            return true;
        }

        return n is JsonValue v &&
            v.TryGetValue<string>(out var text) &&
            text.Length <= 32 &&
            text.Split('-').Length is 1 or 2 &&
            text.Split('-').All(part =>
                long.TryParse(part, out var value) &&
                value is >= 0 and <= 1_000_000_000);
    }

    /// <summary>
    /// Wraps each string as a JSON value so lists can go straight into array fields.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> values) =>
        new(values.Select(s => JsonValue.Create(s)).ToArray());
}
