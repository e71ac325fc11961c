/*
 * Hosts the tray-backed control window that finds an Explorer process, attaches to its main window
 * through WindowAttachmentService, and keeps a separate drag-rail window in step with it. On load
 * it reads settings, checks the WebSocket port, runs discovery and a forced attach attempt, and
 * then starts a one-second timer. Each tick refreshes the status panel and, while nothing is
 * attached, retries attaching at most once every two seconds. RefreshStatus decides whether the
 * rail is shown, hidden or closed. Closing only hides the window unless ExitFromTray has allowed
 * exit. A detach from the rail blocks auto-attach for that process ID until the process leaves the
 * running candidates.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TeldaDor.Companion.Models;
using TeldaDor.Companion.Services;

namespace TeldaDor.Companion;

/// <summary>
/// 主窗口。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One validator instance is shared by both services built in the constructor, and it is also
    /// used directly for the diagnostics text.
    /// </summary>
    private readonly ExplorerIdentityValidator _identityValidator = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly WindowAttachmentService _attachmentService;
    private readonly ExplorerDiscoveryService _discoveryService;
    /// <summary>
    /// Created on this window's Dispatcher, so ticks run on the UI thread and can touch controls
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;

    private DragRailWindow? _dragRailWindow;
    private AppSettings _settings = new();
    /// <summary>
    /// Written only by RefreshExplorerDiscovery; TryAutoAttach reads its candidate lists right
    /// after refreshing it.
    /// </summary>
    private ExplorerDiscoverySnapshot _lastDiscovery = ExplorerDiscoverySnapshot.Empty;
    /// <summary>
    /// The path shown in the UI and persisted on save; an attached session's path takes precedence
    /// over a discovered candidate.
    /// </summary>
    private string? _detectedExplorerPath;
    /// <summary>
    /// Throttle for timer-driven attach attempts; MinValue means the next attempt is not delayed.
    /// </summary>
    private DateTimeOffset _nextAutoAttachAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Process ID that auto-attach must skip after the user detaches from the rail; cleared by the
    /// detect button or once that ID is no longer running.
    /// </summary>
    private int? _autoAttachSuppressedProcessId;
    /// <summary>
    /// True while the checkbox is being set from the rail, so TopmostCheckBox_Changed does not push
    /// the value back out.
    /// </summary>
    private bool _syncingTopmostFromToolbar;

    /// <summary>
    /// Set once a real exit starts; it stops auto-attach, rail creation and showing from the tray.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Guards the checkbox handler; IsChecked is assigned during Loaded before this becomes true.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Only ExitFromTray sets this; without it, closing the window just hides it.
    /// </summary>
    private bool _allowExit;

    /// <summary>
    /// 初始化主窗口。
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _attachmentService = new WindowAttachmentService(_identityValidator);
        _discoveryService = new ExplorerDiscoveryService(_identityValidator);
        _statusTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Background,
            (_, _) => StatusTimer_Tick(),
            Dispatcher);

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Settings must be in place before discovery, because discovery uses the remembered
        // Explorer path and the rail uses the port.
        _settings = await _settingsStore.LoadAsync();
        // Out-of-range ports fall back to the default; for example, 0 or 70000 is replaced, while
        // 1 and 65535 are kept.
        if (_settings.WebSocketPort is < 1 or > 65535)
        {
            _settings.WebSocketPort = AppSettings.DefaultWebSocketPort;
        }

        TopmostCheckBox.IsChecked = _settings.Placement.Topmost;
        _isLoaded = true;

        RefreshExplorerDiscovery();
        // force bypasses the two-second throttle so the first attempt happens at once.
        TryAutoAttach(force: true);
        RefreshStatus();
        _statusTimer.Start();
    }

    private void DetectExplorerButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual detect clears both the suppression and the throttle, so even a process the user
        // detached from can be re-attached straight away.
        _autoAttachSuppressedProcessId = null;
        _nextAutoAttachAttempt = DateTimeOffset.MinValue;
        RefreshExplorerDiscovery();
        TryAutoAttach(force: true);
        RefreshStatus();
    }

    private async void SavePlacementButton_Click(object sender, RoutedEventArgs e)
    {
        // Null means nothing is attached, so there are no bounds to save.
        var bounds = _attachmentService.TryGetCurrentBounds();
        if (bounds is null)
        {
            System.Windows.MessageBox.Show(this, "请先附着 TeldaDor。", "尚未附着", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _settings.Placement.Left = bounds.Value.Left;
        _settings.Placement.Top = bounds.Value.Top;
        _settings.Placement.Width = bounds.Value.Width;
        _settings.Placement.Height = bounds.Value.Height;
        _settings.Placement.Topmost = TopmostCheckBox.IsChecked == true;
        _settings.Placement.HasSavedPlacement = true;
        try
        {
            await SaveSettingsAsync();
            OperationTextBlock.Text = $"当前位置已保存：{bounds.Value}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OperationTextBlock.Text = "当前位置保存失败：" + ex.Message;
        }
    }

    private void RestoreDefaultButton_Click(object sender, RoutedEventArgs e)
    {
        TryWindowOperation(() =>
        {
            // Fixed fallback layout: 1600 by 900 placed at 100,100 in screen coordinates.
            var defaultBounds = new WindowBounds(100, 100, 1600, 900);
            _attachmentService.ApplyPlacement(defaultBounds, TopmostCheckBox.IsChecked == true);
            // The rail follows Explorer's new position after the move.
            _dragRailWindow?.SyncToExplorer();
            OperationTextBlock.Text = "已恢复默认布局，并保证外部拖动栏处于可见工作区。";
        });
    }

    private void TopmostCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes during load, changes echoed from the rail, and changes made while
        // detached; in the last case the checkbox value is only applied at the next attach.
        if (!_isLoaded || _syncingTopmostFromToolbar || !_attachmentService.IsAttached)
        {
            return;
        }

        TryWindowOperation(() =>
        {
            var topmost = TopmostCheckBox.IsChecked == true;
            _attachmentService.SetTopmost(topmost);
            _dragRailWindow?.UpdateTopmostState(topmost);
            OperationTextBlock.Text = topmost ? "已启用始终置顶。" : "已取消始终置顶。";
        });
    }

    private void CopyDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        var status = _attachmentService.GetStatus();
        // The detected path is validated again here, so the identity line reflects the file as it
        // is now rather than the cached candidate.
        var identity = _identityValidator.Validate(_detectedExplorerPath);
        var text = new System.Text.StringBuilder()
            .AppendLine("TeldaDor 窗口伴随器 v0.1.6")
            .AppendLine($"时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}")
            .AppendLine($"自动发现路径：{_detectedExplorerPath ?? "-"}")
            .AppendLine($"身份：{identity.Message}")
            .AppendLine($"版本：{identity.Version ?? "-"}")
            .AppendLine($"附着：{status.State}")
            .AppendLine($"PID：{status.ProcessId?.ToString() ?? "-"}")
            .AppendLine($"窗口类：{status.WindowClass ?? "-"}")
            .AppendLine($"窗口标题：{status.WindowTitle ?? "-"}")
            .AppendLine($"位置和尺寸：{status.Bounds ?? "-"}")
            .AppendLine($"DPI：{status.Dpi?.ToString() ?? "-"}")
            .ToString();
        System.Windows.Clipboard.SetText(text);
        OperationTextBlock.Text = "诊断信息已复制到剪贴板。";
    }

    private void RefreshExplorerDiscovery()
    {
        // The remembered path from settings is passed in so discovery can look at a previous
        // installation as well as running processes.
        _lastDiscovery = _discoveryService.Discover(_settings.ExplorerExecutablePath);
        var sessionPath = _attachmentService.Session?.ExecutablePath;
        var candidate = _lastDiscovery.PreferredCandidate;
        // Preferring the session path keeps the display tied to the attached executable even when
        // discovery would pick another candidate.
        _detectedExplorerPath = sessionPath ?? candidate?.ExecutablePath;
        ExplorerPathTextBox.Text = _detectedExplorerPath ?? "未发现（启动 Explorer 后会自动识别）";

        if (candidate is null && sessionPath is null)
        {
            IdentityTextBlock.Text = "未发现可验证的 Explorer。请先正常启动 Explorer，伴随器会从进程自动识别。";
            IdentityTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 84, 103));
            return;
        }

        var validation = candidate?.Identity ?? _identityValidator.Validate(sessionPath);
        // A null candidate reaches the default arm, which means the path came from the attached
        // session.
        var sourceText = candidate?.Source switch
        {
            ExplorerDiscoverySource.RunningProcess => $"已从运行进程自动识别（PID {candidate.ProcessId}）",
            ExplorerDiscoverySource.RememberedInstallation => "已从上次自动识别结果找到安装",
            ExplorerDiscoverySource.StandardInstallation => "已从本机标准安装目录找到 Explorer",
            _ => "已从当前附着会话识别 Explorer",
        };
        IdentityTextBlock.Text = $"{sourceText}；{validation.Message}";
        IdentityTextBlock.Foreground = validation.IsValid
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 122, 72))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 35, 24));
    }

    /// <summary>
    /// Returns null when no placement has been saved, and attach attempts then receive no bounds to
    /// apply.
    /// </summary>
    private WindowBounds? GetInitialBounds()
    {
        if (!_settings.Placement.HasSavedPlacement)
        {
            return null;
        }

        return new WindowBounds(
            _settings.Placement.Left,
            _settings.Placement.Top,
            _settings.Placement.Width,
            _settings.Placement.Height);
    }

    private async Task SaveSettingsAsync(CancellationToken cancellationToken = default)
    {
        // A blank detection leaves the previously remembered path untouched.
        if (!string.IsNullOrWhiteSpace(_detectedExplorerPath))
        {
            _settings.ExplorerExecutablePath = _detectedExplorerPath;
        }

        _settings.Placement.Topmost = TopmostCheckBox.IsChecked == true;
        await _settingsStore.SaveAsync(_settings, cancellationToken);
    }

    /// <summary>
    /// Only InvalidOperationException and Win32Exception are reported, in the text block and a
    /// message box; the status refresh is skipped when the operation throws.
    /// </summary>
    private void TryWindowOperation(Action operation)
    {
        try
        {
            operation();
            RefreshStatus();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            OperationTextBlock.Text = ex.Message;
            System.Windows.MessageBox.Show(this, ex.Message, "窗口操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The second refresh shows an attach made in this tick without waiting for the next one.
    /// </summary>
    private void StatusTimer_Tick()
    {
        RefreshStatus();
        if (!_attachmentService.IsAttached)
        {
            TryAutoAttach();
            RefreshStatus();
        }
    }

    /// <summary>
    /// Timing example: a forced attempt at t=0 sets the next allowed time to t=2s, so the tick at
    /// t=1s returns early and the tick at t=2s tries again.
    /// </summary>
    private void TryAutoAttach(bool force = false)
    {
        if (_isClosing || _attachmentService.IsAttached)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (!force && now < _nextAutoAttachAttempt)
        {
            return;
        }
        // The next allowed time is set before discovery, so failing or empty attempts are
        // throttled too.
        _nextAutoAttachAttempt = now.AddSeconds(2);

        RefreshExplorerDiscovery();
        // If the suppressed process has exited, for example after a restart under a new ID, the
        // suppression is lifted.
        if (_autoAttachSuppressedProcessId is { } suppressedProcessId
            && !_lastDiscovery.RunningCandidates.Any(candidate => candidate.ProcessId == suppressedProcessId))
        {
            _autoAttachSuppressedProcessId = null;
        }

        try
        {
            // Candidates that share an executable path, compared case-insensitively, are tried
            // once each; the suppressed ID is passed on so that process is skipped. The first
            // successful attach ends the loop.
            foreach (var candidate in _lastDiscovery.RunningCandidates.DistinctBy(item => item.ExecutablePath, StringComparer.OrdinalIgnoreCase))
            {
                if (!_attachmentService.TryAttachExisting(
                        candidate.ExecutablePath,
                        GetInitialBounds(),
                        TopmostCheckBox.IsChecked == true,
                        _autoAttachSuppressedProcessId))
                {
                    continue;
                }

                _detectedExplorerPath = _attachmentService.Session?.ExecutablePath ?? candidate.ExecutablePath;
                ExplorerPathTextBox.Text = _detectedExplorerPath;
                ShowDragRail();
                OperationTextBlock.Text = _settings.Placement.HasSavedPlacement
                    ? "已自动附着 TeldaDor，并应用用户保存的窗口布局。"
                    : "已自动附着 TeldaDor，并保留当前窗口分辨率。";

                _settings.ExplorerExecutablePath = _detectedExplorerPath;
                // Saves synchronously because this method is not async. A failed save keeps the
                // attachment and is only reported.
                try
                {
                    _settingsStore.Save(_settings);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    OperationTextBlock.Text = "已自动附着 TeldaDor，但路径保存失败：" + ex.Message;
                }

                return;
            }

            // Message priority is a suppressed process, then running but not yet attachable, then
            // installed but not running, then nothing found.
            OperationTextBlock.Text = _autoAttachSuppressedProcessId is not null
                ? "已解除当前 Explorer；该进程重启后将恢复自动附着。"
                : _lastDiscovery.RunningCandidates.Count > 0
                    ? "已识别 Explorer 进程，正在等待三维主窗口就绪。"
                    : _lastDiscovery.InstalledCandidates.Count > 0
                        ? "Explorer 尚未运行；已自动找到安装，请正常启动 Explorer。"
                        : "正在等待 Explorer 启动；启动后将自动识别路径并附着。";
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            OperationTextBlock.Text = "自动检测未附着：" + ex.Message;
        }
    }

    private void RefreshStatus()
    {
        var status = _attachmentService.GetStatus();
        AttachmentStateTextBlock.Text = status.State;
        AttachmentStateTextBlock.Foreground = status.IsAttached
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 122, 72))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 84, 103));
        ProcessIdTextBlock.Text = status.ProcessId?.ToString() ?? "-";
        WindowClassTextBlock.Text = string.IsNullOrWhiteSpace(status.WindowClass) ? "-" : status.WindowClass;
        // DPI is shown with its scale relative to 96; for example, 144 displays as 150%.
        DpiTextBlock.Text = status.Dpi is not null
            ? $"{status.Dpi}（{(double)status.Dpi.Value / 96:P0}）"
            : "-";
        WindowTitleTextBlock.Text = string.IsNullOrWhiteSpace(status.WindowTitle) ? "-" : status.WindowTitle;
        BoundsTextBlock.Text = status.Bounds ?? "-";
        // Placement actions need an attached window, so both buttons follow the attach state.
        SavePlacementButton.IsEnabled = status.IsAttached;
        RestoreDefaultButton.IsEnabled = status.IsAttached;

        if (status.IsAttached)
        {
            // While minimized or fullscreen the rail is only hidden, so it keeps its instance and
            // subscriptions; losing the attachment closes it completely.
            if (_attachmentService.IsMinimized || _attachmentService.IsExplorerFullscreen())
            {
                _dragRailWindow?.Hide();
            }
            else
            {
                ShowDragRail();
                _dragRailWindow?.SyncToExplorer();
            }
        }
        else
        {
            CloseDragRail();
        }
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Without permission to exit, the close is cancelled and the window goes back to the tray.
        if (!_allowExit)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // The flag is set first so timer ticks and rail calls do nothing. The Explorer window is
        // restored before settings are saved synchronously.
        _isClosing = true;
        _statusTimer.Stop();
        CloseDragRail();
        _attachmentService.DetachAndRestore(out _);

        try
        {
            if (!string.IsNullOrWhiteSpace(_detectedExplorerPath))
            {
                _settings.ExplorerExecutablePath = _detectedExplorerPath;
            }

            _settings.Placement.Topmost = TopmostCheckBox.IsChecked == true;
            _settingsStore.Save(_settings);
        }
        catch (Exception)
        {
            // 退出时的保存失败不应阻止退出。
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
        {
            return;
        }

        // The state is reset to Normal before hiding, so the hidden window is not kept minimized.
        WindowState = WindowState.Normal;
        Hide();
    }

    /// <summary>
    /// 从托盘恢复。
    /// </summary>
    public void ShowFromTray()
    {
        // Ignored once exit has begun, so a closing window is not shown again.
        if (_isClosing)
        {
            return;
        }

        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// 从托盘退出。
    /// </summary>
    public void ExitFromTray()
    {
        if (_isClosing)
        {
            return;
        }

        // This must be set before Close, or MainWindow_Closing would cancel the close and only
        // hide the window.
        _allowExit = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void ShowDragRail()
    {
        // The rail exists only while attached, not fullscreen and not closing.
        if (!_attachmentService.IsAttached || _attachmentService.IsExplorerFullscreen() || _isClosing)
        {
            return;
        }

        // Topmost and port are copied only when the rail is created; later topmost changes go
        // through UpdateTopmostState.
        if (_dragRailWindow is null)
        {
            _dragRailWindow = new DragRailWindow(_attachmentService)
            {
                Topmost = TopmostCheckBox.IsChecked == true,
                WebSocketPort = _settings.WebSocketPort
            };
            _dragRailWindow.DetachRequested += DragRailWindow_DetachRequested;
            _dragRailWindow.OperationCompleted += DragRailWindow_OperationCompleted;
            _dragRailWindow.OperationFailed += DragRailWindow_OperationFailed;
            _dragRailWindow.TopmostChanged += DragRailWindow_TopmostChanged;
            _dragRailWindow.Show();
            _dragRailWindow.UpdateTopmostState(TopmostCheckBox.IsChecked == true);
        }
        else if (!_dragRailWindow.IsVisible)
        {
            _dragRailWindow.Show();
        }

        _dragRailWindow.SyncToExplorer();
    }

    private void CloseDragRail()
    {
        // Unsubscribing before CloseFromHost keeps events from the closed rail out of this window.
        // Clearing the field lets ShowDragRail build a new one.
        if (_dragRailWindow is null)
        {
            return;
        }

        _dragRailWindow.DetachRequested -= DragRailWindow_DetachRequested;
        _dragRailWindow.OperationCompleted -= DragRailWindow_OperationCompleted;
        _dragRailWindow.OperationFailed -= DragRailWindow_OperationFailed;
        _dragRailWindow.TopmostChanged -= DragRailWindow_TopmostChanged;
        _dragRailWindow.CloseFromHost();
        _dragRailWindow = null;
    }

    private void DragRailWindow_DetachRequested(object? sender, EventArgs e)
    {
        // The process ID is read before detaching so auto-attach will skip that process until it
        // exits.
        _autoAttachSuppressedProcessId = _attachmentService.Session?.ProcessId;
        CloseDragRail();
        _attachmentService.DetachAndRestore(out var message);
        OperationTextBlock.Text = message;
        RefreshStatus();
    }

    private void DragRailWindow_OperationCompleted(object? sender, string message)
    {
        OperationTextBlock.Text = message;
        RefreshStatus();
    }

    private void DragRailWindow_OperationFailed(object? sender, string message)
    {
        OperationTextBlock.Text = message;
        // A failed rail operation brings the main window back so the user sees the message.
        ShowFromTray();
    }

    private void DragRailWindow_TopmostChanged(object? sender, bool topmost)
    {
        // The flag keeps the IsChecked assignment from running TopmostCheckBox_Changed again;
        // finally clears it even if saving fails.
        _syncingTopmostFromToolbar = true;
        try
        {
            TopmostCheckBox.IsChecked = topmost;
            _settings.Placement.Topmost = topmost;
            _settingsStore.Save(_settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OperationTextBlock.Text = "置顶状态已生效，但偏好保存失败：" + ex.Message;
        }
        finally
        {
            _syncingTopmostFromToolbar = false;
        }
    }
}
