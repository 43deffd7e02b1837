/*
 * Checks that EngineIntegrity.Verify refuses a file whose name is not a known engine, without
 * touching it, and refuses a known name, in any letter case, whose contents do not match the
 * expected digest.
 */
namespace Jalvitec.Core.Tests;

public class EngineIntegrityTests
{
    [Fact]
    public void Verify_RefusesOtherNamesBeforeOpeningThem()
    {
        // The folder does not exist, so the unknown-engine message shows the name was refused
        // before any file was opened.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sing-box.exe.bak");

        Assert.Equal("Неизвестное VPN ядро.", Assert.Throws<InvalidOperationException>(() => EngineIntegrity.Verify(missing)).Message);
    }

    [Theory]
    [InlineData("sing-box.exe")]
    [InlineData("XRAY.EXE")]
    public void Verify_RefusesAnEngineWhoseDigestDiffers(string name)
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, name);
            File.WriteAllText(path, "not the engine build");

            var error = Assert.Throws<InvalidOperationException>(() => EngineIntegrity.Verify(path));
            Assert.StartsWith("Проверка целостности VPN ядра не пройдена.", error.Message);
        }
        finally
        {
            // Removes the temporary folder and its file even when an assert fails.
            directory.Delete(true);
        }
    }
}
