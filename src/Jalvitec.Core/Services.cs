/*
 * Holds data records for VPN profiles, sign-in challenges, account status and device lists, plus a
 * check of a VPN engine file against pinned SHA-256 hashes. Verify picks the expected hash from
 * the file name and the process architecture, hashes the file, and throws if they differ.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Jalvitec.Core;

public sealed record VpnProfile(string Key, string Name, string Kind, string? Uri = null, string? AwgConfig = null);

public static class EngineIntegrity
{
    public const string SingBoxSha256 = "a68b12c3edd121509483f37106e269e725a7d24d005fba8d517e729460004571";
    public const string XraySha256 = "03493ba2c9fb33192c99ec7080edf828c5ee084ad38740dda0517dd70fa58a2a";
    public const string SingBoxArm64Sha256 = "6bb7191ab5be9653e4d3585722f5dcc2266cb71956b218c1f36b3386cae82e87";
    public const string XrayArm64Sha256 = "26f5192e31ced83ed4f8eaed2c6388faf75f29dee9523448e474d95033dc3b31";
    /// <summary>
    /// Returns normally only when the hash matches, and throws InvalidOperationException for any
    /// name other than sing-box.exe or xray.exe, in any letter case. Arm64 processes use the Arm64
    /// hashes and every other architecture uses the other pair.
    /// </summary>
    public static void Verify(string fullPath)
    {
        var arm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        string expected = Path.GetFileName(fullPath).ToLowerInvariant() switch
        {
            "sing-box.exe" => arm64 ? SingBoxArm64Sha256 : SingBoxSha256,
            "xray.exe" => arm64 ? XrayArm64Sha256 : XraySha256,
            _ => throw new InvalidOperationException("Неизвестное VPN ядро."),
        };
        using var stream = File.OpenRead(fullPath);
        var actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        // Both hex strings are decoded back to bytes so that FixedTimeEquals can compare them in
        // constant time.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual)))
        {
            throw new InvalidOperationException(
                "Проверка целостности VPN ядра не пройдена. Загрузите полный комплект приложения заново.");
        }
    }
}

public sealed record EmailChallenge(string ChallengeId, int ExpiresIn);

public sealed record Dashboard(
    bool Entitled, string State, int DeviceLimit, int ActiveDeviceCount,
    int RemainingDeviceSlots, bool DeviceLimitOverage, bool TrialAvailable,
    string SubscriptionType, DateTimeOffset? ExpiresAt, string? TrialId);

public sealed record AccountDevice(string Id, string DisplayName, string Platform, bool Ready, bool Allowed, string IdentityLevel);
public sealed record DeviceListing(int DeviceLimit, int RemainingDeviceSlots, bool DeviceLimitOverage, IReadOnlyList<AccountDevice> Devices);
