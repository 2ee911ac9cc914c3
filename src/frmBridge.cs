/*
 * Hosts a window that starts and stops a local HTTP bridge over an ETABS model. Starting builds a
 * data reader over the model, then a server given the chosen port, the trimmed origin, a
 * marshaller that runs work on this form's thread, and a prompt that asks before writes. Stopping,
 * or closing the form, stops it. The server field is the shared state: non-null means running.
 * Every log line, whether from the form or from the server, goes through one writer that is safe
 * to call from any thread.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CSiAPIv1;

namespace EtabsWebBridge;

/// <summary>A window showing the local URL, the allowed web origin, the Start/Stop button and an
/// activity log. Model access requested by the server runs on this form's thread via
/// <see cref="RunOnThisForm"/>.</summary>
public class frmBridge : Form
{
    private readonly cSapModel _sapModel;
    /// <summary>
    /// Null while stopped; the button handler tests it to choose between stopping and starting.
    /// </summary>
    private HttpBridgeServer? _server;

    private IContainer? components;
    private Label lblTitle = null!;
    private Label lblPort = null!;
    private NumericUpDown numPort = null!;
    private Label lblOrigin = null!;
    private TextBox txtOrigin = null!;
    private Button btnStartStop = null!;
    private Label lblStatus = null!;
    private TextBox txtLog = null!;
    private Label lblUrl = null!;
    private Button btnCopyUrl = null!;

    public frmBridge(cSapModel sapModel)
    {
        _sapModel = sapModel;
        InitializeComponent();
        // The null-conditional makes closing a no-op when no server is running.
        FormClosing += (_, _) => _server?.Stop();
    }

    private void BtnStartStop_Click(object? sender, EventArgs e)
    {
        if (_server is not null)
        {
            _server.Stop();
            // After Stop comes Dispose, then the field is cleared, so the next click builds a
            // fresh server instead of reusing a disposed one.
            _server.Dispose();
            _server = null;
            btnStartStop.Text = "Start Bridge";
            lblUrl.Text = "";
            lblStatus.ForeColor = Color.Gray;
            lblStatus.Text = "Stopped.";
            AppendLog("Bridge stopped.");
            return;
        }

        // The control is limited to 1024–65535, so the cast always fits; the default is 5051.
        int port = (int)numPort.Value;
        // A blank origin allows no web page: the one the user types is the only one let in.
        string origin = txtOrigin.Text.Trim();

        var reader = new EtabsDataReader(_sapModel);
        try
        {
            _server = new HttpBridgeServer(reader, RunOnThisForm, port, origin, AskToWrite);
            _server.Log += AppendLog;
            _server.Start();
            btnStartStop.Text = "Stop Bridge";
            lblUrl.Text = $"http://localhost:{port}/";
            lblStatus.ForeColor = Color.DarkGreen;
            lblStatus.Text = origin.Length > 0 ? $"Running — allowing requests from '{origin}'." : "Running — no web page allowed: type its origin to allow it.";
        }
        catch (Exception ex)
        {
            lblStatus.ForeColor = Color.Firebrick;
            lblStatus.Text = "Could not start: " + ex.Message;
            AppendLog("Start failed: " + ex.Message);
            // Clearing the field leaves the button in its Start state, so the next click tries to
            // start again.
            _server = null;
        }
    }

    private void BtnCopyUrl_Click(object? sender, EventArgs e)
    {
        // The label is empty while stopped, so copying only happens while running.
        if (!string.IsNullOrEmpty(lblUrl.Text)) Clipboard.SetText(lblUrl.Text);
    }

    /// <summary>The marshaller handed to the server: runs the action on this form's thread and
    /// blocks until it returns.</summary>
    private object? RunOnThisForm(Action action)
    {
        // Invoke waits until the action has finished on the UI thread. The result is null on both
        // paths.
        if (InvokeRequired) { Invoke(action); return null; }
        action();
        return null;
    }

    /// <summary>Asks whether a web page may write into the model: a modal Yes/No, No by default.</summary>
    private bool AskToWrite(string text)
    {
        AppendLog("A web page asks to write into the model: answer in the box.");
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        bool wasTopMost = TopMost;
        TopMost = true;                    // so the question is not lost behind other windows
        Activate();
        try
        {
            var answer = MessageBox.Show(this, text,
                "ETABS Web Bridge — write into the model?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            return answer == DialogResult.Yes;
        }
        finally
        {
            // Restores the caller's TopMost setting even if the message box throws.
            TopMost = wasTopMost;
        }
    }

    /// <summary>Adds a line to the activity log.</summary>
    public void Note(string line) => AppendLog(line);

    private void AppendLog(string line)
    {
        void write() => txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
        // When called from another thread, the write is marshalled to the textbox's thread and
        // waits for it.
        if (txtLog.InvokeRequired) txtLog.Invoke((Action)write);
        else write();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out fixed-position controls; only the two buttons get event handlers.
    /// </summary>
    private void InitializeComponent()
    {
        lblTitle = new Label();
        lblPort = new Label();
        numPort = new NumericUpDown();
        lblOrigin = new Label();
        txtOrigin = new TextBox();
        btnStartStop = new Button();
        lblStatus = new Label();
        txtLog = new TextBox();
        lblUrl = new Label();
        btnCopyUrl = new Button();

        lblTitle.Text = "ETABS Web Bridge";
        lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        lblTitle.ForeColor = Color.SteelBlue;
        lblTitle.Location = new Point(12, 10);
        lblTitle.Size = new Size(300, 28);

        lblPort.Text = "Port";
        lblPort.Location = new Point(12, 50);
        lblPort.Size = new Size(40, 23);
        lblPort.TextAlign = ContentAlignment.MiddleLeft;
        numPort.Location = new Point(56, 47);
        numPort.Size = new Size(70, 23);
        numPort.Minimum = 1024;
        numPort.Maximum = 65535;
        numPort.Value = 5051;

        lblOrigin.Text = "Allowed origin (CORS)";
        lblOrigin.Location = new Point(140, 50);
        lblOrigin.Size = new Size(140, 23);
        lblOrigin.TextAlign = ContentAlignment.MiddleLeft;
        txtOrigin.Location = new Point(284, 47);
        txtOrigin.Size = new Size(220, 23);
        txtOrigin.Text = "";

        btnStartStop.Text = "Start Bridge";
        btnStartStop.Location = new Point(514, 46);
        btnStartStop.Size = new Size(110, 26);
        btnStartStop.Click += BtnStartStop_Click;

        lblUrl.Text = "";
        lblUrl.Location = new Point(12, 80);
        lblUrl.Size = new Size(496, 23);
        lblUrl.ForeColor = Color.DarkGreen;
        lblUrl.Font = new Font("Consolas", 9.5F);
        btnCopyUrl.Text = "Copy URL";
        btnCopyUrl.Location = new Point(514, 78);
        btnCopyUrl.Size = new Size(110, 24);
        btnCopyUrl.Click += BtnCopyUrl_Click;

        lblStatus.Text = "Stopped.";
        lblStatus.Location = new Point(12, 108);
        lblStatus.Size = new Size(612, 20);
        lblStatus.ForeColor = Color.Gray;

        txtLog.Multiline = true;
        txtLog.ScrollBars = ScrollBars.Vertical;
        txtLog.ReadOnly = true;
        txtLog.Location = new Point(12, 134);
        txtLog.Size = new Size(612, 220);
        txtLog.Font = new Font("Consolas", 8.5F);

        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(640, 368);
        Text = "ETABS Web Bridge";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Controls.Add(lblTitle);
        Controls.Add(lblPort);
        Controls.Add(numPort);
        Controls.Add(lblOrigin);
        Controls.Add(txtOrigin);
        Controls.Add(btnStartStop);
        Controls.Add(lblUrl);
        Controls.Add(btnCopyUrl);
        Controls.Add(lblStatus);
        Controls.Add(txtLog);
    }
}
