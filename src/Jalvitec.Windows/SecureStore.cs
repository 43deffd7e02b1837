using System.Security.Cryptography;
using System.Text.Json;

namespace Jalvitec.Windows;

/// <summary>
/// Keeps SavedState in root as JSON encrypted with DPAPI for the current user, and the installation
/// id in a file of its own. Constructing a store writes nothing; root is created on the first write.
/// </summary>
public sealed class SecureStore(string root)
{
    private string? installationId;

    private string StatePath => Path.Combine(root, "state.dat");

    /// <summary>
    /// A GUID made the first time it is asked for and read back by every later store over root.
    /// </summary>
    public string InstallationId => installationId ??= ReadOrCreateInstallationId();

    public void Save(SavedState state)
    {
        Directory.CreateDirectory(root);
        File.WriteAllBytes(StatePath, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser));
    }

    public SavedState Load() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize<SavedState>(ProtectedData.Unprotect(
            File.ReadAllBytes(StatePath), null, DataProtectionScope.CurrentUser)) ?? new SavedState()
        : new SavedState();

    private string ReadOrCreateInstallationId()
    {
        var path = Path.Combine(root, "installation-id");
        if (File.Exists(path))
        {
            return File.ReadAllText(path).Trim();
        }
        Directory.CreateDirectory(root);
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        return id;
    }
}
