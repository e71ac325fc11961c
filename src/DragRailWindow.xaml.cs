using System.ComponentModel;
using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TeldaDor.Companion.Interop;
using TeldaDor.Companion.Models;
using TeldaDor.Companion.Services;

namespace TeldaDor.Companion;

/// <summary>
/// The drag rail: Explorer's owned toolbar, kept over its top edge.
/// </summary>
public partial class DragRailWindow : Window
{
    // In device-independent units; scaled by the window's DPI because Explorer's bounds are
    // physical pixels.
    private const int RailHeight = 48;
    private const int RailOverlap = 8;

    private readonly WindowAttachmentService _attachmentService;
    private readonly ExplorerIdentityValidator _identityValidator = new();
    private nint _handle;
    private bool _closingFromHost;
    private WindowBounds? _dragStartBounds;
    private System.Drawing.Point _dragStartCursor;

    /// <summary>
    /// 初始化拖动栏。
    /// </summary>
    public DragRailWindow(WindowAttachmentService attachmentService)
    {
        InitializeComponent();
        _attachmentService = attachmentService;
        SourceInitialized += DragRailWindow_SourceInitialized;
    }

    /// <summary>
    /// 用户请求解除附着。
    /// </summary>
    public event EventHandler? DetachRequested;

    /// <summary>
    /// 操作完成，附带提示文本。
    /// </summary>
    public event EventHandler<string>? OperationCompleted;

    /// <summary>
    /// 操作失败，附带原因。
    /// </summary>
    public event EventHandler<string>? OperationFailed;

    /// <summary>
    /// 用户在拖动栏上切换了置顶。
    /// </summary>
    public event EventHandler<bool>? TopmostChanged;

    /// <summary>
    /// Explorer API 的 WebSocket 端口。
    /// </summary>
    public int WebSocketPort { get; init; } = AppSettings.DefaultWebSocketPort;

    /// <summary>
    /// Puts the rail over Explorer's top edge, never above the monitor's work area.
    /// </summary>
    public void SyncToExplorer()
    {
        if (_handle == IntPtr.Zero || _attachmentService.TryGetCurrentBounds() is not { } explorer)
        {
            return;
        }

        var (height, overlap) = GetPhysicalRailSize();
        var top = explorer.Top - height + overlap;
        if (_attachmentService.TryGetCurrentMonitorWorkArea() is { } workArea)
        {
            top = Math.Max(top, workArea.Top);
        }

        NativeMethods.SetWindowPos(
            _handle,
            IntPtr.Zero,
            explorer.Left,
            top,
            explorer.Width,
            height,
            NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
        MaximizeButton.Content = _attachmentService.IsMaximizedToWorkArea(height - overlap) ? "还原" : "最大化";
    }

    /// <summary>
    /// Sets Topmost and the toggle without raising TopmostChanged.
    /// </summary>
    public void UpdateTopmostState(bool topmost)
    {
        Topmost = topmost;
        TopmostToggleButton.IsChecked = topmost;
    }

    /// <summary>
    /// The only close that is not cancelled.
    /// </summary>
    public void CloseFromHost()
    {
        _closingFromHost = true;
        if (_handle != IntPtr.Zero)
        {
            _attachmentService.UnregisterToolbarWindow(_handle);
        }

        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The host keeps showing this same instance, so only CloseFromHost may close it.
        e.Cancel = !_closingFromHost;
        base.OnClosing(e);
    }

    private void DragRailWindow_SourceInitialized(object? sender, EventArgs e)
    {
        _handle = new WindowInteropHelper(this).Handle;
        // Success is not reported: the host is still inside Show and keeps its attach message.
        try
        {
            _attachmentService.RegisterToolbarWindow(_handle, Topmost);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            OperationFailed?.Invoke(this, ex.Message);
        }
    }

    private void Rail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var (height, overlap) = GetPhysicalRailSize();
        try
        {
            _dragStartBounds = _attachmentService.BeginAttachedWindowDrag(height, overlap);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            OperationFailed?.Invoke(this, ex.Message);
            return;
        }

        // Screen pixels, the same units as Explorer's bounds.
        _dragStartCursor = System.Windows.Forms.Cursor.Position;
        CaptureMouse();
        e.Handled = true;
    }

