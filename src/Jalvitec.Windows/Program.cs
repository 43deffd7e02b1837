using System.Windows;

namespace Jalvitec.Windows;

public static class Program
{
    /// <summary>
    /// No arguments: the WPF application. "--smoke-checks &lt;folder&gt; [--profile &lt;file&gt;]": the smoke
    /// checks, whose exit code is returned.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => args switch
    {
        [] => new Application().Run(new MainWindow()),
        ["--smoke-checks", var output] => WindowsSmokeChecks.Run(output),
        ["--smoke-checks", var output, "--profile", var profile] => WindowsSmokeChecks.Run(output, profile),
        _ => 2,
    };
}
