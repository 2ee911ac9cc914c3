/*
 * Starts the bridge by finding ETABS's API DLL, and exits with code 1 after a message listing
 * every place searched when no DLL is found. A resolver then loads that DLL whenever the runtime
 * asks for CSiAPIv1, and Run attaches to an ETABS, trying again for as long as the user picks
 * Retry. Once attached, it runs the self-check, opens the bridge window titled with the build and
 * the model, and writes its notes when the window first shows. The exit code is 0 after that
 * window closes and 1 when no DLL is found or the user cancels.
 */
using System.Runtime.CompilerServices;
using CSiAPIv1;

namespace EtabsWebBridge;

internal static class Program
{
    // STA is required by WinForms.
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // CSiAPIv1 is ETABS's own copy, loaded from where it was found when the runtime asks for it.
        var api = ApiLocator.Find(args, out var looked);
        if (api is null)
        {
            MessageBox.Show(
                "Couldn't find CSiAPIv1.dll, ETABS's API.\n\nLooked in:\n" + string.Join("\n", looked)
                + "\n\nStart ETABS first, or run EtabsWebBridge.exe --api \"<ETABS folder>\\CSiAPIv1.dll\".",
                "ETABS Web Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Registered before Run so the first use of a CSiAPIv1 type loads ETABS's copy from the
        // path found above; any other assembly name gets null.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            string.Equals(new System.Reflection.AssemblyName(e.Name).Name, "CSiAPIv1", StringComparison.OrdinalIgnoreCase)
                ? System.Reflection.Assembly.LoadFrom(api)
                : null;
        return Run(args, api);
    }

    // Kept out of Main so CSiAPIv1's types are first needed after the resolver is in place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run(string[] args, string api)
    {
        // --pid N attaches to that ETABS; without it, the only one running, or a choice when several are.
        var pid = ArgInt(args, "--pid");
        string why;
        // Each pass retries the whole attach with the same pid; only an opened window or an answer
        // other than Retry ends the loop.
        while (true)
        {
            var model = EtabsAttach.Attach(pid, out why);
            if (model is not null)
            {
                // Checked once, before the window exists, so the count and problem list are ready
                // for the notes below.
                var (checkedCount, problems) = SelfCheck.Run();
                var form = new frmBridge(model.Model);
                var build = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";
                form.Text = "ETABS Web Bridge " + build + " — " + model.Description;
                // The notes wait for Shown, the window's first display.
                form.Shown += (_, _) =>
                {
                    form.Note($"EtabsWebBridge {build} ({Environment.ProcessPath}).");
                    form.Note("Attached to " + model.Description + ".");
                    form.Note($"ETABS API: {api} ({typeof(cSapModel).Assembly.GetName().Version})");
                    if (model.ModelPath is not null)
                        form.Note("Model: " + model.ModelPath);
                    if (model.ByName)
                        form.Note("ETABS's API wrapper (CSiAPIv1) couldn't reach this ETABS, so the bridge calls ETABS by name instead, as an Excel or Python script does.");
                    if (problems.Count == 0)
                    {
                        form.Note($"API check: all {checkedCount} bridge methods match this ETABS.");
                    }
                    else
                    {
                        // Bounded: a long list would flood the window.
                        form.Note($"API check: {problems.Count} of {checkedCount} bridge methods don't match this ETABS — the routes using them will answer with an error:");
                        // Only the first 30 problems are listed, but the line above gives the full
                        // count.
                        foreach (var line in problems.Take(30))
                            form.Note("  " + line);
                    }
                    form.Note("Click Start Bridge. Close this window to stop; reopen it if ETABS is restarted.");
                };
                // Blocks until the window closes; 0 is returned afterwards.
                Application.Run(form);
                return 0;
            }
            if (MessageBox.Show(
                    "Couldn't attach to ETABS.\n\n" + why
                    + "\n\nOpen ETABS with your model (and if it was just opened, give it a moment), then Retry.\n\nStill not? Start ETABS and this bridge the same way — both normally, or both as administrator — or run RegisterETABS.exe from ETABS's folder once, as administrator, and restart ETABS.",
                    "ETABS Web Bridge", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                return 1;
        }
    }

    private static int? ArgInt(string[] args, string name)
    {
        // A non-numeric value is ignored.
        var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        // E.g. "--pid 4120" gives 4120; a missing flag, a flag as the last argument, or "--pid
        // abc" gives null, which lets Attach choose.
        return i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out var value) ? null : value;
    }
}
