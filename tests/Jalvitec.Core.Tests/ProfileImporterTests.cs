/*
 * Checks ProfileImporter on whole subscriptions and on single links. Tests cover plain and base64
 * text, duplicate removal, the 128-link and size limits, naming, keying by a hash of the link
 * without its fragment, and the exact exception type and message for each refused link.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalvitec.Core.Tests;

public class ProfileImporterTests
{
    [Fact]
    public void Import_ReadsPlainAndBase64SubscriptionsAlike()
    {
        // A comment line, mixed CRLF and LF endings, and a third link that differs from the first
        // only in its fragment; that link has the same key and is dropped, leaving two names.
        var text = $"# comment\n{Links.Tls}\r\n{Links.Reality}\n{Links.Tls.Replace("#Tls%20one", "#Other")}\n";
        // URL-safe base64 without padding, which Import must still decode to the same text.
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var plain = ProfileImporter.Import(text);

        Assert.Equal(["Tls one", "Reality"], plain.Select(profile => profile.Name));
        // Record equality: the base64 text gives the same profiles in the same order.
        Assert.Equal(plain, ProfileImporter.Import(base64));
    }

    [Fact]
    public void Import_CapsAt128LinksBeforeDuplicatesAreDropped()
    {
        // 128 distinct links are accepted, while 129 copies of one link are refused although they
        // would collapse to one, so the cap counts links before duplicates are removed.
        var distinct = string.Join('\n', Enumerable.Range(1, 128).Select(i => $"hy2://secret@hy.example.com:{1000 + i}"));

        Assert.Equal(128, ProfileImporter.Import(distinct).Count);
        var error = Assert.Throws<FormatException>(() => ProfileImporter.Import(string.Join('\n', Enumerable.Repeat(Links.Hysteria2, 129))));
        Assert.Equal("В подписке больше 128 профилей.", error.Message);
    }

    [Fact]
    public void Import_RefusesEmptyOversizedUnreadableAndProfilelessText()
    {
        Assert.ThrowsAny<ArgumentException>(() => ProfileImporter.Import("  \n "));
        // 2 * 1024 * 1024 + 1 = 2,097,153 characters, one over the size limit.
        Assert.Equal("Подписка слишком большая.",
            Assert.Throws<FormatException>(() => ProfileImporter.Import(new string('A', 2 * 1024 * 1024 + 1))).Message);
        Assert.Equal("Подписка должна содержать ссылки VLESS или Hysteria2.",
            Assert.Throws<FormatException>(() => ProfileImporter.Import("not a subscription!")).Message);
        // These bytes are not valid UTF-8, so the decoded text is refused with the same message as
        // plain non-link text.
        Assert.Equal("Подписка должна содержать ссылки VLESS или Hysteria2.",
            Assert.Throws<FormatException>(() => ProfileImporter.Import(Convert.ToBase64String([0xC3, 0x28, 0xFF]))).Message);
        // A text with only comment lines gives no profiles.
        Assert.Equal("В подписке нет профилей VPN.",
            Assert.Throws<FormatException>(() => ProfileImporter.Import("# only://a comment")).Message);
    }

    [Fact]
    public void ImportOne_TakesNameFromFragmentElseHostAndKeysTheLinkWithoutIt()
    {
        var tls = ProfileImporter.ImportOne(Links.Tls);
        var hysteria = ProfileImporter.ImportOne(Links.Hysteria2);

        Assert.Equal(("Tls one", "vless", Links.Tls), (tls.Name, tls.Kind, tls.Uri));
        var linkWithoutFragment = Links.Tls.Split('#')[0];
        // The key is "sha256:" plus the lower-case hex SHA-256 of the UTF-8 link without its
        // fragment, so renaming a profile keeps its key.
        Assert.Equal("sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(linkWithoutFragment))), tls.Key);
        Assert.Equal(tls.Key, ProfileImporter.ImportOne(linkWithoutFragment + "#Renamed").Key);
        Assert.Equal(("hy.example.com", "hysteria2"), (hysteria.Name, hysteria.Kind));
        Assert.Equal("hysteria2", ProfileImporter.ImportOne(Links.Hysteria2.Replace("hy2://", "hysteria2://")).Kind);
        Assert.Equal("vless", ProfileImporter.ImportOne(Links.Reality).Kind);
        Assert.Equal("XHTTP", ProfileImporter.ImportOne(Links.Xhttp).Name);
    }

    [Theory]
    [InlineData($"vless://{Links.Id}@vpn.example.com?security=tls&allowInsecure=1", typeof(FormatException), "Отключение проверки сертификата не допускается.")]
    [InlineData("hy2://secret@hy.example.com?insecure=true", typeof(FormatException), "Отключение проверки сертификата не допускается.")]
    [InlineData("vless://not-a-uuid@vpn.example.com?security=tls", typeof(FormatException), "Некорректный идентификатор VLESS.")]
    [InlineData($"vless://{Links.Id}@vpn.example.com?security=tls&tracking=1", typeof(NotSupportedException), "Ссылка содержит неподдерживаемые параметры VPN.")]
    [InlineData($"vless://{Links.Id}@vpn.example.com?security=none", typeof(FormatException), "Для VLESS требуется TLS или Reality.")]
    [InlineData($"vless://{Links.Id}@vpn.example.com?security=reality&pbk=short", typeof(FormatException), "Некорректный открытый ключ Reality.")]
    [InlineData($"vless://{Links.Id}@vpn.example.com?security=tls&type=xhttp&extra=%7B%22downloadSettings%22%3A%7B%7D%7D", typeof(NotSupportedException), "Параметр XHTTP extra не поддерживается. Требуется безопасная конфигурация без downloadSettings.")]
    [InlineData("https://provider.example.com/subscription", typeof(FormatException), "Ссылку подписки HTTPS добавьте через загрузку подписки.")]
    [InlineData("trojan://secret@vpn.example.com", typeof(NotSupportedException), "Этот протокол VPN пока не поддерживается.")]
    public void ImportOne_RefusesUnsafeOrUnsupportedLinks(string link, Type exceptionType, string message)
    {
        // Each case gives a link, the exact exception type expected, and its message.
        var error = Assert.Throws(exceptionType, () => ProfileImporter.ImportOne(link));
        Assert.Equal(message, error.Message);
    }
}
