/*
 * Follows the start of the program: the API dll is found from an explicit --api argument, then a
 * separately started ETABS process is attached by its process id. ETABS_MODEL is set for the child
 * process and for this one, then restored in finally. The child is killed in finally as well.
 */
using System.Diagnostics;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The program's own start, as Program.Run joins it: the API found, then the running ETABS attached.</summary>
public class StartTests
{
    [Fact]
    public void FindsTheApiNamedAndAttachesToTheRunningEtabs()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var api = Path.Combine(dir, "CSiAPIv1.dll");
        // With --api given, that path is the result and also the only place looked.
        Assert.Equal(api, ApiLocator.Find(["--api", api], out var looked));
        Assert.Equal([api], looked);

        // The ETABS stand-in, started as the README starts it: its runtime copy named ETABS runs ETABS.exe.
        var model = Path.Combine(dir, "model.json");
        var etabsDir = Path.GetFullPath(Path.Combine(dir, "../../../../stubs/ETABS/bin/Debug/net48"));
        var start = new ProcessStartInfo(Path.Combine(etabsDir, "ETABS"), '"' + Path.Combine(etabsDir, "ETABS.exe") + '"')
        { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["ETABS_MODEL"] = model;
        var before = Environment.GetEnvironmentVariable("ETABS_MODEL");
        Environment.SetEnvironmentVariable("ETABS_MODEL", model);
        using var etabs = Process.Start(start)!;
        try
        {
            // The first output line shows the process is ready before any attach is tried.
            Assert.StartsWith("ETABS stand-in running", etabs.StandardOutput.ReadLine());
            var attached = EtabsAttach.Attach(etabs.Id, out var error);
            Assert.Equal("", error);
            Assert.StartsWith($"ETABS (process {etabs.Id}), ", attached!.Description);
            Assert.EndsWith("Test.EDB", attached.Description);
            Assert.Equal(CSiAPIv1.eUnits.kN_m_C, attached.Model.GetPresentUnits());

            var self = Process.GetCurrentProcess().Id;
            // Attaching to this test's own process fails, returns null and gives a message naming
            // the id.
            Assert.Null(EtabsAttach.Attach(self, out error));
            Assert.Equal($"No ETABS with process id {self}.", error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ETABS_MODEL", before);
            etabs.Kill();
            etabs.WaitForExit();
        }
    }
}
