using System.Diagnostics;
using System.Runtime.InteropServices;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>
/// Finds the ETABS that is running and hands back its model.
///
/// CSiAPIv1.dll's ETABS object can't always be reached. The wrapper ends in one
/// cLateBound.GetObject cast, and on some Windows installations that cast throws
/// E_NOINTERFACE. The model object underneath still answers, so the bridge falls
/// back to it, late-bound.
/// </summary>
internal static class EtabsAttach
{
    private const string EtabsObject = "CSI.ETABS.API.ETABSObject";

    /// <summary>Finds an ETABS, or explains why there isn't one.</summary>
    /// <param name="pid">
    /// Which ETABS: N is that ETABS's process id; null takes the only one running, or asks with a
    /// dialog when several are running.
    /// </param>
    public static Attached? Attach(int? pid, out string error)
    {
        var details = new List<string>();
        // Newest first, so a single-process list and the picker both show the most recently
        // started ETABS at the top.
        var etabsProcesses = Process.GetProcessesByName("ETABS").OrderByDescending(Started).ToList();
        if (etabsProcesses.Count == 0)
        {
            error = "ETABS isn't running.";
            return null;
        }

        // Typed as cHelper so the reflection lookup in GetObjectProcess searches the wrapper's
        // declared type.
        cHelper helper;
        try
        {
            helper = new Helper();
        }
        catch (Exception exc)
        {
            error = $"The ETABS API couldn't start: {exc.Message}";
            return null;
        }

        // With one ETABS, Helper's own answer is tried first; the raw paths are the fallbacks.
        if (pid == null && etabsProcesses.Count == 1)
        {
            var only = etabsProcesses[0];
            // A failure here only records why; the raw ways are still tried through TryIt.
            var typed = Typed(() => helper.GetObject(EtabsObject), out var why);
            try
            {
                // The active object by ProgID is tried before the running-object table entry keyed
                // by this process id.
                if (TryIt(typed, only, () => Raw(() => ActiveObject(EtabsObject), () => RotObject($"{EtabsObject}:{only.Id}")), out var attachedOnly))
                {
                    error = "";
                    return attachedOnly;
                }
                details.Add($"Helper.GetObject: {why ?? "found no ETABS"}; by name: found no ETABS.");
            }
            catch (Exception exc)
            {
                // An exception from the late-bound path lands here; the inner exception carries
                // the COM message when reflection wrapped it.
                details.Add($"Helper.GetObject: {why ?? "found no ETABS"}; by name: {(exc.InnerException ?? exc).Message}");
            }
        }

        // With one ETABS and no pid this retries the same process by id after the Helper route
        // above has failed.
        var candidates = pid is null
            ? etabsProcesses
            : etabsProcesses.Where(p => p.Id == pid.Value).ToList();
        // An unknown pid leaves no candidates, so the loop is skipped and this line becomes the
        // whole error.
        if (pid is not null && candidates.Count == 0)
            details.Add($"No ETABS with process id {pid}.");
        if (pid is null && etabsProcesses.Count > 1)
        {
            var chosen = PickProcess(etabsProcesses);
            // A cancelled picker ends the attach at once rather than trying every process.
            candidates = chosen is null ? [] : [chosen];
            if (chosen is null)
            {
                error = "No ETABS chosen.";
                return null;
            }
        }

        foreach (var etabsProcess in candidates)
        {
            // Only the running-object table is tried as the raw way here, since the ProgID route
            // cannot tell processes apart.
            var typed = Typed(() => GetObjectProcess(helper, etabsProcess.Id), out var why);
            try
            {
                if (TryIt(typed, etabsProcess, () => Raw(() => RotObject($"{EtabsObject}:{etabsProcess.Id}")), out var attached))
                {
                    error = "";
                    return attached;
                }
                details.Add($"Helper.GetObjectProcess({etabsProcess.Id}): {why ?? "found no ETABS"}; by name: found no ETABS.");
            }
            catch (Exception exc)
            {
                details.Add($"Helper.GetObjectProcess({etabsProcess.Id}): {why ?? "found no ETABS"}; by name: {(exc.InnerException ?? exc).Message}");
            }
        }

        error = string.Join("\n", details);
        return null;
    }

    /// <summary>Helper.GetObject / GetObjectProcess, as the typed proxy the rest of the bridge works with.</summary>
    private static cOAPI? Typed(Func<object?> get, out string? why)
    {
        why = null;
        try
        {
            // A non-cOAPI result counts as not found, with no reason recorded.
            return get() as cOAPI;
        }
        catch (Exception exc)
        {
            why = (exc.InnerException ?? exc).Message;
            return null;
        }
    }

    /// <summary>
    /// An ETABS object by the first way that reaches it; null when none does.
    /// </summary>
    private static object? Raw(params Func<object?>[] ways)
    {
        foreach (var way in ways)
        {
            try
            {
                // A way that returns null falls through to the next one, the same as one that
                // throws.
                if (way() is { } found)
                    return found;
            }
            catch
            {
                // The next way may still reach it.
            }
        }
        return null;
    }

