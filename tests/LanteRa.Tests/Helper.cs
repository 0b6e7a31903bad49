using System.Diagnostics;

namespace LanteRa.Tests;

/// <summary>Finds and runs the built ExclusivePreflight helper.</summary>
internal static class Helper
{
    public static string ExePath
    {
        get
        {
            // bin/<Configuration>/<tfm>/ of this test assembly names the configuration to use.
            var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var config = baseDir.Parent!.Name;
            var root = baseDir;
            while (!File.Exists(Path.Combine(root.FullName, "LanteRa.slnx"))) root = root.Parent!;
            var name = OperatingSystem.IsWindows() ? "ExclusivePreflight.exe" : "ExclusivePreflight";
            return Path.Combine(root.FullName, "002_LanteRa", "ExclusivePreflight", "bin", config, "net10.0", name);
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
