/*
 * Runs the plug-in entry point on its own STA thread with a message loop, as WinForms needs. The
 * thread sets the port, clicks Start Bridge, then signals the test before Application.Run blocks.
 * The test then talks to the port over HTTP and reaches the form through Invoke. After Stop
 * Bridge, requests fail, yet the plug-in has not called Finish.
 */
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using CSiAPIv1;
using Xunit;

namespace EtabsWebBridge.Tests;

/// <summary>The plug-in start: cPlugin.Main opens the bridge window, whose Start Bridge serves the model.</summary>
public class PluginTests
{
    /// <summary>
    /// Records the code passed to Finish, so the test can check that it was never called.
    /// </summary>
    private sealed class Callback : cPluginCallback
    {
        public int? Code;
        public void Finish(int iVal) => Code = iVal;
    }

    [Fact]
    public void MainOpensTheWindowWhoseStartAndStopServeThePortTyped()
    {
        cSapModel model = SapModel.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json"));
        var port = Bridge.FreePort();
        var callback = new Callback();
        Form? form = null;
        var rc = -1;
        var started = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            cPluginCallback cb = callback;
            rc = new cPlugin().Main(ref model, ref cb);
            form = Application.OpenForms.OfType<frmBridge>().Single();
            form.Controls.OfType<NumericUpDown>().Single().Value = port;
            Button("Start Bridge").PerformClick();
            // The signal is set before Application.Run, which does not return until the form
            // closes.
            started.Set();
            Application.Run(form);
        });
        Button Button(string text) => form!.Controls.OfType<Button>().Single(b => b.Text == text);
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(started.Wait(TimeSpan.FromSeconds(30)));
        try
        {
            Assert.Equal(0, rc);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var health = http.GetStringAsync($"http://localhost:{port}/api/health").Result;
            Assert.Contains("Test.EDB", health);
            // The origin box starts blank, so no web page may read the answers.
            Assert.False(http.GetAsync($"http://localhost:{port}/api/health").Result.Headers.Contains("Access-Control-Allow-Origin"));
            // Controls belong to the UI thread, so the log box is read through Invoke.
            var log = (string)form!.Invoke(new Func<string>(() => form.Controls.OfType<TextBox>().Single(t => t.Multiline).Text));
            Assert.Contains("GET /api/health", log);
            form.Invoke(new Action(() => Button("Stop Bridge").PerformClick()));
            Assert.ThrowsAny<Exception>(() => http.GetStringAsync($"http://localhost:{port}/api/health").Result);
            Assert.Null(callback.Code);
        }
        finally
        {
            // Closing the form on its own thread ends Application.Run, so the Join can finish.
            form?.Invoke(new Action(form.Close));
            ui.Join(TimeSpan.FromSeconds(10));
        }
    }
}