    /// <summary>
    /// Whether this ETABS object has a model to answer for — by the typed proxy when it has one,
    /// and as a late-bound object when the proxy can't be reached. Fills
    /// <paramref name="attached"/>.
    /// </summary>
    private static bool TryIt(cOAPI? etabs, Process p, Func<object?> raw, out Attached? attached)
    {
        attached = null;
        cSapModel? model = null;
        var lateBound = false;
        if (etabs is not null)
        {
            try
            {
                model = etabs.SapModel;
                // Calling GetPresentUnits proves the vtable call works; a proxy whose SapModel
                // answers but whose calls throw E_NOINTERFACE is dropped here.
                model?.GetPresentUnits();
            }
            catch (Exception)
            {
                model = null;
            }
        }
        if (model is null)
        {
            var o = raw();
            if (o is null)
                return false;
            // No catch here: if the late-bound call fails, the exception reaches the caller's
            // catch and becomes part of the error text.
            model = LateBound.Wrap<cOAPI>(o).SapModel;
            model.GetPresentUnits();
            lateBound = true;
        }

        string? path = null;
        try
        {
            // The argument true asks for the full path, which Path.GetFileName trims for the
            // description.
            path = model.GetModelFilename(true);
            if (string.IsNullOrWhiteSpace(path))
                path = null;
        }
        catch
        {
            // The file path is only for telling a person what they have open.
        }
        attached = new Attached(model,
            $"ETABS (process {p.Id}){(path is null ? "" : ", " + Path.GetFileName(path))}", path, lateBound);
        return true;
    }

    /// <summary>
    /// <c>Helper.GetObjectProcess</c>, looked up by name on the wrapper type, so an API without it
    /// gives a clear error.
    /// </summary>
    private static object GetObjectProcess(cHelper helper, int pid)
        => (typeof(cHelper).GetMethod("GetObjectProcess", [typeof(string), typeof(int)])
            ?? throw new MissingMethodException("This ETABS API has no Helper.GetObjectProcess; open only one ETABS.")).Invoke(helper, [EtabsObject, pid])!;

    /// <summary>The active ETABS object registered with COM under its ProgID.</summary>
    private static object? ActiveObject(string progId)
    {
        // Both imports use PreserveSig = false, so a failed HRESULT throws and Raw moves on to its
        // next way.
        CLSIDFromProgIDEx(progId, out var clsid);
        GetActiveObject(ref clsid, IntPtr.Zero, out var found);
        return found;
    }

    /// <summary>The running-object table directly, by the display name ETABS's process id registers under.</summary>
    private static object? RotObject(string name)
    {
        // Any failing HRESULT yields null, not an exception, so Raw treats it as not found.
        if (GetRunningObjectTable(0, out var rot) != 0
            || CreateItemMoniker("!", name, out var moniker) != 0
            || rot.GetObject(moniker, out var found) != 0)
        {
            return null;
        }
        return found;
    }

    // ole32/oleaut32 directly, as Marshal.GetActiveObject isn't available in .NET.
    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CLSIDFromProgIDEx([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.Interface)] out object obj);

    [DllImport("ole32.dll")]
    private static extern int GetRunningObjectTable(uint reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot);

    [DllImport("ole32.dll")]
    private static extern int CreateItemMoniker([MarshalAs(UnmanagedType.LPWStr)] string delim, [MarshalAs(UnmanagedType.LPWStr)] string item, out System.Runtime.InteropServices.ComTypes.IMoniker moniker);

    /// <summary>Which ETABS, when more than one is open, because attaching to the wrong one reads a plausible, wrong model.</summary>
    private static Process? PickProcess(List<Process> running)
    {
        var dialog = new Form
        {
            Text = "ETABS Web Bridge — which ETABS?",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(520, 220),
            MinimizeBox = false,
            MaximizeBox = false,
        };
        using (dialog)
        {
            var list = new ListBox { Left = 12, Top = 12, Width = 496, Height = 160 };
            foreach (var p in running)
            {
                string title;
                try { title = string.IsNullOrWhiteSpace(p.MainWindowTitle) ? "(no window title)" : p.MainWindowTitle; }
                catch { title = "(exited)"; }
                list.Items.Add($"{p.Id}  —  {title}");
            }
            // The list always has at least one entry, because Attach returns before this when no
            // ETABS runs.
            list.SelectedIndex = 0;

            var attach = new Button { Text = "Attach", Left = 332, Top = 182, Width = 84, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 424, Top = 182, Width = 84, DialogResult = DialogResult.Cancel };
            list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
            dialog.Controls.AddRange([list, attach, cancel]);
            dialog.AcceptButton = attach;
            dialog.CancelButton = cancel;

            // The list order matches running, so the selected index maps straight back to its
            // process.
            return dialog.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0
                ? running[list.SelectedIndex]
                : null;
        }
    }

    private static DateTime Started(Process p)
    {
        // StartTime throws for a process that exited or belongs to another user; those sort last.
        try { return p.StartTime; }
        catch { return DateTime.MinValue; }
    }

    /// <summary>An ETABS object, and how it was reached.</summary>
    /// <param name="ByName">
    /// Whether ETABS's object was reached late-bound, by name, because the wrapper couldn't reach it.
    /// </param>
    public sealed record Attached(cSapModel Model, string Description, string? ModelPath, bool ByName);
}
