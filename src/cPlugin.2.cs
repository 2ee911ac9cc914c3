/*
 * Starts the plugin for the host by opening a frmBridge window on the model and returning 0; on
 * any startup exception it shows an error box, reports code 1 to the host and returns 1.
 */
using CSiAPIv1;
using System;
using System.Windows.Forms;

namespace EtabsWebBridge
{
    public class cPlugin
    {
        private frmBridge _form;

        public int Main(ref cSapModel SapModel, ref cPluginCallback ISapPlugin)
        {
            try
            {
                _form = new frmBridge(SapModel);
                // Show is non-modal, so Main returns while the window stays open.
                _form.Show();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ETABS Web Bridge failed to start:\n\n" + ex.Message,
                    "ETABS Web Bridge – Startup Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                // Any exception from Finish is swallowed so that 1 is still returned.
                try { ISapPlugin.Finish(1); } catch { }
                return 1;
            }
        }
    }
}
