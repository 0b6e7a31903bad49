/*
 * Locates the repository root and the built ExclusivePreflight executable for the configuration
 * this test assembly was built in, and starts it with all three standard streams redirected so
 * tests can drive it.
 */
using System.Diagnostics;

namespace LanteRa.Tests;

/// <summary>Finds and runs the built ExclusivePreflight helper.</summary>
internal static class Helper
{
    public static string RepoRoot
    {
        get
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "LanteRa.slnx"))) root = root.Parent!;
            return root.FullName;
        }
    }

    public static string ExePath
    {
        get
        {
            // bin/<Configuration>/<tfm>/ of this test assembly names the configuration to use.
            var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
            var name = OperatingSystem.IsWindows() ? "ExclusivePreflight.exe" : "ExclusivePreflight";
            return Path.Combine(RepoRoot, "002_LanteRa", "ExclusivePreflight", "bin", config, "net10.0", name);
        }
    }

    public static Process Start(string args) => Process.Start(new ProcessStartInfo(ExePath, args)
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
    })!;
}
