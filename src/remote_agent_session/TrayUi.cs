using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;

namespace remote_agent_session;

/// <summary>The agent's tray icon: device tooltip, "Pošalji fajl" and "Izlaz", and file balloons.</summary>
public sealed class TrayUi : IDisposable
{
    private readonly NotifyIcon _icon;
    // Captured on the thread that creates the tray, which runs the message loop; NotifyFile posts
    // there because FileTransfers calls it from worker threads.
    private readonly SynchronizationContext _ui;
    // The file of the balloon shown last, whose folder a click on that balloon opens.
    private string? _balloonPath;

    public TrayUi(string deviceId, string deviceName, Action<string> sendFile)
    {
        _ui = new WindowsFormsSynchronizationContext();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Pošalji fajl", null, (_, _) => PickFile(sendFile));
        menu.Items.Add("Izlaz", null, (_, _) => Application.Exit());
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = deviceName + " (" + deviceId + ")",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.BalloonTipClicked += (_, _) => OpenFolder(_balloonPath);
    }

    public void NotifyFile(string title, string text, string? path) => _ui.Post(_ =>
    {
        _balloonPath = path;
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    }, null);

    private static void PickFile(Action<string> sendFile)
    {
        using var dialog = new OpenFileDialog { Title = "Pošalji fajl tehničaru" };
        if (dialog.ShowDialog() == DialogResult.OK) sendFile(dialog.FileName);
    }

    private static void OpenFolder(string? path)
    {
        if (path is null) return;
        try
        {
            // Explorer opens the folder with the file already selected.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch (Win32Exception)
        {
            // Without Explorer (as under Mono) nothing opens; the balloon already named the folder,
            // and the agent must not end over it.
        }
    }

    public void Dispose()
    {
        // Hidden first so the icon doesn't linger in the tray after exit.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
