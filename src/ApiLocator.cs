using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EtabsWebBridge;

/// <summary>
/// Where ETABS's API DLL lives.
/// </summary>
internal static class ApiLocator
{
    public const string FileName = "CSiAPIv1.dll";

    /// <param name="looked">Every place looked, so a failure can say so.</param>
    public static string? Find(string[] args, out List<string> looked)
    {
        looked = new List<string>();

        // The most specific answer wins: say exactly which DLL you mean.
        var i = Array.FindIndex(args, a => string.Equals(a, "--api", StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && i + 1 < args.Length)
        {
            looked.Add(args[i + 1]);
            // A named path that does not exist is still listed under the places looked, then the
            // search goes on.
            if (File.Exists(args[i + 1])) return args[i + 1];
        }

        var env = Environment.GetEnvironmentVariable("ETABS_API_DLL");
        if (!string.IsNullOrWhiteSpace(env))
        {
            looked.Add(env);
            if (File.Exists(env)) return env;
        }

        // Ask the running ETABS itself: its directory is where the API came from.
        foreach (var p in Process.GetProcessesByName("ETABS"))
        {
            try
            {
                var dir = Path.GetDirectoryName(p.MainModule?.FileName);
                if (dir is null) continue;
                var candidate = Path.Combine(dir, FileName);
                looked.Add(candidate);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // Access denied on another user's process: nothing to learn from it.
            }
        }

        // Then the install folders, one per version.
        var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\Program Files" }
            .Distinct();
        foreach (var pf in folders)
        {
            var vendor = Path.Combine(pf, "Computers and Structures");
            looked.Add(Path.Combine(vendor, "ETABS *", FileName));
            if (!Directory.Exists(vendor))
                continue;
            // By the version number in the folder's name, so "ETABS 22" comes before "ETABS 9";
            // then by name.
            var newest = Directory.GetDirectories(vendor, "ETABS*")
                .Select(d => Path.Combine(d, FileName))
                .Where(File.Exists)
                .OrderByDescending(f => Regex.Match(Path.GetFileName(Path.GetDirectoryName(f)), @"\d+").Value.PadLeft(9, '0'))
                .ThenByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (newest is not null) return newest;
        }

        return null;
    }
}
