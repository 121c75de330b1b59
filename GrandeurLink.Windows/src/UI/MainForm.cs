using System.Drawing.Imaging;
using GrandeurLink.Core;

namespace GrandeurLink.Windows.UI;

/// <summary>
/// The program's one window and the host's callbacks: sharing, pairing, the connected phone, its
/// permissions and the trusted phones. Callbacks come from the host's threads and are marshalled
/// to this window's thread.
/// </summary>
public sealed class MainForm : Form, IHostCallbacks
{
    private readonly FileTrustStore _trust = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GrandeurLink", "trusted-devices.json"));
    private readonly HostServer _host;
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Application, Text = "Grandeur Link", ContextMenuStrip = new ContextMenuStrip() };
    private readonly Label _status = new() { AutoSize = true }, _address = new() { AutoSize = true, Text = Environment.MachineName };
    private readonly Label _pairing = new() { AutoSize = true }, _phone = new() { AutoSize = true, Text = "No phone connected." };
    private readonly Button _sharing = new() { AutoSize = true, Text = "Start sharing" };
    private readonly Button _disconnect = new() { AutoSize = true, Text = "Disconnect", Enabled = false };
    private readonly CheckBox _shareScreen = new() { AutoSize = true, Text = "Share screen", Checked = true };
    private readonly CheckBox _allowInput = new() { AutoSize = true, Text = "Allow input", Checked = true };
    private readonly ListBox _trusted = new() { Width = 320, DisplayMember = nameof(TrustedDevice.Name) };
    private readonly Button _forget = new() { AutoSize = true, Text = "Forget" };
    /// <summary>
    /// 250 ms allows up to four captures a second, all on the window thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _capture = new() { Interval = 250 };
    private readonly bool _startHidden;
    private bool _exiting;

    public MainForm(bool startHidden)
    {
        _startHidden = startHidden;
        _host = new HostServer(new HostOptions(Environment.MachineName), _trust, this);
        Text = "Grandeur Link";
        Icon = SystemIcons.Application;
        ClientSize = new Size(360, 440);
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
        layout.Controls.AddRange([_status, _address, _sharing, _pairing, _phone, _disconnect, _shareScreen, _allowInput,
            new Label { AutoSize = true, Text = "Trusted phones" }, _trusted, _forget]);
        Controls.Add(layout);
        _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowWindow());
        // Exit is the only way to quit, because closing the window only hides it.
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Run(ExitAsync));
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;
        // Whether to start or stop is decided by IsRunning at the time of the click.
        _sharing.Click += (_, _) => Run(() => _host.IsRunning ? _host.StopAsync() : _host.StartAsync());
        _disconnect.Click += (_, _) => Run(_host.DisconnectAsync);
        // Each box sends both current settings, not just its own.
        _shareScreen.CheckedChanged += (_, _) => Run(UpdatePermissionsAsync);
        _allowInput.CheckedChanged += (_, _) => Run(UpdatePermissionsAsync);
        _forget.Click += (_, _) => Run(async () =>
        {
            // With nothing selected, the list is only refreshed.
            if (_trusted.SelectedItem is TrustedDevice device) await _host.RevokeDeviceAsync(device.Id);
            await RefreshTrustedAsync();
        });
        _capture.Tick += (_, _) => Run(PublishScreenAsync);
        _capture.Start();
        Run(RefreshTrustedAsync);
    }

    public void StatusChanged(string status) => OnWindowThread(() =>
    {
        _status.Text = status;
        // The host is read when this runs on the window thread, so the labels show its state at
        // that moment.
        _sharing.Text = _host.IsRunning ? "Stop sharing" : "Start sharing";
        _address.Text = _host.IsRunning ? $"{Environment.MachineName}, port {_host.ListeningPort}" : Environment.MachineName;
    });

    public void SessionChanged(HostSessionInfo? session) => OnWindowThread(() =>
    {
        // Any session change clears a shown pairing code.
        _pairing.Text = "";
        _phone.Text = session is null ? "No phone connected." : $"Connected: {session.DeviceName}";
        _disconnect.Enabled = session is not null;
        Run(RefreshTrustedAsync);
    });

    public void PairingCodeChanged(PairingRequest request) =>
        OnWindowThread(() => _pairing.Text = $"Pairing code for {request.DeviceName}: {request.Code}");

    public Task<bool> ApprovePairingAsync(PairingRequest request, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the host's code does not run inside SetResult on
        // the window thread.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnWindowThread(() => answer.SetResult(MessageBox.Show(
            $"Allow {request.DeviceName} to see this screen and use its mouse and keyboard?\n\nPair only if the phone shows the code {request.Code}.",
            "Grandeur Link", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
        return answer.Task;
    }

    public Task DispatchInputAsync(InputCommand command, CancellationToken cancellationToken)
    {
        // This runs on the host's thread, not the window thread.
        InputInjector.Inject(command);
        return Task.CompletedTask;
    }

    /// <summary>The first show starts sharing; a hidden start keeps the window in the tray.</summary>
    protected override void SetVisibleCore(bool value)
    {
        // BeginInvoke needs a handle, so the handle is created before the host can call back. A
        // hidden start keeps the message loop running with no window shown.
        if (!IsHandleCreated)
        {
            CreateHandle();
            Run(() => _host.StartAsync());
            value &= !_startHidden;
        }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close hides the window; a shutdown or an Exit closes it.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    private void ShowWindow()
    {
        Show();
        // Brings back a minimised window.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private async Task ExitAsync()
    {
        _exiting = true;
        // Stopped first, so no further tick publishes to a host that is being disposed.
        _capture.Stop();
        await _host.DisposeAsync();
        // Hidden before exit, so no icon is left in the tray.
        _tray.Visible = false;
        Application.Exit();
    }

    private Task UpdatePermissionsAsync() => _host.UpdatePermissionsAsync(_shareScreen.Checked, _allowInput.Checked,
        $"Screen sharing is {(_shareScreen.Checked ? "on" : "off")}; input is {(_allowInput.Checked ? "on" : "off")}.");

    /// <summary>
    /// A new list each time, so the ListBox rebinds and shows the change.
    /// </summary>
    private async Task RefreshTrustedAsync() => _trusted.DataSource = (await _trust.ListAsync(CancellationToken.None)).ToList();

    private async Task PublishScreenAsync()
    {
        // No capture without a session or with sharing off.
        if (_host.CurrentSession is null || !_shareScreen.Checked) return;
        // Only the primary screen, which is also the one absolute input coordinates cover.
        var bounds = Screen.PrimaryScreen.Bounds;
        using var screen = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        using var jpeg = new MemoryStream();
        screen.Save(jpeg, ImageFormat.Jpeg);
        await _host.PublishFrameAsync(jpeg.ToArray());
    }

    /// <summary>
    /// Queues without waiting, so the host's threads never block on the window.
    /// </summary>
    private void OnWindowThread(Action action) => BeginInvoke(action);

    /// <summary>Runs a window action; a failure, such as a port already taken, shows in the status.</summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { _status.Text = error.Message; }
    }
}