    private void Rail_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragStartBounds is not { } start)
        {
            return;
        }

        var cursor = System.Windows.Forms.Cursor.Position;
        try
        {
            _attachmentService.MoveAttachedWindowGroupTo(
                start.Left + cursor.X - _dragStartCursor.X,
                start.Top + cursor.Y - _dragStartCursor.Y);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            EndDrag();
            OperationFailed?.Invoke(this, ex.Message);
        }
    }

    private void Rail_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndDrag();
    }

    private void Rail_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        EndDrag();
    }

    private void EndDrag()
    {
        if (_dragStartBounds is null)
        {
            return;
        }

        // Cleared first, because releasing the capture raises LostMouseCapture again.
        _dragStartBounds = null;
        _attachmentService.EndAttachedWindowDrag();
        ReleaseMouseCapture();
    }

    private void SizeButton_Click(object sender, RoutedEventArgs e)
    {
        SizeButton.ContextMenu.PlacementTarget = SizeButton;
        SizeButton.ContextMenu.IsOpen = true;
    }

    private void SizeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var size = ((string)((FrameworkElement)sender).Tag).Split(',');
        var (width, height) = (int.Parse(size[0]), int.Parse(size[1]));
        RunOperation(() =>
        {
            var bounds = _attachmentService.ResizeAttachedWindowTo(width, height, GetReservedHeight(), Topmost);
            SyncToExplorer();
            return $"已将 Explorer 调整为 {bounds.Width} × {bounds.Height}。";
        });
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        RunOperation(() =>
        {
            _attachmentService.MinimizeAttachedWindow();
            return "已最小化 Explorer。";
        });
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        RunOperation(() =>
        {
            var (_, isMaximized) = _attachmentService.ToggleMaximizeAttachedWindow(GetReservedHeight(), Topmost);
            SyncToExplorer();
            return isMaximized ? "已最大化 Explorer，并保留上方工具栏。" : "已还原 Explorer 窗口。";
        });
    }

    private void TopmostToggleButton_Click(object sender, RoutedEventArgs e)
    {
        var topmost = TopmostToggleButton.IsChecked == true;
        RunOperation(() =>
        {
            _attachmentService.SetTopmost(topmost);
            Topmost = topmost;
            TopmostChanged?.Invoke(this, topmost);
            return topmost ? "已启用始终置顶。" : "已取消始终置顶。";
        });
        // A failed change puts the toggle back to the state in force.
        TopmostToggleButton.IsChecked = Topmost;
    }

    private async void ExitPanelButton_Click(object sender, RoutedEventArgs e)
    {
        var version = _attachmentService.Session is { } session
            ? _identityValidator.Validate(session.ExecutablePath).Version
            : null;
        var client = new ExplorerApiClient(WebSocketPort);
        var availability = client.CheckAvailability(_attachmentService, version);
        if (!availability.IsReady)
        {
            OperationFailed?.Invoke(this, availability.Message);
            return;
        }

        // Taken before hiding, so Explorer shows the panel where the rail was.
        var topLeft = PointToScreen(new System.Windows.Point(0, 0));
        Hide();
        try
        {
            await client.SendAsync(ExplorerApiProtocol.CreateShowExitPanelRequest(
                version!,
                (int)Math.Round(topLeft.X),
                (int)Math.Round(topLeft.Y)));
            OperationCompleted?.Invoke(this, "已请求 Explorer 显示退出面板。");
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
        {
            Show();
            OperationFailed?.Invoke(this, "无法连接 Explorer API：" + ex.Message);
        }
    }

    private void DetachButton_Click(object sender, RoutedEventArgs e)
    {
        DetachRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reports the two exceptions that the host's own window operations report.
    /// </summary>
    private void RunOperation(Func<string> operation)
    {
        try
        {
            OperationCompleted?.Invoke(this, operation());
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            OperationFailed?.Invoke(this, ex.Message);
        }
    }

    private (int Height, int Overlap) GetPhysicalRailSize()
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
        return ((int)Math.Round(RailHeight * scale), (int)Math.Round(RailOverlap * scale));
    }

    /// <summary>
    /// The rail's visible height, kept free above a maximized or resized Explorer.
    /// </summary>
    private int GetReservedHeight()
    {
        var (height, overlap) = GetPhysicalRailSize();
        return height - overlap;
    }
}
