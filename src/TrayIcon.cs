using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Belvozo;

/// <summary>
/// The notification-area icon: where a hidden main window comes back from, the mini window,
/// pending connection requests and Quit. Balloons carry the notices.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(App app)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open NetConnector", null, (_, _) => app.ShowMain());
        menu.Items.Add("Mini Window", null, (_, _) => app.ToggleMini());
        var requests = new ToolStripMenuItem("Connection Requests", null, (_, _) => app.ShowAsk());
        menu.Items.Add(requests);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit NetConnector", null, async (_, _) => await app.ConfirmExitAsync());
        menu.Opening += (_, _) =>
        {
            int n = app.State.AskQueue.Count;
            requests.Text = n == 0 ? "No Connection Requests" : $"Connection Requests ({n})";
            requests.Enabled = n > 0;
        };

        // Elevated, the icon is added again after an Explorer start only if "TaskbarCreated" gets through.
        ChangeWindowMessageFilter(RegisterWindowMessage("TaskbarCreated"), MsgFltAdd);
        _icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "NetConnector",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => app.ShowMain();
        // Info alerts are history only; the others (new apps, devices, blocks) also pop up.
        app.State.AlertRaised += a => { if (a.Kind != AlertKind.Info) Notify(a.Title, a.Message); };
    }

    public void Notify(string title, string message) =>
        _icon.ShowBalloonTip(5000, title, string.IsNullOrEmpty(message) ? title : message, ToolTipIcon.Info);

    private const uint MsgFltAdd = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilter(uint message, uint flag);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
