/*
 * ETABS enters the plugin through Main, which opens the bridge window on the given model and
 * reports startup success or failure back to ETABS.
 */
using System;
using System.Windows.Forms;
using CSiAPIv1;

/// <summary>
/// ETABS requires every plugin to expose a public class named exactly "cPlugin"
/// with a public Main(ref cSapModel, ref cPluginCallback) → int method.
/// </summary>
namespace EtabsWebBridge
{
    public class cPlugin
    {
        /// <summary>
        /// Keeps a reference to the window shown modelessly after Main returns.
        /// </summary>
        private frmBridge? _form;

        /// <summary>
        /// Returns 0 once the form is shown without blocking; on any startup exception it shows the
        /// message, calls Finish(1), ignores errors from that call, and returns 1.
        /// </summary>
        public int Main(ref cSapModel SapModel, ref cPluginCallback ISapPlugin)
        {
            try
            {
                _form = new frmBridge(SapModel);
                _form.Show();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ETABS Web Bridge failed to start:\n\n" + ex.Message,
                    "ETABS Web Bridge – Startup Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                try { ISapPlugin.Finish(1); } catch { }
                return 1;
            }
        }
    }
}
